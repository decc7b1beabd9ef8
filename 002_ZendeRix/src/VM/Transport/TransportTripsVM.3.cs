/*
 * Drives the trip screen's driver link and PIN, proof of delivery, driver advances and settlement,
 * e-way bill Part B and consignment note printing, starting a trip from a work order, order routes
 * and contract hire cards. Most commands refuse unsaved trips, call a static transport service,
 * then reload derived state such as RefreshDriverLinkAsync or LoadAdvancesAsync and report through
 * TransportCommon.Saved or Error. The _suspend flag is saved, set and restored around code that
 * changes PickedRoute or ContractKey itself, so pick handlers can tell those changes from the
 * user's. Slow loads check TripNo or the _hireSeq counter after awaiting and drop results that a
 * newer trip or call has overtaken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Constants;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport
{
    public partial class TransportTripsVM : ObservableObject, ITransportLive
    {
        #region Driver link and proof of delivery

        /// <summary>
        /// A throwaway TransportTrip carrying only BillingBasis and BillingUnit is built so
        /// ShortageUnit can name the unit shown in the label.
        /// </summary>
        public string UnloadedLabel => "Unloaded at site (" + PelbeVanTransportPapers.ShortageUnit(new TransportTrip { BillingBasis = BillingBasis, BillingUnit = BillingUnit }, _s) + ")";
        public bool HasPodFile => !string.IsNullOrWhiteSpace(PodFile);

        /// <summary>
        /// Copies the picked scan into a shared TransportPOD folder under the trip's name, marks
        /// the POD received and saves it in one step.
        /// </summary>
        [RelayCommand]
        private Task AttachPodAsync() => TransportCommon.Guard(async () =>
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            var (pick, _) = await PelbeVanHelper2.GetService().OpenOpenFileDialog("Scans and photos|*.pdf;*.jpg;*.jpeg;*.png|All files|*.*");
            // A cancelled dialog gives a blank pick and ends the command with no message.
            if (string.IsNullOrWhiteSpace(pick) || !File.Exists(pick)) return;
            // The trailing slash is trimmed so GetDirectoryName returns the parent. For example,
            // "D:\Pelbevan\Print\" becomes "D:\Pelbevan\TransportPOD". A root folder has no parent and
            // falls back to the temp path.
            var pods = Path.Combine(Path.GetDirectoryName(PelbeVanSettingsHelper2.GetService().PrintBaseFolder().TrimEnd('\\', '/')) ?? Path.GetTempPath(), "TransportPOD");
            Directory.CreateDirectory(pods);
            // Characters Path.GetInvalidFileNameChars rejects become underscores, so trip "T/12"
            // gives file name "T_12".
            var safe = new string(TripNo.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            // Each trip has one POD name, such as "T_12-POD.jpg", so attaching again overwrites
            // the earlier copy on the next line.
            var dest = Path.Combine(pods, safe + "-POD" + Path.GetExtension(pick));
            File.Copy(pick, dest, true);
            // Share the file so other computers can open it.
            _ = LanFileServer.DeleteFileAsync(dest).ContinueWith(_ => LanFileServer.PushFileAsync(dest));
            // PodFile is set before SavePodCoreAsync so the saved record points at the copy, not
            // at the picked original.
            PodFile = dest;
            // Only the first attach ticks received; a date already entered is kept, otherwise the
            // current time is used.
            if (!PodReceived) { PodReceived = true; PodDate = PodDate ?? DateTime.Now; }
            await SavePodCoreAsync();
        });

        [RelayCommand]
        private async Task OpenPod()
        {
            // The stored path is mapped to this computer first; when that fails, WhereIsAsync
            // supplies text on where the file lives.
            var path = HasPodFile ? await PelbeVanTransportDriver.LocalPathAsync(PodFile) : "";
            if (path.Length > 0 && File.Exists(path)) { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); return; }
            var where = HasPodFile ? await PelbeVanTransportDriver.WhereIsAsync(PodFile) : "";
            TransportCommon.Info(where.Length > 0 ? "The proof of delivery photo can't be opened here. " + where : "The proof of delivery file is not on this computer.");
        }

        // Sending the link needs a saved, open trip with a driver.
        public bool CanSendDriverLink => !IsNew && Status == "Open" && !string.IsNullOrEmpty(DriverId);

        /// <summary>
        /// The status line is refreshed before the error check, so it matches whatever the send
        /// left behind even when it failed; a link returned with the error is shown so it can be
        /// sent another way.
        /// </summary>
        [RelayCommand]
        private Task SendDriverLinkAsync() => TransportCommon.Guard(async () =>
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            var (err, link) = await PelbeVanTransportDriver.SendAsync(TripNo, false);
            await RefreshDriverLinkAsync(TripNo);
            if (err.Length > 0) { TransportCommon.Error(err + (link.Length > 0 ? "\n\nThe link (to send another way):\n" + link : "")); return; }
            TransportCommon.Saved("Link sent to the driver" + (DriverPin.Length > 0 ? ". Tell them the PIN (" + DriverPin + "): it is not sent with the link." : ""));
        });

        // Driver link and PIN show on saved trips that are still open.
        public bool ShowDriverLink => !IsNew && Status == "Open";
        // The driver card shows on a new trip too.
        public bool ShowDriverCard => IsNew || ShowDriverLink;
        /// <summary>
        /// Blank parts are dropped, so a ServiceName of "Haulage" with a blank BasisLabel gives
        /// just "Haulage" with no separator.
        /// </summary>
        public string BillingSubtitle => string.Join(" · ", new[] { ServiceName, BasisLabel }.Where(x => !string.IsNullOrWhiteSpace(x)));

        /// <summary>
        /// Rebuilds DriverPin, HasDriverLink and the status text from the stored link info;
        /// LinkOptions is refreshed even when there is no trip number.
        /// </summary>
        private async Task RefreshDriverLinkAsync(string tripNo)
        {
            await LinkOptions.RefreshAsync();
            if (string.IsNullOrEmpty(tripNo)) { DriverPin = ""; DriverLinkText = ""; HasDriverLink = false; return; }
            var info = await PelbeVanTransportDriver.InfoAsync(tripNo);
            DriverPin = info.Pin;
            HasDriverLink = info.HasLink;
            // Three parts are joined: expiry or no link, PIN or none, then a lock note only while
            // LockedUntil has a value. With no link and no PIN the text is "No link yet: ... ·
            // opens without a PIN".
            var link = info.HasLink ? $"Link works until {info.Expires:dd-MM-yyyy HH:mm}" : "No link yet: Send to driver or Copy link makes one";
            var pin = info.Pin.Length > 0 ? " · asks for the PIN" : " · opens without a PIN";
            var locked = info.LockedUntil.HasValue ? $" · locked after wrong PINs until {info.LockedUntil.Value:HH:mm} (Save PIN unlocks it)" : "";
            DriverLinkText = link + pin + locked;
        }

        /// <summary>
        /// The core is a separate method so RandomDriverPinAsync can run it inside its own Guard.
        /// </summary>
        [RelayCommand]
        private Task SaveDriverPinAsync() => TransportCommon.Guard(SaveDriverPinCoreAsync);

        private async Task SaveDriverPinCoreAsync()
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            // A blank DriverPin is sent as is; the message below then says the link opens without
            // a PIN.
            var err = await PelbeVanTransportDriver.SetPinAsync(TripNo, DriverPin);
            if (err.Length > 0) { TransportCommon.Error(err); return; }
            // Re-reads the PIN and lock state, so the lock note shown in the status text is read
            // again after the save.
            await RefreshDriverLinkAsync(TripNo);
            // No link copied here: the PIN change works on its own.
            TransportCommon.Saved(DriverPin.Length > 0 ? $"PIN {DriverPin} set for {TripNo}. Tell the driver: it is not sent in the link." : TripNo + ": the link opens without a PIN");
        }

        [RelayCommand]
        private Task RandomDriverPinAsync() => TransportCommon.Guard(async () =>
        {
            // The new PIN replaces the old one and is saved at once, with no confirmation.
            DriverPin = PelbeVanTransportDriver.RandomPin();
            await SaveDriverPinCoreAsync();
        });

        // Copies the link the settings prefer.
        [RelayCommand]
        private Task CopyDriverLinkAsync() => CopyDriverLinkCoreAsync(null);

        // Each button names the kind of link it copies.
        [RelayCommand]
        private Task CopyLocalLinkAsync() => CopyDriverLinkCoreAsync(false);

        [RelayCommand]
        private Task CopyPublicLinkAsync() => CopyDriverLinkCoreAsync(true);

        /// <summary>
        /// publicLink picks the link: true gives the public one, false the local one and null the
        /// one the settings prefer. The same value picks the error text and the name in the
        /// message.
        /// </summary>
        private Task CopyDriverLinkCoreAsync(bool? publicLink) => TransportCommon.Guard(async () =>
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            var links = await PelbeVanTransportDriver.LinksAsync(TripNo, false);
            // LinksAsync returns all three links, so one call serves every copy button.
            var link = publicLink == true ? links.Public : publicLink == false ? links.Local : links.Preferred;
            // The status line is refreshed whether or not a link came back.
            await RefreshDriverLinkAsync(TripNo);
            if (link.Length == 0) { TransportCommon.Error(publicLink == true ? LinkOptions.PublicText : publicLink == false ? LinkOptions.LocalText : NoLinkAddress); return; }
            PelbeVanHelper2.GetService().CopyToClipboard(link);
            TransportCommon.Saved((publicLink == true ? "Public link" : publicLink == false ? "Local link" : "Driver link") + " copied" + (DriverPin.Length > 0 ? " (PIN " + DriverPin + ")" : ""));
        });

        /// <summary>
        /// Asks first only when a link already exists, because the new link stops the old one
        /// opening the trip.
        /// </summary>
        [RelayCommand]
        private Task NewDriverLinkAsync() => TransportCommon.Guard(async () =>
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            if (HasDriverLink && !await TransportCommon.ConfirmAsync("Make a new link for " + TripNo + "? The link sent before stops working.")) return;
            // Passes true where the send and copy paths pass false.
            var (link, _) = await PelbeVanTransportDriver.LinkAsync(TripNo, true);
            if (link.Length == 0) { TransportCommon.Error(NoLinkAddress); return; }
            PelbeVanHelper2.GetService().CopyToClipboard(link);
            await RefreshDriverLinkAsync(TripNo);
            TransportCommon.Saved("New link copied. The old link no longer opens the trip.");
        });

        [RelayCommand]
        private Task StopDriverLinkAsync() => TransportCommon.Guard(async () =>
        {
            // Quietly does nothing when there is no link to stop.
            if (IsNew || !HasDriverLink) return;
            if (!await TransportCommon.ConfirmAsync("Stop the driver link for " + TripNo + "? It stops opening the trip at once.")) return;
            var err = await PelbeVanTransportDriver.RevokeAsync(TripNo);
            if (err.Length > 0) { TransportCommon.Error(err); return; }
            await RefreshDriverLinkAsync(TripNo);
            TransportCommon.Saved("Driver link stopped");
        });

        [RelayCommand]
        private Task SavePodAsync() => TransportCommon.Guard(SavePodCoreAsync);

        /// <summary>
        /// Saves received flag, date, receiver, file and unloaded quantity together.
        /// </summary>
        private async Task SavePodCoreAsync()
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            // A pending POD sends a null date. A received one with no date sends the current time,
            // but PodDate on screen stays empty.
            var err = await PelbeVanTransportPapers.SetPodAsync(TripNo, PodReceived, PodReceived ? (PodDate ?? DateTime.Now) : null, PodBy, PodFile, UnloadedQty);
            if (err.Length > 0) { TransportCommon.Error(err); return; }
            TransportCommon.Saved(PodReceived ? "Proof of delivery for " + TripNo + " saved" : TripNo + ": proof of delivery pending");
        }

        private void UpdateRateSource()
        {
            // The scope text shows only when the cached _lastCard is the same card: RateCardId 7
            // with _lastCard.Id 7 gives "Rate card #7 · " plus its scope. RateCardId 0 gives the
            // vehicle default.
            RateSourceText = RateCardId > 0 ? $"Rate card #{RateCardId}" + (_lastCard?.Id == RateCardId ? " · " + _lastCard.ScopeText : "") : "Vehicle's default rate";
        }
        #endregion

        // Expense - advance, and the driver's sheet

        public List<TransportPick> AdvanceKinds => IsHired
            ? new() { new TransportPick("Driver", "Driver"), new TransportPick("Owner", "Owner (hired vehicle)") }
            : new() { new TransportPick("Driver", "Driver") };
        /// <summary>
        /// The payment modes come from the advances service, not from this view model.
        /// </summary>
        public string[] AdvanceModes => PelbeVanTransportAdvances.Modes;

        /// <summary>
        /// Clears first, so a new trip, or one still loading, shows no stale advances or sheet.
        /// </summary>
        private async Task LoadAdvancesAsync()
        {
            Advances.Clear();
            DriverSheetText = "";
            CanSettleDriver = false;
            if (IsNew) return;
            // The trip number is captured before the await; if another trip was opened meanwhile,
            // the rows are dropped rather than added to it.
            var trip = TripNo;
            var rows = await PelbeVanTransportAdvances.ListAsync(trip);
            if (trip != TripNo) return;
            foreach (var a in rows) Advances.Add(a);
            // A driver id starting with "AG:" has no driver's sheet.
            if (!string.IsNullOrWhiteSpace(DriverId) && !DriverId.StartsWith("AG:", StringComparison.Ordinal))
            {
                var sheet = await PelbeVanTransportAdvances.DriverSheetAsync(trip, DriverId);
                // The sheet line shows only when the driver has any advance, expense, return or
                // payout.
                if (sheet.Advances > 0 || sheet.Expenses > 0 || sheet.Returned > 0 || sheet.PaidOut > 0)
                {
                    // A positive Balance is money the driver returns; anything else is shown
                    // negated as owed to the driver. Balance 1800 gives "driver to return" 1800,
                    // and -500 gives "we owe the driver" 500.
                    DriverSheetText = "Driver: advance " + TransportCommon.Money(sheet.Advances) + " · trip expenses paid " + TransportCommon.Money(sheet.Expenses) +
                        (sheet.Returned > 0 ? " · returned " + TransportCommon.Money(sheet.Returned) : "") +
                        (sheet.PaidOut > 0 ? " · paid " + TransportCommon.Money(sheet.PaidOut) : "") +
                        (sheet.Settled ? " · settled" : sheet.Balance > 0 ? " · driver to return " + TransportCommon.Money(sheet.Balance) : " · we owe the driver " + TransportCommon.Money(-sheet.Balance));
                    // Settling is offered only while the sheet is shown and not yet settled.
                    CanSettleDriver = !sheet.Settled;
                }
            }
        }

        /// <summary>
        /// Accounts load once and are reused; an empty result makes the next call try again.
        /// </summary>
        private async Task FillPaidFromAsync()
        {
            if (PaidFromAccounts.Count > 0) return;
            foreach (var x in await TransportCommon.PaidFromAsync()) PaidFromAccounts.Add(x);
        }

        [RelayCommand]
        private async Task StartAddAdvanceAsync()
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            await FillPaidFromAsync();
            // AdvanceKinds depends on IsHired and builds a new list on each read, so the picker is
            // told to read it again.
            OnPropertyChanged(nameof(AdvanceKinds));
            AdvanceKind = "Driver";
            AdvanceAmount = 0;
            AdvanceMode = "Cash";
            // An account chosen before is kept; only a missing one falls back to the first
            // account.
            AdvancePaidFrom ??= PaidFromAccounts.FirstOrDefault();
            IsAddingAdvance = true;
        }

        [RelayCommand] private void CancelAddAdvance() => IsAddingAdvance = false;

        [RelayCommand]
        private Task SaveAdvanceAsync() => TransportCommon.Guard(async () =>
        {
            // Posts with today's date, the chosen account id or "" when none is picked, and a
            // desktop number source for the payment number.
            var (err, payNo) = await PelbeVanTransportAdvances.PostAdvanceAsync(TripNo, AdvanceKind, AdvanceAmount, AdvancePaidFrom?.Id ?? "", AdvanceMode, DateTime.Today, "", new DesktopTransportNumberSource());
            if (err.Length > 0) { TransportCommon.Error(err); return; }
            TransportCommon.Saved("Advance saved · payment " + payNo);
            IsAddingAdvance = false;
            // Reloading refreshes both the advances list and the driver's sheet after the post.
            await LoadAdvancesAsync();
        });

        [RelayCommand]
        private Task SettleDriverAsync() => TransportCommon.Guard(async () =>
        {
            await FillPaidFromAsync();
            // Uses the chosen account when it is a cash or bank account, otherwise the first such
            // account; any other kind of selection is passed over.
            var cash = (AdvancePaidFrom is { Extra: "Cash / bank" } ? AdvancePaidFrom : null) ?? PaidFromAccounts.FirstOrDefault(a => a.Extra == "Cash / bank");
            if (cash == null) { TransportCommon.Info("No cash or bank account to settle through."); return; }
            // The confirmation repeats the sheet text, so the amounts are visible before settling.
            if (!await TransportCommon.ConfirmAsync($"Settle the driver's sheet for {TripNo} through {cash.Name}? {DriverSheetText}")) return;
            var (err, no) = await PelbeVanTransportAdvances.SettleDriverAsync(TripNo, cash.Id, DateTime.Today, new DesktopTransportNumberSource());
            if (err.Length > 0) { TransportCommon.Error(err); return; }
            TransportCommon.Saved("Driver settled · voucher " + no);
            await LoadAdvancesAsync();
        });
        #region Documents

        /// <summary>E-way bill fields show where the tax country is India, Bayan fields where Saudi VAT applies.</summary>
        public bool ShowEwb => ZendeRix.Models.PelbevanPref._govRules?.TaxCountryIndia == true;
        /// <summary>
        /// A null _govRules hides both sets of fields, since null never equals true.
        /// </summary>
        public bool ShowBayan => ZendeRix.Models.PelbevanPref._govRules?.TaxTypeVATSaudi == true;

        [RelayCommand]
        private Task PushEwbVehicleAsync() => TransportCommon.Guard(async () =>
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }

            // Ask the trip itself, not an in-memory copy: the number on screen may not be the one that is saved.
            var saved = await PelbeVanTransport.GetTripAsync(TripNo);
            if (saved == null) return;
            // Only digits are compared, so "1234 5678 9012" typed with spaces matches a saved
            // "123456789012". A missing vehicle compares as "".
            var typed = new string((EwbNo ?? "").Where(char.IsDigit).ToArray());
            if (saved.EwbNo != typed || saved.VehicleNo != (Vehicle?.VehicleNo ?? ""))
            { TransportCommon.Info("Save the trip first: the e-way bill or vehicle on screen is not saved yet."); return; }

            if (!await TransportCommon.ConfirmAsync($"Send vehicle {saved.VehicleNo} to e-way bill {saved.EwbNo} as Part B?")) return;
            var err = await PelbeVanTransportPapers.PushVehicleAsync(saved);
            if (err.Length > 0) { TransportCommon.Error(err); return; }
            // EwbVehicle is read from the saved trip object after the push, then Recalc runs.
            EwbVehicle = saved.EwbVehicle;
            TransportCommon.Saved("Part B updated: " + saved.VehicleNo);
            Recalc();
        });

        /// <summary>
        /// A copies value of "3" renders three copies; any other value, null included, renders the
        /// single version.
        /// </summary>
        [RelayCommand]
        private Task PrintConsignmentNoteAsync(string copies) => TransportCommon.Guard(async () =>
        {
            if (IsNew) { TransportCommon.Info("Save the trip first."); return; }
            var trip = await PelbeVanTransport.GetTripAsync(TripNo);
            if (trip == null) return;
            // Write the built-in template to the print folder when it is not there yet.
            try
            {
                // Any failure while writing the template is swallowed and printing goes on with
                // rendering.
                var dir = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
                Directory.CreateDirectory(dir);
                var tmpl = Path.Combine(dir, "TransportConsignmentNote.json");
                if (!File.Exists(tmpl)) await File.WriteAllTextAsync(tmpl, PelbeVanTransportPapers.BuiltInTemplate());
            }
            catch { }
            // Renders from the trip read back from storage, not from the fields on screen.
            var pdf = await PelbeVanTransportPapers.RenderPdfAsync(trip, copies == "3");
            if (pdf == null || pdf.Length == 0) { TransportCommon.Error("The consignment note template drew nothing."); return; }
            var dirTmp = Path.Combine(Path.GetTempPath(), "PelbeVan", "Transport");
            Directory.CreateDirectory(dirTmp);
            // The PDF goes to a temp folder under the sanitized trip number, so printing again
            // overwrites "T_12-CN.pdf", which then opens in the default viewer.
            var file = Path.Combine(dirTmp, new string(trip.TripNo.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + "-CN.pdf");
            await File.WriteAllBytesAsync(file, pdf);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
        });
        #endregion

        // Work order to trip

        #region Order to trip

        [RelayCommand]
        private Task TripForOrderAsync(TransportOrder o) => TransportCommon.Guard(async () =>
        {
            // A null order is ignored; an inactive one is reported with its status in lower case,
            // such as "closed".
            if (o == null) return;
            if (!o.IsActive) { TransportCommon.Info($"Order {o.OrderNo} is {o.Status.ToLowerInvariant()}."); return; }

            // On another screen, carry the order over, customer, site, points, permit, material, straight into Add a trip.
            if (!IsEntryPage) { GoTo(MenuUri.TransportNewTrip, new TransportNewTripVM(o)); return; }

            // The order's fields are filled in only after NewTripAsync has run.
            await NewTripAsync();
            // CustomerSearch is set too, so the search box shows the same name as the picked
            // customer.
            CustomerId = o.CustomerId; CustomerName = o.CustomerName; CustomerSearch = o.CustomerName;
            ProjectSite = o.Site;
            LoadingLocation = o.FromPlace; UnloadingLocation = o.ToPlace;
            OrderNo = o.OrderNo;
            PermitNo = o.PermitNo;
            // Routes are set after the loading and unloading places, because the route match reads
            // them.
            SetOrderRoutes(o);
            // A material line is added only when the order names a material.
            if (o.MaterialUid.Length > 0) await AddItemAsync(new TransportPick(o.MaterialUid, o.MaterialName), o);
        });
        #endregion

        #region Order routes

        /// <summary>True when the order agreed several points, so the picker has a choice to show.</summary>
        public bool HasOrderRoutes { get => OrderRoutes.Count > 1; }

        /// <summary>
        /// Fills OrderRoutes only for orders with many routes, so a one-route order leaves it empty
        /// and HasOrderRoutes false.
        /// </summary>
        private void SetOrderRoutes(TransportOrder o)
        {
            OrderRoutes.Clear();
            if (o != null && o.HasManyRoutes)
                foreach (var r in o.Routes) OrderRoutes.Add(r);
            // Which of them is these points, so opening a trip names the right route.
            var prev = _suspend; _suspend = true;
            // The earlier _suspend value is restored rather than forced false, so a caller that
            // was already suspended stays suspended. PickedRoute is null when no route matches.
            PickedRoute = OrderRoutes.FirstOrDefault(r => r.Matches(LoadingLocation ?? "", UnloadingLocation ?? ""));
            _suspend = prev;
            // HasOrderRoutes is computed, so its change is announced by hand.
            OnPropertyChanged(nameof(HasOrderRoutes));
        }
        #endregion

        #region Pick lists

        /// <summary>
        /// Orders then permits are loaded one after the other, and SyncPicksAsync then works from
        /// both lists.
        /// </summary>
        private async Task LoadPickListsAsync()
        {
            _openOrders = await PelbeVanTransportOrders.ListAsync(false);
            _openPermits = await PelbeVanTransportPermits.ListAsync(false);
            await SyncPicksAsync();
        }

        #endregion

        // Contract hire: the cards for this trip

        #region Contract hire

        private async Task LoadHireContractsAsync()
        {
            // Each call bumps _hireSeq; after the awaits only the latest call goes on, so an
            // older, slower load cannot overwrite a newer list.
            var seq = ++_hireSeq;
            try
            {
                var list = await PelbeVanTransportHire.ForTripAsync(CustomerId, Vehicle?.Id ?? "", TripDate);
                // Any contract the trip is already on stays listed, falling out of the dates must not unpin it.
                var keep = ContractId;
                // A contract the trip is on but the date filter left out is fetched on its own; if
                // GetAsync finds nothing, it is not added.
                if (keep > 0 && !list.Any(c => c.Id == keep))
                {
                    var cur = await PelbeVanTransportHire.GetAsync(keep);
                    if (cur != null) list.Add(cur);
                }
                if (seq != _hireSeq) return;
                // Reloading the cards after a pick never adopts again.
                var prev = _suspend; _suspend = true;
                _hire.Clear(); HireContracts.Clear();
                // The "0" entry stands for no contract, so ContractKey "0" always has an item to
                // match.
                HireContracts.Add(new TransportPick("0", "Not on a contract"));
                foreach (var c in list)
                {
                    // _hire maps each listed id to its contract for lookups after a pick.
                    _hire[c.Id] = c;
                    HireContracts.Add(new TransportPick(c.Id.ToString(CultureInfo.InvariantCulture), c.Title));
                }
                // Setting "" first means the next line counts as a change even when the key is
                // unchanged, such as "0" again.
                ContractKey = "";
                ContractKey = keep.ToString(CultureInfo.InvariantCulture);
                _suspend = prev;
                // A trip being made on a desktop with one option goes in ticked: pages given no contract stay off contract.
                if (keep == 0 && IsNew && list.Count == 1 && CanEditTrip)
                {
                    ContractKey = list[0].Id.ToString(CultureInfo.InvariantCulture);
                    return;
                }
                UpdateHireText();
            }
            catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "Trips.Hire"); }
        }
        #endregion
    }
}
