using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;
using System;

namespace ZendeRix.Models
{
    /// <summary>
    /// The variant types of items (PelbevanPref._itemsVariants): each type (size, colour ...) with
    /// its values, a value possibly with sub-values ("Large" / "Red"). Stored as this object's JSON
    /// in the `pelbevan_pref` row of mode 'ItemsVariants'.
    /// </summary>
    public partial class ItemsVariantsPref : ObservableObject
    {
        private const string Mode = "ItemsVariants";

        [ObservableProperty]
        public partial ObservableCollection<ItemsVariantType> TypeList { get; set; } = new();

        /// <summary>Reads the stored types; the list is left as it is when none are stored or they can't be read.</summary>
        /// <summary>Empties the variant types (they are read again on the next load).</summary>
        public void Dispose() => TypeList.Clear();

        public async Task LoadFromPref()
        {
            string json = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = @m LIMIT 1;",
                new Dictionary<string, object> { ["@m"] = Mode });
            if (!ZendeRixHelper.IsValidJson(json)) return;
            ItemsVariantsPref stored;
            try { stored = JsonConvert.DeserializeObject<ItemsVariantsPref>(json); }
            catch (JsonException) { return; }
            TypeList = stored?.TypeList ?? new ObservableCollection<ItemsVariantType>();
        }

        /// <summary>Stores the types.</summary>
        public async Task<bool> SaveToPref()
        {
            string json = JsonConvert.SerializeObject(this, ZendeRixHelper.JsonSettings);
            return await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode(Mode, PelbeVanDb.MEs(json)));
        }

        /// <summary>A variant type (its name in Type) and its values.</summary>
        public partial class ItemsVariantType : ObservableObject
        {
            [ObservableProperty]
            public partial string Type { get; set; } = "";

            [ObservableProperty]
            public partial int idx { get; set; }

            [ObservableProperty]
            public partial ObservableCollection<ItemsVariantValue> ValueList { get; set; } = new();

            public ItemsVariantType ShallowCopy() => (ItemsVariantType)MemberwiseClone();

            public override string ToString() => Type;

            /// <summary>A value of a type, with its sub-values; only leaf values become item variants.</summary>
            public partial class ItemsVariantValue : ObservableObject
            {
                [ObservableProperty]
                public partial string Name { get; set; } = "";

                /// <summary>Unique across all types.</summary>
                [ObservableProperty]
                public partial int idx { get; set; }

                /// <summary>The variant gets a barcode of its own.</summary>
                [ObservableProperty]
                public partial bool HasCode { get; set; }

                /// <summary>Each piece gets its own code (serial-like) rather than one code for the variant.</summary>
                [ObservableProperty]
                public partial bool Unique { get; set; }

                [ObservableProperty]
                public partial ObservableCollection<ItemsVariantValue> SubValues { get; set; } = new();

                public ItemsVariantValue ShallowCopy() => (ItemsVariantValue)MemberwiseClone();

                public override string ToString() => Name;
            }
        }

        /// <summary>Set by the variant-types view (001 Inventoryx/UCItemVariantTypes): moves the focus to its variant type box.</summary>
        [JsonIgnore] public Action? VariantTypeFocus { get; set; }
    }
}
