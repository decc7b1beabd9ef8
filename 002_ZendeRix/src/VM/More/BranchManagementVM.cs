using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using MySqlConnector;
using Newtonsoft.Json.Linq;

namespace ZendeRix.VM.More
{
    /// <summary>
    /// The Outlets screen (Follow-up 408): create, edit and disable outlets, and pick the location
    /// each one works against.
    ///
    /// Everything server-side is <see cref="PelbeVanBranches"/>; this VM only holds the screen's
    /// state. Disabling an outlet never deletes its data and is blocked for the outlet that is
    /// currently signed in.
    /// </summary>
    public partial class BranchManagementVM : ObservableObject
    {
        public BranchManagementVM()
        {
            // The load is started without awaiting, so the constructor returns at once. LoadAsync
            // catches its own errors and reports them in a message box.
            _ = LoadAsync();
        }

        public ObservableCollection<PelbeVanBranch> Branches { get; } = new();
        public ObservableCollection<PelbeVanBranch> VisibleBranches { get; } = new();

        /// <summary>Active locations, each tagged with the outlet that already has it.</summary>
        public ObservableCollection<LocationChoice> Locations { get; } = new();

        /// <summary>Invoice series to choose from — populated live, so a brand-new series is one click away.</summary>
        public ObservableCollection<SeriesChoice> SeriesChoices { get; } = new();

        /// <summary>The "New series…" sentinel — picked, a free field appears for the new code.</summary>
        private const string NewSeries = "\u0001new";

        [ObservableProperty] private string _search = "";
        [ObservableProperty] private int _editId;
        [ObservableProperty] private string _code = "";
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private string _address = "";
        [ObservableProperty] private string _phone = "";
        [ObservableProperty] private string _email = "";
        [ObservableProperty] private int _mainLocationId;
        [ObservableProperty] private bool _isActive = true;
        [ObservableProperty] private bool _isEditing;
        /// <summary>Create this one account now, by typing its name.</summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand] private async Task CreateCashAccountAsync()
        {
            // The new ledger is created under the outlet's name, so a blank name is refused before
            // anything is written.
            if (string.IsNullOrWhiteSpace(Name))
            {
                await MessageBox2.GetService().ShowMD("Type the outlet name first.", "Cash account");
                return;
            }
            try
            {
                var (id, name) = await PelbeVanOutletCash.CreateLedgerAsync(Name,
                    new DesktopNumberSource());
                // The account list is reloaded before the id is set and the version is bumped, so
                // the picker can find the new account when it refreshes.
                await AccountsModel._allAccList.LoadAllAccounts();
                CashAccountId = id;
                CashAccountsVersion++;
                // Only the ledger exists at this point. The outlet keeps pointing at it only after
                // Update saves the form.
                MessageBox2.GetService().ShowS("\"" + name + "\" is ready — Update the outlet to keep it.");
            }
            catch (Exception ex)
            {
                await MessageBox2.GetService().ShowMD(ex.Message, "Cash account");
            }
        }

        /// <summary>Bumped after a cash account is created, so the picker reloads.</summary>
        [ObservableProperty] private int _cashAccountsVersion;
        // Sharing means nothing for the main outlet: its catalogue IS the wider database.
        [ObservableProperty] private bool _shareItems = true;
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowStockLocation))]
        private bool _shareStock;
        [ObservableProperty] private bool _shareCustomers = true;
        [ObservableProperty] private bool _shareSuppliers = true;
        [ObservableProperty] private bool _shareStaff = true;
        public bool ShowSharing => !IsMainOutlet;

        [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowSharing), nameof(ShowStockLocation))]
        private bool _isMainOutlet;
        public bool ShowStockLocation => !IsMainOutlet;

        /// <summary>Follow-up 589: give the outlet its own cash book, so cash sales settle into it.</summary>
        [ObservableProperty] private string _cashAccountId = "0";

        /// <summary>
        /// Permission to bill while the connection is down (Follow-up 509) — off unless the
        /// shop chooses it.
        /// </summary>
        [ObservableProperty] private bool _offlineBilling;

        /// <summary>
        /// Numbers per reservation (Follow-up 593) — how many invoice numbers a workstation
        /// offline takes from the head office at once.
        /// </summary>
        [ObservableProperty] private int _offlineBlock = 50;

        /// <summary>
        /// Series of this outlet's own — the only ones it may use while offline,
        /// because the head office cannot check anything else.
        /// </summary>
        public bool CanBillOffline => ChosenSeries.Length > 0
            && !Branches.Any(b => b.Id != EditId && string.Equals(b.CounterPref ?? "", ChosenSeries, StringComparison.OrdinalIgnoreCase));

        /// <summary>Why it is greyed out, when it is.</summary>
        public string OfflineHint
        {
            get
            {
                if (CanBillOffline) return "Phones and tablets on PelbeVan Web keep billing without internet: each reserves a block of this outlet's numbers, and bills sync when the connection is back.";
                return ChosenSeries.Length == 0
                    ? "Needs an invoice series of the outlet's own — pick or create one above instead of Inherit."
                    : $"Needs an invoice series of the outlet's own — {Branches.FirstOrDefault(b => b.Id != EditId && string.Equals(b.CounterPref ?? "", ChosenSeries, StringComparison.OrdinalIgnoreCase))?.Name} also uses \"{ChosenSeries}\".";
            }
        }

        [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsNewSeries), nameof(CanBillOffline), nameof(OfflineHint))]
        private string _seriesValue = "";

        [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanBillOffline), nameof(OfflineHint))]
        private string _newSeriesCode = "";

        public bool IsNewSeries => SeriesValue == NewSeries;

        partial void OnSeriesValueChanged(string value)
        {
            // Picking a series that another outlet also uses switches the checkbox off. SaveAsync
            // applies the same CanBillOffline test again, so a series typed as a new code is
            // covered too.
            if (!CanBillOffline) OfflineBilling = false;
        }

        /// <summary>
        /// The series this outlet would bill with — a picked one as-is, or the typed new code,
        /// normalised the same way it is saved, so the offline check makes no promise the save
        /// would break.
        /// </summary>
        private string ChosenSeries => IsNewSeries ? (NewSeriesCode ?? "").Trim().ToUpperInvariant() : SeriesValue ?? "";

        private async Task LoadSeriesAsync()
        {
            var series = await PelbeVanBranches.CounterSeriesAsync();
            // Refresh in place: the ComboBox's own ItemsSource must stay bound to this collection.
            SeriesChoices.Clear();
            // An empty Value stands for "inherit". That is why empty codes from the server are
            // skipped in the next line.
            SeriesChoices.Add(new SeriesChoice { Value = "", Label = "Inherit from Settings (this PC's series)" });
            foreach (var s in series.Where(p => p.Length > 0)) SeriesChoices.Add(new SeriesChoice { Value = s, Label = s });
            // The sentinel is always added last. Edit inserts at Count - 1, which relies on this.
            SeriesChoices.Add(new SeriesChoice { Value = NewSeries, Label = "New series…" });
        }

        /// <summary>
        /// For example, a search that matches 3 of 7 outlets shows "3 of 7 outlets". With no filter
        /// it shows "7 outlets", or "1 outlet".
        /// </summary>
        public string CountText => VisibleBranches.Count == Branches.Count
            ? (Branches.Count == 1 ? "1 outlet" : $"{Branches.Count} outlets")
            : $"{VisibleBranches.Count} of {Branches.Count} outlets";

        partial void OnSearchChanged(string value) => RefreshVisible();

        private void RefreshVisible()
        {
            // A null search counts as empty and shows every outlet. Name and code are both matched
            // without regard to case.
            var what = (Search ?? "").Trim();
            VisibleBranches.Clear();
            foreach (var b in Branches)
                if (what.Length == 0
                    || b.Name.Contains(what, StringComparison.OrdinalIgnoreCase)
                    || b.Code.Contains(what, StringComparison.OrdinalIgnoreCase))
                    VisibleBranches.Add(b);
            // CountText is computed, so nothing notifies it on its own. It is raised after every
            // refresh.
            OnPropertyChanged(nameof(CountText));
        }

        /// <summary>
        /// Reloads the grid and the location picker.
        /// </summary>
        public async Task LoadAsync()
        {
            try
            {
                await LoadSeriesAsync();
                var all = await PelbeVanBranches.ListAsync(true);
                Branches.Clear();
                foreach (var b in all) Branches.Add(b);
                RefreshVisible();

                // Each location shows the outlet that already has it, if any.
                var owner = all.Where(b => b.MainLocationId > 0).ToDictionary(b => b.MainLocationId, b => b.Name);
                // The central sync location is kept out of the picker.
                var locs = new List<LocationChoice> { new() { Id = 0, Name = "New location for this outlet" } };
                // Disabled locations are left out. A NULL name becomes "", and IFNULL guarantees
                // GetString(2) never reads a NULL.
                await foreach (var l in PelbeVanDb.MySQLStreamAsync(
                   @"SELECT `id`, `location`, IFNULL(`moredetails`,'') FROM `location`
                     WHERE IFNULL(`status`,'') <> 'Disable' ORDER BY `location`;",
                   r => new { Id = r.GetInt32(0), Name = r.IsDBNull(1) ? "" : r.GetString(1), More = r.GetString(2) }))
                {
                    // A location whose details mark it as the central sync location never appears
                    // in the picker.
                    if (IsCentralSync(l.More)) continue;
                    // A location that is already taken shows as "location — outlet name".
                    locs.Add(new LocationChoice { Id = l.Id,
                        Name = owner.TryGetValue(l.Id, out var who) ? $"{l.Name} — {who}" : l.Name });
                }
                Locations.Clear();
                foreach (var l in locs) Locations.Add(l);
            }
            catch (Exception ex) { MessageBox2.GetService().ShowE(ex.Message, "Outlets"); }
        }

        private static bool IsCentralSync(string moredetails)
        {
            if (string.IsNullOrWhiteSpace(moredetails)) return false;
            // A missing key or a JSON null casts to null and gives false. Text that does not
            // parse, or a value that cannot become a bool, also gives false.
            try { return (bool?)JObject.Parse(moredetails)["CentralSync"] == true; }
            catch { return false; }
        }

        private void Edit(PelbeVanBranch b)
        {
            if (b == null) return;
            EditId = b.Id;
            Code = b.Code;
            Name = b.Name;
            Address = b.Address;
            Phone = b.Phone;
            Email = b.Email;
            MainLocationId = b.MainLocationId;
            var series = b.CounterPref ?? "";
            // A series stored on the outlet but no longer in the server list is added just before
            // "New series…". That way the combo can show it, and the sentinel stays last.
            if (!SeriesChoices.Any(c => c.Value == series))
                SeriesChoices.Insert(SeriesChoices.Count - 1, new SeriesChoice { Value = series, Label = series });
            SeriesValue = series;
            NewSeriesCode = "";
            OfflineBilling = b.OfflineBilling;
            OfflineBlock = b.OfflineBlock;
            // An empty cash account id is shown as "0", meaning no account.
            CashAccountId = string.IsNullOrEmpty(b.CashAccountId) ? "0" : b.CashAccountId;   // Follow-up 589
            IsActive = b.IsActive;
            IsMainOutlet = b.IsMain;
            ShareItems = b.ShareItems;
            ShareStock = b.ShareStock;
            ShareCustomers = b.ShareCustomers;
            ShareSuppliers = b.ShareSuppliers;
            ShareStaff = b.ShareStaff;
            IsEditing = true;
        }

        private void Clear()
        {
            EditId = 0;
            Code = Name = Address = Phone = Email = "";
            MainLocationId = 0;
            SeriesValue = "";
            NewSeriesCode = "";
            OfflineBilling = false;
            // These defaults match the field initializers, so a cleared form looks like a fresh
            // screen.
            OfflineBlock = 50;
            CashAccountId = "0";
            IsActive = true;
            IsMainOutlet = false;
            ShareItems = ShareCustomers = ShareSuppliers = ShareStaff = true;
            // Stock is the only data not shared by default.
            ShareStock = false;
            IsEditing = false;
        }

        [JsonIgnore]
        public IAsyncCommand SaveBtn => new RelayCommandAsync(SaveAsync, null);
        private async Task SaveAsync(object a)
        {
            // Warn before any sharing setting of an existing sub-outlet changes: it only
            // applies to what the outlet adds from now on.
            var before = Branches.FirstOrDefault(b => b.Id == EditId);
            // A new outlet has no "before" record, and the main outlet shares nothing, so neither
            // case gets the warning.
            var sharingChanged = before is { IsMain: false } && (
                   before.ShareItems != ShareItems || before.ShareCustomers != ShareCustomers
                || before.ShareSuppliers != ShareSuppliers || before.ShareStaff != ShareStaff
                || before.ShareStock != ShareStock);
            if (sharingChanged && await MessageBox2.GetService().ShowMD(
                    "Sharing changes apply to what this outlet adds from now on. Items, customers, "
                    + "suppliers and staff it already has stay where they are. Continue?",
                    "Outlet sharing", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                        return;
            // This check comes after the sharing prompt. A missing code stops the save even once
            // the user has confirmed.
            if (IsNewSeries && string.IsNullOrWhiteSpace(NewSeriesCode))
            {
                await MessageBox2.GetService().ShowMD("Type the code of the new invoice number series (e.g. V3).");
                return;
            }
            var (saved, msg) = await PelbeVanBranches.SaveAsync(new PelbeVanBranch
            {
                Id = EditId, Code = Code, Name = Name, Address = Address, Phone = Phone, Email = Email,
                // Not edited on this screen — keep what is stored, or a save would clear it.
                TaxNo = before?.TaxNo ?? "",
                MainLocationId = MainLocationId,
                Status = IsActive || EditId == 1 ? "active" : "inactive",
                ShareItems = ShareItems, ShareStock = ShareStock,
                ShareCustomers = ShareCustomers, ShareSuppliers = ShareSuppliers, ShareStaff = ShareStaff,
                OfflineBilling = OfflineBilling && CanBillOffline,
                OfflineBlock = OfflineBlock,
                CashAccountId = string.IsNullOrWhiteSpace(CashAccountId) ? "0" : CashAccountId,   // Follow-up 589
                CounterPref = IsNewSeries ? NewSeriesCode.Trim().ToUpperInvariant() : SeriesValue
            });
            // A zero result is a refusal. The form stays filled so the user can correct it.
            if (saved == 0) { await MessageBox2.GetService().ShowMD(msg); return; }
            MessageBox2.GetService().ShowS(EditId == 0 ? "Outlet added" : "Outlet updated");
            // The form is cleared before reloading, so the refreshed lists never show a
            // half-edited outlet.
            Clear();
            await LoadAsync();
        }

        [JsonIgnore]
        public ICommand EditBtn => new RelayCommand<PelbeVanBranch>(Edit, null);
        [JsonIgnore]
        public ICommand NewBtn => new RelayCommand<object>(_ => Clear(), null);
        [JsonIgnore]
        public ICommand ToggleBtn => new RelayCommand<PelbeVanBranch>(b => _ = ToggleAsync(b), null);
        private async Task ToggleAsync(PelbeVanBranch b)
        {
            if (b == null) return;
            if (b.IsMain) { MessageBox2.GetService().ShowI("The main outlet cannot be disabled."); return; }
            // This block applies only to disabling. The signed-in outlet can still be enabled.
            if (b.Id == PelbeVanNonRefHelper._loginData.branchId && b.IsActive)
            {
                MessageBox2.GetService().ShowI("You are signed in to this outlet. Switch outlet before disabling it."); return;
            }
            // Only disabling asks for confirmation. Enabling goes straight through.
            if (b.IsActive && await MessageBox2.GetService().ShowMD(
                    $"Disable {b.Name}? Nobody will be able to sign in to it until it is enabled again. Its data stays.",
                    "Disable outlet", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // The status is flipped from the value in the clicked row, which may be stale. The
            // reload that follows shows what is actually stored.
            await PelbeVanBranches.SetStatusAsync(b.Id, !b.IsActive);
            await LoadAsync();
        }

        public sealed class LocationChoice { public int Id { get; init; } public string Name { get; init; } = ""; public override string ToString() => Name; }

        /// <summary>One invoice series in the outlet picker; "New series…" is the last entry.</summary>
        public sealed class SeriesChoice { public string Value { get; init; } = ""; public string Label { get; init; } = ""; }
    }
}
