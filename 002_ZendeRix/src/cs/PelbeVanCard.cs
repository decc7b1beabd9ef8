using System;

namespace ZendeRix.cs
    {
    /// <summary>One row of the `pelbevan_card` table, with the name and phone of the person it was issued to.</summary>
    public class PelbeVanCard
        {
        public int Id { get; set; }
        public string CardNo { get; set; } = "";
        /// <summary>'customer', 'prepaid' or 'staff'.</summary>
        public string Kind { get; set; } = "";
        /// <summary>Customer id or staff id, as the kind says.</summary>
        public string RefId { get; set; } = "";
        public string Label { get; set; } = "";
        public bool CanLogin { get; set; }
        public bool CanApprove { get; set; }
        /// <summary>'active' or 'blocked'.</summary>
        public string Status { get; set; } = "active";
        public string CreatedBy { get; set; } = "";
        public DateTime? CreatedAt { get; set; }
        public string OwnerName { get; set; } = "";
        public string OwnerPhone { get; set; } = "";

        public bool IsActive => Status == "active";
        }

    /// <summary>
    /// What <see cref="PelbeVanCards.ResolveAsync"/> found for a swiped card. Card is null when the reading
    /// matched a customer's own UID instead of a registered card.
    /// </summary>
    public class CardMatch
        {
        public PelbeVanCard? Card { get; set; }
        public string Kind { get; set; } = "";
        public string RefId { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>The sign-in a staff card opens; empty when there is none.</summary>
        public string LoginId { get; set; } = "";
        public string LoginUser { get; set; } = "";

        /// <summary>A registered card whose status is not active.</summary>
        public bool Blocked => Card != null && !Card.IsActive;
        }
    
    /// <summary>
    /// How cards are read on this PC: as keyboard bursts from a wedge reader, through a PC/SC reader,
    /// and whether a staff card records an attendance punch. Kept per machine in CardReader.json in
    /// the settings folder; a missing or unreadable file gives the defaults.
    /// </summary>
    public class CardReaderSettings
        {
        public const string FileName = "CardReader.json";

        public bool Keyboard { get; set; } = true;
        public bool Pcsc { get; set; }
        public bool StaffAttendance { get; set; }

        private static string FilePath => System.IO.Path.Combine(PelbeVanSettingsHelper2.GetService().SettingsBaseFolder(), FileName);

        public static CardReaderSettings Load()
            {
            try
                {
                var file = FilePath;
                if (!System.IO.File.Exists(file)) return new CardReaderSettings();
                var json = System.IO.File.ReadAllText(file);
                if (!ZendeRixHelper.IsValidJson(json)) return new CardReaderSettings();
                return Newtonsoft.Json.JsonConvert.DeserializeObject<CardReaderSettings>(json) ?? new CardReaderSettings();
                }
            catch
                {
                return new CardReaderSettings();
                }
            }

        /// <summary>Writes the file; false when it could not be written.</summary>
        public bool Save()
            {
            try
                {
                var file = FilePath;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file))!);
                System.IO.File.WriteAllText(file, Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
                return true;
                }
            catch
                {
                return false;
                }
            }
        }
    }
