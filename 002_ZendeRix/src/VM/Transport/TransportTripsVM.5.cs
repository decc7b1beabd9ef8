/*
 * Moves one transport trip between the editor's bound properties and a TransportTrip record, and
 * builds the read-only preview shown beside the trips list. ToTrip gathers the screen into a fresh
 * trip, PelbeVanTransport.Recalculate works on it, and Recalc copies the derived figures back.
 * NewTripAsync and LoadIntoEditorAsync set many properties while _suspend is true, so any Recalc
 * reached meanwhile returns at once; they clear the flag and then call Recalc a single time.
 * _driverStamp is recorded when a trip is loaded and compared by LiveRefreshAsync to tell whether
 * the driver has changed the trip since. _previewSeq lets only the latest preview request fill the
 * preview.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ClosedXML.Excel;
using Microsoft.Win32;
using ZendeRix.Constants;
using DocumentFormat.OpenXml.Office2010.Excel;

namespace ZendeRix.VM.Transport
{
    /// <summary>Trips and invoices: the trip editor (services, crew, the goods a trip carried).</summary>
    public partial class TransportTripsVM : ObservableObject, ITransportLive
    {
        #region The editor, to and from the database

        /// <summary>The screen's values, gathered for the engine.</summary>
        private TransportTrip ToTrip()
        {
            // Times late in the shift wrap over midnight.
            DateTime? start = TimeOn(StartTimeText, TripDate), end = TimeOn(EndTimeText, TripDate);
            // An end time earlier than the start on the same TripDate is taken as the next day: a
            // 22:00 start with a 02:00 end gives an end of TripDate+1 at 02:00, a four-hour span
            // instead of minus twenty. Equal times are left as they are.
            if (start.HasValue && end.HasValue && end < start) end = end.Value.AddDays(1);
            DateTime? arrived = TimeOn(SiteArrivalText, TripDate), left = TimeOn(SiteDepartureText, TripDate);
            // Site departure follows the same rule against site arrival, so a vehicle that reaches
            // the site at 23:30 and leaves at 00:45 leaves on the next day.
            if (arrived.HasValue && left.HasValue && left < arrived) left = left.Value.AddDays(1);

            // Null text fields become empty strings, a null vehicle gives an empty id and number,
            // and a null load location is stored with id "" and name "Main Stock". Crew rows with
            // an empty name are dropped.
            return new TransportTrip
            {
                TripNo = TripNo, TripDate = TripDate.Date, Status = Status,
                CustomerId = CustomerId, CustomerName = CustomerName, ProjectSite = ProjectSite,
                VehicleId = Vehicle?.Id ?? "", VehicleNo = Vehicle?.VehicleNo ?? "",
                Ownership = Ownership, OwnerSupplierId = OwnerSupplierId, DriverId = DriverId, DriverName = DriverName,
                LoadingLocation = LoadingLocation, UnloadingLocation = UnloadingLocation,
                OriginCountry = OriginCountry ?? "", DestCountry = DestCountry ?? "",
                EwbNo = EwbNo ?? "", EwbDate = EwbDate, EwbVehicle = EwbVehicle ?? "", BayanNo = BayanNo ?? "",
                PermitNo = PermitNo ?? "",
                PodReceived = PodReceived, PodDate = PodDate, PodBy = PodBy ?? "", PodFile = PodFile ?? "",
                UnloadedQty = UnloadedQty,
                SiteArrival = arrived, SiteDeparture = left,
                Charges = Charges.Select(c => c.Charge).ToList(),
                Crew = CrewRows.Select(r => r.ToMember()).Where(m => m.Name.Length > 0).ToList(),
                ContractId = ContractId, HmrStart = HmrStart, HmrEnd = HmrEnd, IdleHours = IdleHours,
                BreakdownHours = BreakdownHours, ClientDieselL = ClientDieselL,
                EmptyDistance = EmptyDistance, LinkedTrip = LinkedTrip ?? "", OrderNo = OrderNo ?? "",
                StartOdo = StartOdo, EndOdo = EndOdo, ArriveReading = ArriveReading, DepartReading = DepartReading,
                StartTime = start, EndTime = end, WorkingHours = WorkingHours, HoursManual = HoursManual,
                Loads = Loads, FreightMode = FreightMode,
                LoadLocationId = LoadLocation?.Id ?? "", LoadLocationName = LoadLocation?.Name ?? "Main Stock",
                ServiceUid = ServiceUid, ServiceName = ServiceName,
                BillingBasis = BillingBasis, BillingUnit = BillingUnit, BillQty = BillQty, BillQtyManual = BillQtyManual,
                Rate = Rate, TaxPct = TaxPct, TaxInclusive = TaxInclusive,
                OwnerBasis = OwnerBasis, OwnerUnit = OwnerUnit, OwnerQty = OwnerQty, OwnerQtyManual = OwnerQtyManual,
                OwnerRate = OwnerRate, Notes = Notes,
                MinQty = MinQty, MinAmount = MinAmount, OwnerMinQty = OwnerMinQty, OwnerMinAmount = OwnerMinAmount,
                RateCardId = RateCardId, BilledInvoice = BilledInvoice, SettlementNo = SettlementNo,
                Items = Lines.Select(l => l.ToLine()).ToList()
            };
        }

        /// <summary>Recalculates from the screen. Guarded against the feedback loop that re-entry would otherwise cause.</summary>
        private void Recalc()
        {
            // The flag is set while the editor is being filled or results are being copied back. A
            // closed editor has nothing to compute.
            if (_suspend || !IsEditorOpen) return;
            // A new trip is built from the screen on every call, so the engine always sees the
            // current values together with the stored facts in _facts.
            TransportTrip t = ToTrip();
            // The engine's results are read back from t below: quantities, amounts, hours and the
            // charge totals.
            PelbeVanTransport.Recalculate(t, _s, _facts);

            // Setting the properties below can lead back into Recalc. The flag makes such calls
            // return at once, and the finally block clears it even if a step throws.
            _suspend = true;
            try
            {
                // Only copy what the engine changed: a manual quantity beats the computed one.
                for (int i = 0; i < Lines.Count && i < t.Items.Count; i++)
                    if (!Lines[i].BillQtyManual) Lines[i].PushBillQty(t.Items[i].BillQty);
                // Typed hours, quantities and owner quantities are kept. Only computed values are
                // overwritten by the engine's figures.
                if (!HoursManual) WorkingHours = t.WorkingHours;
                if (!BillQtyManual) BillQty = t.BillQty;
                if (!OwnerQtyManual) OwnerQty = t.OwnerQty;
                Amount = t.Amount;
                MaterialAmount = t.MaterialAmount;
                OwnerAmount = t.OwnerAmount;
                // In the "Included" freight mode no minimum note is shown for the freight. The
                // owner's note is always refreshed.
                MinimumNote = t.FreightMode == "Included" ? "" : PelbeVanTransport.MinimumNote(t, _s);
                OwnerMinimumNote = PelbeVanTransport.OwnerMinimumNote(t, _s);
                UpdateGstText(t);
                EwbText = PelbeVanTransportPapers.EwbValidityText(t, _s);
                ShortageText = PelbeVanTransportPapers.ShortageOf(t, _s).Text;
                // Push is called on every charge row after the engine has run, so the rows show
                // values that match the recalculation.
                foreach (var c in Charges) c.Push();
                // The text is empty when there are no charges. Otherwise it reads like "Charges
                // <money> · 2.5 h at the site · owner's share <money>". The site part appears only
                // when SiteHours is above zero, and the owner part only when the owners' shares
                // add up to more than zero.
                ChargesText = Charges.Count == 0 ? ""
                    : "Charges " + TransportCommon.Money(t.ChargesAmount)
                      + (t.SiteHours > 0 ? $" · {t.SiteHours:0.##} h at the site" : "")
                      + (t.Charges.Sum(c => c.OwnerShare) > 0 ? " · owner's share " + TransportCommon.Money(t.Charges.Sum(c => c.OwnerShare)) : "");
                // UnloadedLabel has no setter here, so its change is raised by hand for the
                // binding to read it again.
                OnPropertyChanged(nameof(UnloadedLabel));
                // Weight and volume are converted through _s into the chosen display units. The
                // material part appears only when MaterialAmount is above zero.
                TotalsText = $"{_s.WeightOut(t.TotalWeightKg):0.###} {_s.WeightUnit} · {_s.VolumeOut(t.TotalVolumeM3):0.###} {_s.VolumeUnit}"
                             + (t.MaterialAmount > 0 ? " · material " + TransportCommon.Money(t.MaterialAmount) : "");
                // The suffix gives where the hours came from: typed hours come first, then the
                // hour meter, and otherwise the start and end times.
                ReadingsText = $"{TransportCommon.Num(t.Distance)} {_s.DistanceUnit} run · {TransportCommon.Num(t.WorkingHours)} hrs"
                               + (HoursManual ? " (typed)" : t.HasHourMeter ? " (from the hour meter)" : " (from times)");
                // The hint appears only for the Quantity basis when a goods line has a computed,
                // untyped quantity of zero or less. Such a line could not be converted into the
                // billing unit.
                Hint = BillingBasis == "Quantity" && t.Items.Any(i => i.BillQty <= 0 && !i.BillQtyManual)
                    ? $"Some goods can't be converted to {BillingUnit}: type their quantity in the \"In {BillingUnit}\" column." : "";
            }
            finally { _suspend = false; }
            // Runs after _suspend is cleared and outside the try, so flag updates are not blocked
            // by the guard.
            RaiseFlags();
        }

        /// <summary>A goods line changed. Its rate card, too: a line added after the service was picked still gets the card's rate.</summary>
        private void LineChanged()
        {
            // The totals are recalculated first. The rate card lookup is then queued, so a line
            // added after the service was chosen still gets the card's rate.
            Recalc();
            QueueRateCard();
        }

        /// <summary>Clears the editor for a new trip; away from the entry page it opens that page instead.</summary>
        [RelayCommand]
        private Task NewTripAsync() => TransportCommon.Guard(async () =>
        {
            // Away from the entry page this only navigates to a fresh new-trip page and leaves
            // this editor untouched.
            if (!IsEntryPage) { GoTo(MenuUri.TransportNewTrip, new TransportNewTripVM()); return; }
            // With the guard on, clearing dozens of fields never triggers a Recalc on a
            // half-cleared editor.
            _suspend = true;
            PickedOrder = null;
            PickedPermit = null;
            SetOrderRoutes(null);
            // The auto flags are cleared together with the fields they belong to, so nothing from
            // the previous trip counts as filled in automatically.
            _driverAuto = _crewAuto = _odoAuto = _hmrAuto = false;
            TripNo = "";
            Status = "Open";
            IsBilled = false;
            BilledInvoice = "";
            SettlementNo = "";
            StockMoved = false;
            TripDate = DateTime.Today;
            CustomerId = ""; CustomerName = ""; CustomerSearch = ""; ProjectSite = "";
            Vehicle = null; DriverId = ""; DriverName = "";
            CrewRows.Clear();
            LoadingLocation = ""; UnloadingLocation = "";
            OriginCountry = ""; DestCountry = "";
            EwbNo = "";
            EwbDate = null;
            EwbVehicle = "";
            BayanNo = "";
            PermitNo = "";
            EwbText = "";
            PodReceived = false;
            PodDate = null;
            PodBy = "";
            PodFile = "";
            UnloadedQty = 0;
            ShortageText = "";
            DriverPin = "";
            DriverLinkText = "";
            HasDriverLink = false;
            SiteArrivalText = "";
            SiteDepartureText = "";
            Charges.Clear();
            ChargesText = "";
            FillChargeTypes();
            HireContracts.Clear();
            _hire.Clear();
            // ContractKey holds the contract id as text. "0" stands for no contract, the same form
            // LoadIntoEditorAsync writes from t.ContractId.
            ContractKey = "0";
            HmrStart = 0;
            HmrEnd = 0;
            IdleHours = 0;
            BreakdownHours = 0;
            ClientDieselL = 0;
            HireText = "";
            EmptyDistance = 0;
            LinkedTrip = "";
            OrderNo = "";
            StartOdo = EndOdo = 0;
            ArriveReading = DepartReading = 0;
            SetStepPoints(null);
            StartTimeText = EndTimeText = "";
            WorkingHours = 0;
            HoursManual = false;
            Loads = 1;
            FreightMode = "Separate";
            // The default load location is the one matching PelbeVanBranchScope.ItemLocationId,
            // then the first in the list, then null. ToTrip records a null location under the name
            // "Main Stock".
            LoadLocation = LoadLocations.FirstOrDefault(l => l.Id == PelbeVanBranchScope.ItemLocationId) ?? LoadLocations.FirstOrDefault();
            ServiceUid = ""; ServiceName = "";
            // A blank trip's basis is Trip, not whatever the drop-down's first entry happens to be.
            BillingBasis = "Trip";
            BillingUnit = "";
            BillQty = 0; BillQtyManual = false; Rate = 0; TaxPct = 0; TaxInclusive = false; Amount = 0; MaterialAmount = 0;
            Ownership = "Own"; OwnerSupplierId = "";
            OwnerBasis = "Trip"; OwnerUnit = ""; OwnerQty = 0; OwnerQtyManual = false; OwnerRate = 0; OwnerAmount = 0;
            Notes = ""; CancelReason = "";
            MinQty = MinAmount = OwnerMinQty = OwnerMinAmount = 0;
            MinimumNote = OwnerMinimumNote = "";
            RateCardId = 0;
            // The goods lines and their facts are cleared together, because each line is built
            // with its item's entry from _facts.
            Lines.Clear();
            _facts.Clear();
            ItemSearch = "";

            Advances.Clear();
            DriverSheetText = "";
            CanSettleDriver = false;
            IsAddingAdvance = false;
            // The guard is cleared before the editor opens, so the Recalc at the end of this
            // method is not skipped.
            _suspend = false;
            IsEditorOpen = true;
            // NextNumber only shows the number the trip would get. TripNo itself stays empty here.
            NextNumber = await PelbeVanTransport.PreviewNumberAsync("transporttrip", "TRP", TransportCommon.TripBranch);
            // One own vehicle is the common case, so it is picked for a new trip; otherwise the pick is left to be made.
            if (Vehicles.Count == 1) Vehicle = Vehicles[0];
            await LoadPickListsAsync();
            // Recalc runs last so that the totals reflect the vehicle picked automatically and the
            // pick lists just loaded.
            Recalc();
        });

        /// <summary>Opens a trip of the table in the editor.</summary>
        [RelayCommand]
        private Task OpenTripAsync(TransportTrip? row) => TransportCommon.Guard(async () =>
        {
            if (row == null) return;
            // The trip is read again by its number, so the editor gets the full saved record and
            // not the table row.
            TransportTrip? t = await PelbeVanTransport.GetTripAsync(row.TripNo);
            if (t == null) { TransportCommon.Error($"Trip {row.TripNo} was not found."); return; }
            await LoadIntoEditorAsync(t);
        });

        /// <summary>Whether the notice above the editor has anything to say.</summary>
        public bool HasLiveNotice => LiveNotice.Length > 0;

        /// <summary>Taken when the driver's part of a trip changed, as ITransportLive. Away from the entry page the list and the
        /// preview are reloaded. In the editor a trip that can no longer be edited is reloaded at once; otherwise a notice
        /// offers the reload, so that nothing being typed is overwritten.</summary>
        public async Task LiveRefreshAsync(string tripNo)
        {
            // Off the entry page there is no editor to protect. The list is reloaded, and an open
            // preview is fetched again so it shows the driver's changes.
            if (!IsEntryPage)
            {
                await LoadAsync(false);
                if (Preview != null) await PreviewTripAsync(Preview);
                return;
            }
            // The call is ignored unless the editor holds a saved trip. An empty tripNo matches
            // any trip; any other value must equal the trip in the editor.
            if (!IsEditorOpen || TripNo.Length == 0 || (tripNo.Length > 0 && tripNo != TripNo)) return;
            string stamp = await PelbeVanTransportLive.TripDriverStampAsync(TripNo);
            // An empty stamp, or the one recorded when the trip was loaded, means the driver has
            // changed nothing new.
            if (stamp.Length == 0 || stamp == _driverStamp) return;
            // A trip no longer being edited (finished or cancelled) follows on its own; anything else waits for the click.
            if (!CanEditTrip) { await ReloadTripAsync(); return; }
            // The time is the local clock time at which the change was noticed. The editor's
            // values are left alone until the user reloads.
            LiveNotice = "The driver updated this trip at " + DateTime.Now.ToString("HH:mm")
                + " (readings, site times, POD). Reload to see it; unsaved changes here would be lost.";
        }

        /// <summary>Clears the notice and re-reads the trip in the editor.</summary>
        [RelayCommand]
        private Task ReloadTripAsync() => TransportCommon.Guard(async () =>
        {
            LiveNotice = "";
            TransportTrip? t = null;
            // With no trip number, or a trip that is no longer found, only the notice is cleared
            // and the editor keeps its values.
            if (TripNo.Length > 0) t = await PelbeVanTransport.GetTripAsync(TripNo);
            if (t != null) await LoadIntoEditorAsync(t);
        });

        /// <summary>
        /// Only hides the notice. _driverStamp still holds the stamp from the last load, so the
        /// same driver change raises the notice again on the next live refresh.
        /// </summary>
        [RelayCommand]
        private void DismissLiveNotice() => LiveNotice = "";

        /// <summary>Fills the editor from a saved trip.</summary>
        private async Task LoadIntoEditorAsync(TransportTrip t)
        {
            LiveNotice = "";
            // The stamp is read before the fields are filled, so later live refreshes are compared
            // against the version shown.
            _driverStamp = await PelbeVanTransportLive.TripDriverStampAsync(t.TripNo);
            // The facts are fetched before the goods lines are built, because each TripLineVM is
            // given its item's entry.
            _facts = await PelbeVanTransport.FactsForAsync(t.Items.Select(i => i.ItemUid));

            // The guard stays on until every field is set, so no Recalc runs on a mix of the old
            // trip and the new one.
            _suspend = true;
            PickedOrder = null;
            PickedPermit = null;
            SetOrderRoutes(null);
            _driverAuto = _crewAuto = _odoAuto = _hmrAuto = false;
            TripNo = t.TripNo;
            Status = t.Status;
            IsBilled = t.IsBilled;
            BilledInvoice = t.BilledInvoice;
            SettlementNo = t.SettlementNo;
            StockMoved = t.StockMoved;
            TripDate = t.TripDate;
            CustomerId = t.CustomerId;
            CustomerName = t.CustomerName;
            CustomerSearch = t.CustomerName;
            ProjectSite = t.ProjectSite;
            // The vehicle may have been retired after the trip was logged; keep it pickable.
            TransportVehicle? v = Vehicles.FirstOrDefault(x => x.Id == t.VehicleId);
            // A vehicle missing from the list is fetched and added to it. If that fetch finds
            // nothing, Vehicle becomes null while _loadedVehicleNo still keeps the saved number.
            if (v == null && t.VehicleId.Length > 0)
            {
                TransportVehicle? inactive = await PelbeVanTransport.GetVehicleAsync(t.VehicleId);
                if (inactive != null) { Vehicles.Add(inactive); v = inactive; }
            }
            Vehicle = v;
            _loadedVehicleNo = t.VehicleNo;
            DriverId = t.DriverId;
            DriverName = t.DriverName;
            LoadingLocation = t.LoadingLocation;
            UnloadingLocation = t.UnloadingLocation;
            CrewRows.Clear();
            // Crew rows are rebuilt from the saved crew, matched against the current Drivers list.
            foreach (TransportCrewMember m in t.Crew) CrewRows.Add(TransportCrewRow.From(m, Drivers));
            OriginCountry = t.OriginCountry;
            DestCountry = t.DestCountry;
            EwbNo = t.EwbNo;
            EwbDate = t.EwbDate;
            EwbVehicle = t.EwbVehicle;
            BayanNo = t.BayanNo;
            PermitNo = t.PermitNo;
            PodReceived = t.PodReceived;
            PodDate = t.PodDate;
            PodBy = t.PodBy;
            PodFile = t.PodFile;
            UnloadedQty = t.UnloadedQty;
            await RefreshDriverLinkAsync(t.TripNo);
            // Only the HH:mm part is shown, in 24-hour form. ToTrip places it back on TripDate and
            // moves it to the next day when needed, so a saved departure of 01:30 after a 23:00
            // arrival comes back as the next day.
            SiteArrivalText = t.SiteArrival?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            SiteDepartureText = t.SiteDeparture?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";

            Charges.Clear();
            // Each charge row is given Recalc, so editing a charge recalculates the whole trip.
            foreach (TripCharge c in t.Charges) Charges.Add(new TripChargeRow(c, Recalc));
            FillChargeTypes();
            HmrStart = t.HmrStart; HmrEnd = t.HmrEnd;
            IdleHours = t.IdleHours; BreakdownHours = t.BreakdownHours; ClientDieselL = t.ClientDieselL;
            EmptyDistance = t.EmptyDistance;
            LinkedTrip = t.LinkedTrip;
            OrderNo = t.OrderNo;
            // The contract id is written as invariant text, matching the "0" that NewTripAsync
            // uses for no contract.
            ContractKey = t.ContractId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            StartOdo = t.StartOdo;
            EndOdo = t.EndOdo;
            ArriveReading = t.ArriveReading;
            DepartReading = t.DepartReading;
            SetStepPoints(t.Points);
            StartTimeText = t.StartTime?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            EndTimeText = t.EndTime?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            WorkingHours = t.WorkingHours;
            HoursManual = t.HoursManual;
            Loads = t.Loads;
            FreightMode = t.FreightMode;
            // Keep the trip's own location even if it has just been put out of use.
            LoadLocation = LoadLocations.FirstOrDefault(l => l.Id == t.LoadLocationId)
                           ?? new TransportPick(t.LoadLocationId, t.LoadLocationName);
            ServiceUid = t.ServiceUid;
            ServiceName = t.ServiceName;
            BillingBasis = t.BillingBasis; BillingUnit = t.BillingUnit;
            BillQty = t.BillQty; BillQtyManual = t.BillQtyManual;
            Rate = t.Rate; TaxPct = t.TaxPct; TaxInclusive = t.TaxInclusive;
            // The saved amounts are shown first, and the Recalc after the guard is cleared
            // computes them again from the loaded values.
            Amount = t.Amount; MaterialAmount = t.MaterialAmount;
            Ownership = t.Ownership; OwnerSupplierId = t.OwnerSupplierId; OwnerBasis = t.OwnerBasis; OwnerUnit = t.OwnerUnit;
            OwnerQty = t.OwnerQty; OwnerQtyManual = t.OwnerQtyManual; OwnerRate = t.OwnerRate; OwnerAmount = t.OwnerAmount;
            MinQty = t.MinQty; MinAmount = t.MinAmount; OwnerMinQty = t.OwnerMinQty; OwnerMinAmount = t.OwnerMinAmount;
            RateCardId = t.RateCardId;
            Notes = t.Notes; CancelReason = t.CancelReason;
            ItemSearch = "";
            Lines.Clear();
            foreach (TransportTripItem l in t.Items)
                Lines.Add(new TripLineVM(l, _facts.GetValueOrDefault(l.ItemUid), _s, LineChanged));
            _suspend = false;
            IsEditorOpen = true;
            IsAddingAdvance = false;
            // The first recalculation for the loaded trip, run once all fields are in place.
            Recalc();
            // The advances, weighment and hire contracts for this trip are read once the editor is
            // open.
            LoadAdvancesAsync();
            LoadWeighmentAsync();
            LoadHireContractsAsync();
            // The pick lists are loaded only on the entry page.
            if (IsEntryPage) LoadPickListsAsync();
            if (t.OrderNo.Length > 0)
            {
                // The order number is turned into an id. An id of zero or less loads no routes,
                // and the routes were already cleared above.
                long orderId = PelbeVanTransportOrders.IdOf(t.OrderNo);
                if (orderId > 0) SetOrderRoutes(await PelbeVanTransportOrders.GetAsync(orderId));
            }
        }

        /// <summary>Returns to the trips table.</summary>
        [RelayCommand]
        private void CloseEditor() => GoTo(MenuUri.TransportTrips);

        #endregion

        #region The preview

        /// <summary>Whether the preview beside the list is showing.</summary>
        public bool HasPreview => Preview != null;

        /// <summary>Shows a trip's own detail, below the list. Only the latest request is shown when several overlap.</summary>
        [RelayCommand]
        private Task PreviewTripAsync(TransportTrip? row) => TransportCommon.Guard(async () =>
        {
            if (row == null) return;
            // Each request takes the next sequence number. If another request starts while this
            // one waits, the numbers differ and this result is dropped: click A (1), then B (2),
            // and A's late reply, with 1 ≠ 2, shows nothing.
            int seq = ++_previewSeq;
            TransportTrip? t = await PelbeVanTransport.GetTripAsync(row.TripNo);
            if (seq != _previewSeq) return;
            if (t == null) { TransportCommon.Error($"Trip {row.TripNo} was not found."); return; }
            BuildPreview(t);
            FillPoints(PreviewPoints, t.Points);
            OnPropertyChanged(nameof(HasPreviewPoints));
            // Preview is set last, after the sections and points are built, so HasPreview turns
            // true only on a finished preview.
            Preview = t;
        });

        /// <summary>Opens a trip of the table on the entry page.</summary>
        [RelayCommand]
        private void EditTrip(TransportTrip? row)
        { if (row != null) GoTo(MenuUri.TransportNewTrip, new TransportNewTripVM(row.TripNo)); }

        /// <summary>Opens the previewed trip on the entry page.</summary>
        [RelayCommand]
        private void EditPreview()
        { if (Preview != null) GoTo(MenuUri.TransportNewTrip, new TransportNewTripVM(Preview.TripNo)); }

        [RelayCommand]
        private void ClosePreview()
        {
            // Clearing the selected row too keeps the list from still showing the closed trip as
            // selected.
            Preview = null;
            SelectedRow = null;
        }

        /// <summary>When the vehicle reached the site and left it, with the reading at each; a part with neither time nor reading is left out.</summary>
        private string SiteText(TransportTrip t)
        {
            // The readings are hours when the trip runs on the hour meter, and otherwise distance
            // in the settings' unit.
            string unit = PelbeVanTransportDriver.UsesHourMeter(t) ? "h" : _s.DistanceUnit;
            // A part is empty when it has neither a time nor a reading above zero. With arrival
            // 09:15 and reading 1200 it reads "reached 09:15 at 1200 " followed by the unit.
            string Part(string what, DateTime? at, double reading)
                => at.HasValue || reading > 0 ? what + (at.HasValue ? " " + at.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "")
                                                   + (reading > 0 ? " at " + TransportCommon.Num(reading) + " " + unit : "") : "";
            // Empty parts are dropped before joining, so a trip with only an arrival shows no
            // separator.
            return string.Join(" · ", new[] { Part("reached", t.SiteArrival, t.ArriveReading), Part("left", t.SiteDeparture, t.DepartReading) }
                .Where(x => x.Length > 0));
        }

        /// <summary>Everything on a trip, in the order people ask about it: customer first, who carried what, what it cost, and the papers that went with it.</summary>
        private void BuildPreview(TransportTrip t)
        {
            // The sections are cleared and rebuilt on every preview, so nothing from the previous
            // trip is left behind.
            PreviewSections.Clear();
            void Sec(string title, (string, string)[] lines) { PreviewSections.Add(new InvoicePreviewSection(title, lines)); }

            Sec("TRIP", new (string, string)[]
            {
                ("Date", t.DateText), ("Customer", t.CustomerName),
                ("Project / site", t.ProjectSite), ("Order", t.OrderNo)
            });
            // The odometer row appears only when an end reading is above zero. The distance shown
            // is the trip's own Distance value.
            Sec("VEHICLE AND ROUTE", new (string, string)[]
            {
                ("Vehicle", t.VehicleNo + (t.IsHired ? " · hired" : "")), ("Driver", t.DriverName),
                ("Crew", TransportCrewMember.Text(t.Crew)),
                ("Loading at", t.LoadingLocation), ("Unloading at", t.UnloadingLocation),
                ("Loads", t.Loads > 0 ? TransportCommon.Num(t.Loads) : ""),
                ("Odometer", t.EndOdo > 0 ? $"{TransportCommon.Num(t.StartOdo)} → {TransportCommon.Num(t.EndOdo)} = {TransportCommon.Num(t.Distance)} {_s.DistanceUnit}" : ""),
                // A trip only part filled in still shows the time it has.
                ("Time", (t.StartTime == null && t.EndTime == null) ? ""
                    : TransportCommon.Date(t.StartTime, "dd-MM HH:mm") + " → " + TransportCommon.Date(t.EndTime, "dd-MM HH:mm")),
                ("At the site", SiteText(t)),
                ("Working hours", t.WorkingHours > 0 ? TransportCommon.Num(t.WorkingHours) + " h" : ""),
                ("Hour meter", t.HasHourMeter ? TransportCommon.Num(t.HmrStart) + " → " + TransportCommon.Num(t.HmrEnd) : "")
            });
            // One row per goods line. The weight is converted from kg to tonnes and rounded to
            // three decimals, so 2500 kg shows "2.5 t". A value appears only on sell lines with a
            // value above zero.
            Sec("GOODS", t.Items.Select(i => (
                i.LineType + " · " + i.ItemName,
                TransportCommon.Num(i.Qty) + " " + i.Unit
                + (i.WeightKg > 0 ? " · " + TransportCommon.Num(Math.Round(i.WeightKg / 1000, 3)) + " t" : "")
                + (i.IsSell && i.Value > 0 ? " · " + TransportCommon.Money(i.Value) : ""))).ToArray());
            // The freight row appears when there is an amount or a quantity, as quantity × rate =
            // amount with the basis label from the settings. Owner pay appears only for hired
            // vehicles.
            Sec("MONEY", new (string, string)[]
            {
                ("Service", t.ServiceName),
                ("Freight", t.Amount > 0 || t.BillQty > 0 ? $"{TransportCommon.Num(t.BillQty)} {_s.BasisLabel(t.BillingBasis, t.BillingUnit)} × {TransportCommon.Num(t.Rate)} = {TransportCommon.Money(t.Amount)}" : ""),
                ("Material sold", t.MaterialAmount > 0 ? TransportCommon.Money(t.MaterialAmount) : ""),
                ("Extra charges", t.ChargesAmount > 0 ? TransportCommon.Money(t.ChargesAmount) : ""),
                ("Owner pay", t.IsHired ? TransportCommon.Money(t.OwnerAmount) : "")
            });
            // The total is the trip's TotalValue, set as its own property apart from the sections.
            PreviewTotal = TransportCommon.Money(t.TotalValue);
            // The invoice number appears only when the trip is billed. The other papers are shown
            // as stored.
            Sec("PAPERS AND LINKS", new (string, string)[]
            {
                ("Invoice", t.IsBilled ? t.BilledInvoice : ""),
                ("Owner settlement", t.SettlementNo),
                ("E-way bill", t.EwbNo),
                ("Permit / pass", t.PermitNo),
                ("Proof of delivery",
                    t.PodReceived ? "received " + TransportCommon.Date(t.PodDate, "dd-MM-yyyy")
                                    + (string.IsNullOrWhiteSpace(t.PodBy) ? "" : " by " + t.PodBy) : ""),
                ("Cancelled because", t.CancelReason),
                ("Notes", t.Notes)
            });
        }

        /// <summary>Driver's details</summary>
        [RelayCommand]
        private void StartAddDriver() => IsChoosingDriverKind = !IsChoosingDriverKind;

        /// <summary>
        /// Cancel always closes the driver-kind choice, while StartAddDriver toggles it.
        /// </summary>
        [RelayCommand]
        private void CancelAddDriver() => IsChoosingDriverKind = false;

        /// <summary>Adds a staff driver: one of the company's employees.</summary>
        [RelayCommand]
        private Task AddStaffDriverAsync() => AddDriverAsync(agent: false);

        /// <summary>Adds an agent driver.</summary>
        [RelayCommand]
        private Task AddAgentDriverAsync() => AddDriverAsync(agent: true);
        #endregion
    }
}
