/*
 * View model for a dialog that either generates a new batch of loyalty cards or edits the name and
 * validity window of an existing batch. The host sets CloseFn and OnSaved, and calls LoadFromBatch
 * first when editing. AddBtn runs AddAsync, which checks the inputs and then takes one of two
 * paths. In edit mode it rewrites the cards and log row matched by the loaded batch name.
 * Otherwise it reserves a number range through LoyaltyCardHelper and sends one SQL string that
 * inserts a card per number plus a log row in pelbevan_pref.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm
{
    public partial class LoyaltyCardBatchAddVM : ObservableObject
    {
        /// <summary>
        /// Batch name as it was loaded, used in the WHERE clauses of the update so that renaming
        /// the batch still finds its rows; it stays empty in add mode.
        /// </summary>
        private string               _originalBatchName = "";
        [ObservableProperty] private bool   _isEditing;
        [ObservableProperty] private string _batchName = "";
        [ObservableProperty] private int    _count = 10;
        [ObservableProperty] private int    _loyaltyCardLength = 7;
        [ObservableProperty] private bool   _hasValidity;
        [ObservableProperty] private DateTime _validityStartDate = DateTime.Today;
        /// <summary>
        /// Time pickers keep only a time of day on a fixed 1900-01-01 date, and AddAsync reads just
        /// their TimeOfDay; the defaults span 00:00:00 to 23:59:59.
        /// </summary>
        [ObservableProperty] private DateTime? _validityStartTime = new DateTime(1900, 1, 1, 0, 0, 0);
        [ObservableProperty] private DateTime _validityEndDate = DateTime.Today.AddYears(1);
        [ObservableProperty] private DateTime? _validityEndTime = new DateTime(1900, 1, 1, 23, 59, 59);
        public Action? CloseFn { get; set; }
        public Action? OnSaved { get; set; }
        public string DialogTitle => IsEditing ? "Edit Loyalty Card Batch" : "Generate Loyalty Cards";
        public string SaveButtonText => IsEditing ? "Save" : "Add";
        /// <summary>
        /// Count and length are locked in edit mode because the update path neither adds nor
        /// recodes cards.
        /// </summary>
        public bool CanEditGeneration => !IsEditing;

        /// <summary>
        /// A new command object is built on every read of this property.
        /// </summary>
        public ICommand AddBtn    => new RelayCommandAsync(async _ => await AddAsync());
        public ICommand CancelBtn => new RelayCommand(_ => CloseFn?.Invoke());

        /// <summary>
        /// DialogTitle, SaveButtonText and CanEditGeneration are computed from IsEditing, so they
        /// need their own change notifications.
        /// </summary>
        partial void OnIsEditingChanged(bool value)
        {
            OnPropertyChanged(nameof(DialogTitle));
            OnPropertyChanged(nameof(SaveButtonText));
            OnPropertyChanged(nameof(CanEditGeneration));
        }

        public void LoadFromBatch(LoyaltyCardBatchGroupModel group)
        {
            // The first card supplies length and validity for the whole form; for an empty group
            // the defaults are length 7, no validity, and today through a year later at 23:59:59.
            var first = group.Cards.FirstOrDefault();
            _originalBatchName = group.BatchName;
            BatchName = group.BatchName;
            Count = group.TotalCount;
            // The length includes the "L#" prefix, so "L#00042" gives 7.
            LoyaltyCardLength = first?.LoyaltyCode.Length ?? 7;
            HasValidity = first?.HasValidity ?? false;

            var validityStart = first?.ValidityStart ?? DateTime.Today;
            var validityEnd = first?.ValidityEnd ?? DateTime.Today.AddYears(1).AddHours(23).AddMinutes(59).AddSeconds(59);
            ValidityStartDate = validityStart.Date;
            ValidityStartTime = new DateTime(1900, 1, 1, validityStart.Hour, validityStart.Minute, validityStart.Second);
            ValidityEndDate = validityEnd.Date;
            ValidityEndTime = new DateTime(1900, 1, 1, validityEnd.Hour, validityEnd.Minute, validityEnd.Second);

            // Set last so the title and button text switch to edit mode only after the fields are
            // filled.
            IsEditing = true;
        }

        private async Task AddAsync()
        {
            if (string.IsNullOrWhiteSpace(BatchName))
            {
                MessageBox2.GetService().Alert("Batch name is required.", "Loyalty Card", MessageType.Notification);
                return;
            }
            if (Count < 1 || Count > 500)
            {
                MessageBox2.GetService().Alert("Count must be between 1 and 500.", "Loyalty Card", MessageType.Notification);
                return;
            }
            // The range 3 to 11 leaves 1 to 9 digits after "L#", the same bounds
            // ReserveCodeRangeAsync accepts.
            if (LoyaltyCardLength < 3 || LoyaltyCardLength > 11)
            {
                MessageBox2.GetService().Alert(
                    "Loyalty card length must be between 3 and 11 characters, including L#.",
                    "Loyalty Card", MessageType.Notification);
                return;
            }

            // Date and time are joined, so a date at midnight plus a time of 08:30 gives that day
            // at 08:30; a null start time means midnight and a null end time means 23:59:59.
            var validityStart = ValidityStartDate.Date + (ValidityStartTime?.TimeOfDay ?? TimeSpan.Zero);
            var validityEnd = ValidityEndDate.Date + (ValidityEndTime?.TimeOfDay ?? new TimeSpan(23, 59, 59));
            // The window is checked only when validity is on; otherwise both values are ignored
            // and NULL is stored.
            if (HasValidity && validityEnd <= validityStart)
            {
                MessageBox2.GetService().Alert(
                    "Validity end date and time must be after the start date and time.",
                    "Loyalty Card", MessageType.Notification);
                return;
            }

            if (IsEditing)
            {
                await UpdateExistingBatchAsync(validityStart, validityEnd);
                return;
            }

            var userId = PelbevanPref._runtime?.LoginData?.userId ?? "";
            var batch = BatchName.Trim();
            // A result below 1 means no range was reserved, either because the numbers would not
            // fit the chosen length or because the counter row was not updated.
            var startNumber = await LoyaltyCardHelper.ReserveCodeRangeAsync(Count, LoyaltyCardLength);
            if (startNumber < 1)
            {
                MessageBox2.GetService().ShowE(
                    "The selected card length is too short for the next Od number, or the Od counter is unavailable.",
                    "Loyalty Card", 2);
                return;
            }

            var sql = new System.Text.StringBuilder();
            // Validity goes into the SQL as a quoted literal or as a bare NULL.
            var startValue = HasValidity ? $"'{validityStart:yyyy-MM-dd HH:mm:ss}'" : "NULL";
            var endValue = HasValidity ? $"'{validityEnd:yyyy-MM-dd HH:mm:ss}'" : "NULL";
            // Start 41, count 3 and length 7 give the codes L#00041, L#00042 and L#00043.
            for (int i = 0; i < Count; i++)
            {
                var code = LoyaltyCardHelper.FormatCode(startNumber + i, LoyaltyCardLength);
                sql.Append($"INSERT INTO `loyaltycard` (`batch`,`loyalty_code`,`link_to`,`central_sync`," +
                           $"`moredetails`,`status`,`validity_start`,`validity_end`,`validity`,`created_by`) " +
                           $"VALUES ('{PelbeVanDb.MEs(batch)}','{PelbeVanDb.MEs(code)}','','','{{}}','active',{startValue},{endValue},{(HasValidity ? 1 : 0)},'{PelbeVanDb.MEs(userId)}'); ");
            }
            // The log row records the reserved range; in the example above, EndNumber is 43.
            var logDetails = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                BatchName = batch,
                CardCount = Count,
                LoyaltyCardLength,
                StartNumber = startNumber,
                EndNumber = startNumber + Count - 1,
                Validity = HasValidity ? 1 : 0,
                ValidityStart = HasValidity ? validityStart : (DateTime?)null,
                ValidityEnd = HasValidity ? validityEnd : (DateTime?)null,
                UserId = userId,
                CreatedAt = DateTime.Now
            });
            sql.Append($"INSERT INTO `pelbevan_pref` (`mode`,`moredetails`) " +
                       $"VALUES ('LoyaltyCardBatch','{PelbeVanDb.MEs(logDetails)}');");

            // All inserts go out as a single string. On failure the dialog stays open, no
            // callbacks run, and the reserved range is not given back here.
            if (await PelbeVanDb.MySQLWorkAsync(sql.ToString()))
            {
                MessageBox2.GetService().ShowS($"{Count} loyalty card(s) created.", "");
                OnSaved?.Invoke();
                CloseFn?.Invoke();
            }
        }

        private async Task UpdateExistingBatchAsync(DateTime validityStart, DateTime validityEnd)
        {
            var batch = PelbeVanDb.MEs(BatchName.Trim());
            var oldBatch = PelbeVanDb.MEs(_originalBatchName);
            var startValue = HasValidity ? $"'{validityStart:yyyy-MM-dd HH:mm:ss}'" : "NULL";
            var endValue = HasValidity ? $"'{validityEnd:yyyy-MM-dd HH:mm:ss}'" : "NULL";
            // JSON values use the "T" separator, the shape Newtonsoft gives DateTime in the log
            // that AddAsync writes, while the table columns use a space.
            var jsonStart = HasValidity ? $"'{validityStart:yyyy-MM-ddTHH:mm:ss}'" : "NULL";
            var jsonEnd = HasValidity ? $"'{validityEnd:yyyy-MM-ddTHH:mm:ss}'" : "NULL";

            // Every card with the old name is updated. Then the log row's JSON keys are patched,
            // leaving StartNumber and EndNumber as they were, and COALESCE lets rows without a
            // BatchName key compare as empty.
            var sql = $"UPDATE `loyaltycard` SET `batch`='{batch}', `validity_start`={startValue}, " +
                      $"`validity_end`={endValue}, `validity`={(HasValidity ? 1 : 0)} " +
                      $"WHERE `batch`='{oldBatch}'; " +
                      "UPDATE `pelbevan_pref` SET `moredetails`=JSON_SET(`moredetails`, " +
                      $"'$.BatchName','{batch}','$.CardCount',{Count},'$.LoyaltyCardLength',{LoyaltyCardLength}," +
                      $"'$.Validity',{(HasValidity ? 1 : 0)},'$.ValidityStart',{jsonStart}," +
                      "'$.ValidityEnd'," + jsonEnd + ") WHERE `mode`='LoyaltyCardBatch' " +
                      $"AND COALESCE(`moredetails`->>'$.BatchName','')='{oldBatch}';";
            if (!await PelbeVanDb.MySQLWorkAsync(sql)) return;

            MessageBox2.GetService().ShowS("Loyalty card batch updated.", "");
            OnSaved?.Invoke();
            CloseFn?.Invoke();
        }
    }
}
