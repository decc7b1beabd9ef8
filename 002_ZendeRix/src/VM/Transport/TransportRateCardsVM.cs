/*
 * View model for a customer rate-card screen. It loads transport settings, fills the unit and
 * vehicle-type pick lists, and lists the rate cards for the customer chosen in the picker, or for
 * every customer when none is chosen. Each customer pick starts a reload, and a sequence stamp
 * makes sure only the newest reload fills the list. EditRateCard fills the edit form and
 * ClearRateForm resets it; while a loaded card is being edited, that card's own customer is kept
 * apart from the picker. Save and retire both check the rate-edit permission, call the rates
 * store, show any error text it returns, and then reload the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Models;
using ZendeRix.cs;

// Customer-specific rate cards: pick a customer, list / edit / retire that customer's cards.
namespace ZendeRix.VM.Transport
{
    public partial class TransportRateCardsVM : ObservableObject
    {
        /// <summary>
        /// Until LoadAsync replaces it, this default settings object supplies the charge rows,
        /// default basis, vehicle types and the rate and charge text.
        /// </summary>
        private TransportSettings _s = new();

        public ObservableCollection<TransportRateCard> RateCards { get; } = new();
        public ObservableCollection<string> RcUnits { get; } = new();
        // Vehicle types for the pick (blank first).
        public ObservableCollection<string> RcVehicleTypes { get; } = new();

        public List<string> Bases { get; } = TransportBasis.All.ToList();

        public TransportRateCardsVM()
        {
            // The load is started but not awaited, so the screen can bind to the view model before
            // the settings arrive.
            _ = LoadAsync();
        }

        /// <summary>
        /// While a card is loaded (RcId &gt; 0) and its customer is set, the form reports that
        /// card's customer; otherwise it reports the picker's customer, or "" when there is none.
        /// </summary>
        public string RcFormCustomerId => (RcId > 0 && _rcCardCustomer is {} cc ? cc : RcCustomer)?.Id ?? "";
        public string RcFormCustomerName => (RcId > 0 && _rcCardCustomer is {} cc ? cc : RcCustomer)?.Name ?? "";
        public string RcFormCustomerText
        {
            get
            {
                var c = RcId > 0 && _rcCardCustomer is {} cc ? cc : RcCustomer;
                return c is null ? "Pick the customer" : "For " + c.Name;
            }
        }

        [ObservableProperty] private string _rcSummary = "";

        /// <summary>
        /// Incremented by every list load; a load whose stamp no longer matches this value throws
        /// away its results.
        /// </summary>
        int _rcSeq;

        public async Task LoadAsync() => await TransportCommon.Guard(async () =>
        {
            _s = await PelbeVanTransport.LoadSettingsAsync();
            TransportCommon.MergeUnits(RcUnits, await PelbeVanTransport.UnitNamesAsync(_s));
            RcVehicleTypes.Clear();
            // The blank entry lets the vehicle type be left unset, which matches the "" that
            // ClearRateForm assigns.
            RcVehicleTypes.Add("");
            foreach (var t in _s.VehicleTypes) RcVehicleTypes.Add(t);
            // The form is reset only when no card is loaded, so a refresh in the middle of an edit
            // keeps the values typed so far.
            if (RcId == 0) ClearRateForm();
            await LoadRateCardsAsync();
        });

        [RelayCommand] private Task RefreshAsync() => LoadAsync();

        [RelayCommand] private Task AddRcUnitAsync() => TransportCommon.Guard(() => TransportCommon.AddUnitAsync(RcUnits, _s));

        // ---------------- customer rate cards ----------------

        async Task LoadRateCardsAsync()
        {
            // The customer is read after the stamp is taken, so the stamp and the customer belong
            // to the same request.
            var seq = ++_rcSeq;
            // Stale requests must not clear the list or overwrite the summary; the stamp makes
            // overlapping calls (each pick event fires one) resolve to the newest selection's cards.
            var cust = RcCustomer;
            // With no customer picked, an empty id is passed and the summary reads "every
            // customer".
            var all = await PelbeVanTransportRates.ListAsync(cust?.Id ?? "");
            // Example: picking A starts request 1, and picking B starts request 2. If A's results
            // arrive after that, 1 != 2, so they are dropped and the list shows B's cards.
            if (seq != _rcSeq) return;
            RateCards.Clear();
            foreach (var c in all)
            {
                // The display lines are worked out once per load, from the settings current at
                // that moment.
                c.RateLine = c.RateText(_s);
                c.ChargesLine = c.ChargesText(_s);
                RateCards.Add(c);
            }
            RcSummary = all.Count + " active card(s) · " + (cust is null ? "every customer" : cust.Name);
        }

        [ObservableProperty] private string _rcSearch = "";
        [ObservableProperty] private TransportPick? _rcCustomer;

        // Adapter for the shared customer picker.
        public CustomerModel? RcCustomerModel
        {
            get => TransportCommon.ToCustomer(RcCustomer?.Id, RcCustomer?.Name);
            set
            {
                // Assigning the same id is ignored, so the picker echoing the current customer
                // does not start a reload. Null and empty ids both compare as "".
                if ((value?.id ?? "") == (RcCustomer?.Id ?? "")) return;
                RcCustomer = TransportCommon.ToPick(value);
            }
        }

        // Picking a customer reloads the cards list for that customer.
        partial void OnRcCustomerChanged(TransportPick? value)
        {
            // These properties are computed from RcCustomer, so their change notices must be
            // raised here by hand.
            OnPropertyChanged(nameof(RcCustomerModel));
            OnPropertyChanged(nameof(RcFormCustomerText)); OnPropertyChanged(nameof(RcFormCustomerId)); OnPropertyChanged(nameof(RcFormCustomerName));
            _ = LoadRateCardsAsync();
        }

        partial void OnRcIdChanged(long value)
        {
            OnPropertyChanged(nameof(RcFormTitle));
            OnPropertyChanged(nameof(RcIsNew));
        }

        partial void OnRcBasisChanged(string value)
        {
            OnPropertyChanged(nameof(RcByQuantity));
        }

        [ObservableProperty] private long _rcId;
        [ObservableProperty] private string _rcSite = "";
        [ObservableProperty] private string _rcFrom = "";
        [ObservableProperty] private string _rcTo = "";
        [ObservableProperty] private string _rcVehicleType = "";
        [ObservableProperty] private string _rcMaterial = "";
        /// <summary>
        /// This initial value holds only until ClearRateForm sets the settings' DefaultBasis.
        /// </summary>
        [ObservableProperty] private string _rcBasis = "Trip";
        [ObservableProperty] private string _rcUnit = "";
        [ObservableProperty] private double _rcRate;
        [ObservableProperty] private double _rcMinQty;
        [ObservableProperty] private double _rcMinAmount;
        [ObservableProperty] private DateTime _rcFrom2 = DateTime.Today;
        [ObservableProperty] private DateTime? _rcTo2;

        /// <summary>
        /// The comparison is exact and case-sensitive, so only "Quantity" turns on the
        /// quantity-based fields.
        /// </summary>
        public bool RcByQuantity => RcBasis == "Quantity";
        public string RcFormTitle => RcId > 0 ? "Edit rate card #" + RcId : "New rate card";
        public bool RcIsNew => RcId == 0;

        // Charge overrides: one row per visible charge type.
        public ObservableCollection<RcChargeRow> RcCharges { get; } = new();

        // The customer the form / list / save refer to: the loaded card's own customer while
        // editing one (the picker must not move it), else the picker itself.
        TransportPick? _rcCardCustomer;

        void FillRcCharges(TransportRateCard? card)
        {
            RcCharges.Clear();
            // Hidden charge types get no row. Because saving builds Charges only from these rows,
            // a card's overrides for hidden types are not part of what is saved.
            foreach (var def in _s.ChargeTypes.Where(c => !c.Hidden))
            {
                // Keys are matched ignoring case, and if a card has duplicate keys the first one
                // wins. With no match, the row has no override of its own.
                var own = card?.Charges.FirstOrDefault(o =>
                    string.Equals(o.Key, def.Key, StringComparison.OrdinalIgnoreCase));
                RcCharges.Add(new RcChargeRow(def, own));
            }
        }

        [RelayCommand] private void NewRateCard() => ClearRateForm();

        private void ClearRateForm()
        {
            // Dropping the card's customer makes the form follow the picker again.
            _rcCardCustomer = null;
            RcId = 0; RcSite = ""; RcFrom = ""; RcTo = ""; RcVehicleType = ""; RcMaterial = "";
            // A cleared form has RcId 0, which makes RcIsNew true and the title read "New rate
            // card".
            RcBasis = _s.DefaultBasis; RcUnit = ""; RcRate = 0; RcMinQty = 0; RcMinAmount = 0;
            RcFrom2 = DateTime.Today; RcTo2 = null;
            FillRcCharges(null);
            OnPropertyChanged(nameof(RcFormCustomerText)); OnPropertyChanged(nameof(RcFormCustomerId)); OnPropertyChanged(nameof(RcFormCustomerName));
        }

        [RelayCommand]
        private void EditRateCard(TransportRateCard c)
        {
            if (c is null) return;
            // The card's customer is copied into its own pick, so a later change in the picker
            // does not move the edit to another customer.
            _rcCardCustomer = new TransportPick(c.CustomerId, c.CustomerName);
            RcId = c.Id; RcSite = c.Site; RcFrom = c.FromPlace; RcTo = c.ToPlace;
            RcVehicleType = c.VehicleType;
            RcMaterial = c.Material; RcBasis = c.Basis; RcUnit = TransportCommon.KeepIn(RcUnits, c.Unit);
            RcRate = c.Rate; RcMinQty = c.MinQty; RcMinAmount = c.MinAmount;
            RcFrom2 = c.ValidFrom; RcTo2 = c.ValidTo;
            FillRcCharges(c);
            OnPropertyChanged(nameof(RcFormCustomerText)); OnPropertyChanged(nameof(RcFormCustomerId)); OnPropertyChanged(nameof(RcFormCustomerName));
        }

        [RelayCommand] private Task SaveRateCardAsync() => TransportCommon.Guard(async () =>
        {
            // Editing a loaded card saves under ITS customer - the screen's picker filters the
            // list and must not silently re-point the edit at whoever the filter holds.
            var cust = RcId > 0 && _rcCardCustomer is not null ? _rcCardCustomer : RcCustomer;
            // With no customer from either the loaded card or the picker, the save stops and shows
            // a hint instead.
            if (cust is null)
            {
                TransportCommon.Info("Find the customer first (the box above the list).");
                return;
            }
            // The permission check runs after the customer check, so a user with neither sees only
            // the customer hint.
            if (TransportCommon.Power.DenyRateEdit)
            {
                TransportCommon.Info("You do not have permission to change rates.");
                return;
            }
            // Id carries RcId, so a new card goes out with 0. Only the charge rows marked Own are
            // sent as overrides.
            var c = new TransportRateCard
            {
                Id = RcId, CustomerId = cust.Id, CustomerName = cust.Name,
                Site = RcSite, FromPlace = RcFrom, ToPlace = RcTo, VehicleType = RcVehicleType ?? "",
                Material = RcMaterial, Basis = RcBasis, Unit = RcUnit ?? "", Rate = RcRate,
                MinQty = RcMinQty, MinAmount = RcMinAmount, ValidFrom = RcFrom2, ValidTo = RcTo2,
                Charges = RcCharges.Where(r => r.Own).Select(r => r.ToOverride()).ToList()
            };
            var err = await PelbeVanTransportRates.SaveAsync(c);
            // A non-empty string means the save failed. The form is left as it is so the user can
            // correct it and try again.
            if (err.Length > 0) { TransportCommon.Error(err); return; }
            TransportCommon.Saved($"Rate card #{c.Id} saved");
            // The form is cleared before the reload, so the refreshed list is shown next to an
            // empty form for a new card.
            ClearRateForm();
            await LoadRateCardsAsync();
        });

        [RelayCommand] private Task RetireRateCardAsync(TransportRateCard c) => TransportCommon.Guard(async () =>
        {
            if (c is null) return;
            if (TransportCommon.Power.DenyRateEdit)
            {
                TransportCommon.Info("You do not have permission to change rates.");
                return;
            }
            // If the user declines the prompt, nothing is changed and the list is not reloaded.
            if (!await TransportCommon.ConfirmAsync($"Retire rate card #{c.Id} ({c.ScopeText})? Trips already priced with it keep their rate."))
                return;
            var err = await PelbeVanTransportRates.RetireAsync(c.Id);
            if (err.Length > 0) { TransportCommon.Error(err); return; }
            await LoadRateCardsAsync();
        });
    }
}
