using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Transport;

public partial class TransportTripsVM : ObservableObject, ITransportLive
{
    // ── Order / permit pickers ─────────────────────────────────────────────

    private async Task SyncPicksAsync()
    {
        // The pickers are kept in step only on the entry page.
        if (!IsEntryPage) return;
        string ono = (OrderNo ?? "").Trim();
        string pno = (PermitNo ?? "").Trim();

        List<TransportOrder> orders = new() { NoOrder };
        orders.AddRange(_openOrders);
        // A typed order missing from the open list is fetched by its id and inserted at index 1.
        // That keeps NoOrder first. The Id > 0 test keeps the NoOrder entry from matching typed
        // text.
        if (ono.Length > 0 && !orders.Any(o => o.Id > 0 && o.OrderNo.Equals(ono, StringComparison.OrdinalIgnoreCase)))
        {
            long id = PelbeVanTransportOrders.IdOf(ono);
            if (id > 0 && await PelbeVanTransportOrders.GetAsync(id, "") is { } order)
                orders.Insert(1, order);
        }

        List<TransportPermit> permits = new() { NoPermit };
        permits.AddRange(_openPermits);
        if (pno.Length > 0 && !permits.Any(p => p.Id != -1 && p.PermitNo.Equals(pno, StringComparison.OrdinalIgnoreCase)))
        {
            // A permit number that is not on file is still listed, with Id -2, so the typed text
            // can be picked. The match below skips only Id -1 and accepts it.
            permits.Insert(1, await PelbeVanTransportPermits.GetAsync(pno, "")
                ?? new TransportPermit { Id = -2, PermitNo = pno, PermitType = "" });
        }

        // The boxes changed while the lookups ran: a later sync handles the new text.
        if ((OrderNo ?? "").Trim() != ono || (PermitNo ?? "").Trim() != pno) return;

        // The flag stays up while the lists and picks are rewritten. The finally lowers it even if
        // a setter throws.
        _syncingPicks = true;
        try
        {
            // The collections are refilled only when their content differs. This avoids a needless
            // reset of the lists bound to the pickers.
            if (!OpenOrders.SequenceEqual(orders))
            {
                OpenOrders.Clear();
                foreach (TransportOrder o in orders) OpenOrders.Add(o);
            }
            if (!OpenPermits.SequenceEqual(permits))
            {
                OpenPermits.Clear();
                foreach (TransportPermit p in permits) OpenPermits.Add(p);
            }
            // Empty text clears the pick, and text with no match in the list also leaves it null.
            PickedOrder = ono.Length == 0 ? null
                : OpenOrders.FirstOrDefault(o => o.Id > 0 && o.OrderNo.Equals(ono, StringComparison.OrdinalIgnoreCase));
            PickedPermit = pno.Length == 0 ? null
                : OpenPermits.FirstOrDefault(p => p.Id != -1 && p.PermitNo.Equals(pno, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _syncingPicks = false;
        }
    }

    /// <summary>
    /// Only empty fields are filled, so values the user typed are kept. The customer is replaced
    /// only when the order's customer differs. The order's material is added only to a trip with no
    /// lines.
    /// </summary>
    private Task ApplyOrderAsync(TransportOrder o) => TransportCommon.Guard(async () =>
    {
        OrderNo = o.OrderNo;
        if (CustomerId != o.CustomerId)
        {
            CustomerId = o.CustomerId;
            CustomerName = o.CustomerName;
            CustomerSearch = o.CustomerName;
        }
        if (string.IsNullOrWhiteSpace(ProjectSite)) ProjectSite = o.Site;
        if (string.IsNullOrWhiteSpace(LoadingLocation)) LoadingLocation = o.FromPlace;
        if (string.IsNullOrWhiteSpace(UnloadingLocation)) UnloadingLocation = o.ToPlace;
        SetOrderRoutes(o);
        if (o.PermitNo.Length > 0 && string.IsNullOrWhiteSpace(PermitNo)) PermitNo = o.PermitNo;
        if (o.MaterialUid.Length > 0 && Lines.Count == 0)
            await AddItemAsync(new TransportPick(o.MaterialUid, o.MaterialName, ""), o);
    });

    // ── Weighment (manual + scale) ─────────────────────────────────────────

    public bool HasScale => !string.IsNullOrWhiteSpace(_s.Weighbridge.Port);

    public bool WeighTyped => GrossSource == "Manual" || TareSource == "Manual";

    private void UpdateWeighText()
    {
        // The difference is rounded to 3 decimals to drop floating-point noise. With only a tare
        // of 12000 entered, this reads "Net -12,000 kg".
        double net = Math.Round(GrossKg - TareKg, 3);
        if (GrossKg <= 0 && TareKg <= 0)
        {
            WeighText = "";
            return;
        }
        string main = $"Net {net:#,0.###} kg";
        // The converted weight is added only when the display unit is not kg.
        string inUnit = _s.WeightUnit.Equals("kg", StringComparison.OrdinalIgnoreCase) ? "" : $" ({_s.WeightOut(net):0.###} {_s.WeightUnit})";
        string gross = GrossSource == "Manual" ? "typed" : "scale";
        string tare = TareSource switch
        {
            "Manual" => "typed",
            "StoredTare" => "stored",
            _ => "scale"
        };
        WeighText = main + inUnit + " · gross " + gross + " · tare " + tare;
    }

    private async Task LoadWeighmentAsync()
    {
        // The flag brackets the batch of writes. UpdateWeighText then runs once, after all fields
        // hold their final values.
        _weighPushing = true;
        GrossKg = 0;
        TareKg = 0;
        GrossSource = "Manual";
        TareSource = "Manual";
        GrossAt = null;
        TareAt = null;
        GrossPhoto = "";
        TarePhoto = "";
        WeighReason = "";
        _weighPushing = false;
        // HasScale reads the settings, not a property, so it is raised by hand on each load.
        OnPropertyChanged(nameof(HasScale));
        if (IsNew)
        {
            UpdateWeighText();
            return;
        }
        TransportWeighment? w = await PelbeVanTransportWeigh.GetAsync(TripNo, "");
        if (w is null)
        {
            UpdateWeighText();
            return;
        }
        _weighPushing = true;
        GrossKg = w.GrossKg;
        TareKg = w.TareKg;
        GrossSource = w.GrossSource;
        TareSource = w.TareSource;
        GrossAt = w.GrossAt;
        TareAt = w.TareAt;
        GrossPhoto = w.GrossPhoto;
        TarePhoto = w.TarePhoto;
        WeighReason = w.ManualReason;
        _weighPushing = false;
        UpdateWeighText();
    }

    /// <summary>Snapshot from the weighbridge camera; "" when there is no camera, no saved trip or the shot failed.</summary>
    private async Task<string> PhotoAsync(string kind)
    {
        if (string.IsNullOrWhiteSpace(_s.Weighbridge.CameraUrl) || IsNew) return "";
        string folder = Path.Combine(
            Path.GetDirectoryName(PelbeVanSettingsHelper2.GetService().PrintBaseFolder().TrimEnd('\\', '/')) ?? Path.GetTempPath(),
            "TransportWeigh");
        string safeTrip = string.Concat(TripNo.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        string path = Path.Combine(folder, $"{safeTrip}-{kind}-{DateTime.Now:HHmmss}.jpg");
        // SnapshotAsync returns an error text, and "" means the shot was taken. The path is kept
        // only then. Two shots of the same kind within one second share a name.
        return (await PelbeVanTransportWeigh.SnapshotAsync(_s.Weighbridge.CameraUrl, path)).Length == 0 ? path : "";
    }

    [RelayCommand]
    private Task ReadGrossAsync() => ReadScaleIntoAsync(true);

    [RelayCommand]
    private Task ReadTareAsync() => ReadScaleIntoAsync(false);

    private Task ReadScaleIntoAsync(bool gross) => TransportCommon.Guard(async () =>
    {
        if (IsNew)
        {
            TransportCommon.Info("Save the trip first.");
            return;
        }
        Weighing = true;
        try
        {
            var (kg, _, note) = await PelbeVanTransportWeigh.ReadScaleAsync(_s.Weighbridge, 8000);
            // A note with a positive reading is only a warning: the weight is kept and the note is
            // shown. A note with no weight is a failed read.
            if (note.Length > 0 && kg <= 0)
            {
                TransportCommon.Error(note);
                return;
            }
            if (note.Length > 0) TransportCommon.Info(note);
            // The photo is taken only after a usable reading, before any field is written.
            string photo = await PhotoAsync(gross ? "gross" : "tare");
            _weighPushing = true;
            if (gross)
            {
                GrossKg = kg;
                GrossSource = "Scale";
                GrossAt = DateTime.Now;
                GrossPhoto = photo;
            }
            else
            {
                TareKg = kg;
                TareSource = "Scale";
                TareAt = DateTime.Now;
                TarePhoto = photo;
            }
            _weighPushing = false;
            UpdateWeighText();
        }
        finally
        {
            Weighing = false;
        }
    });

    [RelayCommand]
    private Task UseStoredTareAsync() => TransportCommon.Guard(async () =>
    {
        if (Vehicle is null) return;
        var (tare, at) = await PelbeVanTransportWeigh.StoredTareAsync(Vehicle.Id, "");
        if (tare <= 0)
        {
            TransportCommon.Info(Vehicle.VehicleNo + " has no stored tare yet: weigh it empty and tick \"Keep as stored tare\".");
            return;
        }
        _weighPushing = true;
        TareKg = tare;
        TareSource = "StoredTare";
        TareAt = at;
        _weighPushing = false;
        UpdateWeighText();
    });

    [RelayCommand]
    private Task SaveWeighmentAsync() => TransportCommon.Guard(async () =>
    {
        if (IsNew)
        {
            TransportCommon.Info("Save the trip first.");
            return;
        }
        TransportWeighment w = new()
        {
            TripNo = TripNo,
            GrossKg = GrossKg,
            TareKg = TareKg,
            GrossSource = GrossSource,
            TareSource = TareSource,
            GrossAt = GrossAt ?? DateTime.Now,
            TareAt = TareAt ?? DateTime.Now,
            GrossPhoto = GrossPhoto,
            TarePhoto = TarePhoto,
            ManualReason = WeighReason
        };
        string msg = await PelbeVanTransportWeigh.SaveAsync(w, StoreTare, await TransportCommon.UserAsync(), "");
        // SaveAsync returns "" on a plain save. A message that begins with "The weighment is
        // saved" is still a save with a note, and anything else is a failure. The prefix is
        // compared ordinally, so it must match the service's wording exactly.
        if (msg.Length > 0 && !msg.StartsWith("The weighment is saved", StringComparison.Ordinal))
        {
            TransportCommon.Error(msg);
            return;
        }
        if (msg.Length > 0) TransportCommon.Info(msg);
        else TransportCommon.Saved($"Weighment saved · net {w.NetKg:#,0.###} kg");
        // The editor is reloaded from the stored trip so it shows what was saved.
        TransportTrip? trip = await PelbeVanTransport.GetTripAsync(TripNo, "");
        if (trip is not null) await LoadIntoEditorAsync(trip);
    });

    [RelayCommand]
    private Task PrintWeighSlipAsync() => TransportCommon.Guard(async () =>
    {
        // The slip is drawn from the saved weighment and trip, so unsaved edits in the editor are
        // not printed.
        TransportWeighment? w = IsNew ? null : await PelbeVanTransportWeigh.GetAsync(TripNo, "");
        TransportTrip? trip = IsNew ? null : await PelbeVanTransport.GetTripAsync(TripNo, "");
        if (w is null || trip is null)
        {
            TransportCommon.Info("Save the weighment first.");
            return;
        }
        byte[]? pdf = await PelbeVanTransportWeigh.RenderSlipAsync(w, trip, "");
        if (pdf is null || pdf.Length <= 0)
        {
            TransportCommon.Error("The weighment slip drew nothing.");
            return;
        }
        string dir = Path.Combine(Path.GetTempPath(), "PelbeVan", "Transport");
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, string.Concat(w.SlipNo.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".pdf");
        await File.WriteAllBytesAsync(file, pdf);
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    });

    // ── Invoice annexure and delivery pack ─────────────────────────────────

    [RelayCommand]
    private Task OpenAnnexureAsync() => TransportCommon.Guard(async () =>
    {
        if (!IsBilled || string.IsNullOrEmpty(BilledInvoice))
        {
            TransportCommon.Info("Bill the trip first: the annexure lists every trip on its invoice.");
            return;
        }
        byte[]? pdf = await PelbeVanTransportStatement.RenderAnnexurePdfAsync(
            await PelbeVanTransportStatement.TripsOnInvoiceAsync(BilledInvoice, ""), BilledInvoice, "");
        if (pdf is null || pdf.Length <= 0)
        {
            TransportCommon.Error("The trip annexure drew nothing.");
            return;
        }
        // Writing the template is best effort, and any failure is ignored so the annexure still
        // opens. The file is written only when it is missing, so an edited copy is never
        // overwritten.
        try
        {
            // Leave an editable copy of the built-in layout in the print folder.
            string printFolder = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
            string template = Path.Combine(printFolder, "TransportTripAnnexure.json");
            if (Directory.Exists(printFolder) && !File.Exists(template))
                await File.WriteAllTextAsync(template, PelbeVanTransportStatement.BuiltInTemplate());
        }
        catch { }
        string dir = Path.Combine(Path.GetTempPath(), "PelbeVan", "Transport");
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "Trips-" + string.Concat(BilledInvoice.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".pdf");
        await File.WriteAllBytesAsync(file, pdf);
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    });

    [RelayCommand]
    private Task SendPackAsync() => TransportCommon.Guard(async () =>
    {
        if (!IsBilled || string.IsNullOrEmpty(BilledInvoice))
        {
            TransportCommon.Info("Bill the trip first.");
            return;
        }
        if (!await TransportCommon.ConfirmAsync($"Send the trip annexure of invoice {BilledInvoice} and the proof of delivery scans to {CustomerName} on WhatsApp?"))
            return;
        var result = await PelbeVanTransportStatement.SendPackAsync(BilledInvoice, "", "");
        if (result.Error.Length > 0)
        {
            TransportCommon.Error(result.Error);
            return;
        }
        TransportCommon.Saved($"Sent {result.FilesSent} file(s) on WhatsApp"
            + (result.Skipped.Count > 0 ? " · not sent: " + string.Join(", ", result.Skipped) : ""));
    });

    // ── Countries (VAT rules) ──────────────────────────────────────────────

    public bool ShowCountries => PelbevanPref._govRules?.TaxTypeVAT ?? false;

    /// <summary>The business's own tax country first, then the rest of the list.</summary>
    public List<string> Countries
    {
        get
        {
            string own = PelbevanPref._govRules?.TaxCountry ?? "";
            List<string> list = new() { "Saudi Arabia", "United Arab Emirates", "Bahrain", "Oman", "Qatar", "Kuwait", "Jordan", "Iraq", "Yemen", "Egypt", "Syria", "Lebanon", "Turkey" };
            // The own country moves to the front, and it is inserted even when it is not in the
            // list. An empty tax country leaves the list unchanged. A new list is built on every
            // read.
            list.Remove(own);
            if (own.Length > 0) list.Insert(0, own);
            return list;
        }
    }

    // ── Step points (where the driver marked each stage) ───────────────────

    public bool HasStepPoints => StepPoints.Count > 0;

    private void SetStepPoints(Dictionary<string, TransportStepPoint> points)
    {
        FillPoints(StepPoints, points);
        OnPropertyChanged(nameof(HasStepPoints));
    }

    private static void FillPoints(ObservableCollection<StepPointRow> rows, Dictionary<string, TransportStepPoint> points)
    {
        rows.Clear();
        foreach (var (key, label) in TransportTrip.StepNames)
        {
            // Rows follow the order of StepNames, and steps without a point are skipped. A null
            // dictionary gives no rows. An accuracy of 0 or less shows no ± text.
            if (points != null && points.TryGetValue(key, out TransportStepPoint? p))
                rows.Add(new StepPointRow(label, p.At.ToString("dd-MM HH:mm", CultureInfo.InvariantCulture), p.MapUrl, p.Acc > 0 ? $"±{p.Acc:0} m" : ""));
        }
    }

    public bool HasPreviewPoints => PreviewPoints.Count > 0;

    [RelayCommand]
    private void OpenMap(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            TransportCommon.Error("The map could not be opened: " + ex.Message);
        }
    }

    // ══════════════════════════════════════════════════ edit state flags ══

    public string EditorTitle => !IsEditorOpen ? "" : TripNo.Length == 0 ? "New trip" : "Trip " + TripNo;

    public bool IsHired => Ownership == "Hired";
    public bool IsCancelled => Status == "Cancelled";
    public bool IsCompleted => Status == "Completed";
    public bool IsNew => TripNo.Length == 0;

    /// <summary>
    /// Once a trip is cancelled or billed, it cannot be edited. A completed trip stays editable
    /// unless the DenyEditCompletedTrip power is set.
    /// </summary>
    public bool CanEditTrip => IsEditorOpen && !IsCancelled && !IsBilled && (!IsCompleted || !TransportCommon.Power.DenyEditCompletedTrip);
    public bool CanEditRates => CanEditTrip && !TransportCommon.Power.DenyRateEdit;
    public bool CanComplete => CanEditTrip && !IsCompleted;
    /// <summary>
    /// Reopening is blocked once the trip is billed or has a settlement number.
    /// </summary>
    public bool CanReopen => IsCompleted && !IsBilled && SettlementNo.Length == 0 && !TransportCommon.Power.DenyEditCompletedTrip;
    public bool CanCancel => !IsNew && !IsCancelled && !IsBilled && SettlementNo.Length == 0 && !TransportCommon.Power.DenyCancelTrip;

    public string StatusText => IsBilled ? "Billed · " + BilledInvoice : Status;

    public string BasisLabel => _s.BasisLabel(BillingBasis, BillingUnit);
    public string BasisUnit => _s.BasisUnit(BillingBasis, BillingUnit);
    public string OwnerBasisLabel => _s.BasisLabel(OwnerBasis, OwnerUnit);
    public string OwnerBasisUnit => _s.BasisUnit(OwnerBasis, OwnerUnit);

    public bool ShowLineBillQty => BillingBasis == "Quantity";
    public string LineBillQtyHeader => "In " + BillingUnit;
    public bool FreightIncluded => FreightMode == "Included";
    public bool ShowMinQty => BillingBasis != "Trip";
    public bool ShowOwnerMinQty => OwnerBasis != "Trip";
    public string MinQtyLabel => "Minimum " + BasisUnit;
    public string OwnerMinQtyLabel => "Minimum " + OwnerBasisUnit;

    // ── Tax text ───────────────────────────────────────────────────────────

    public string TaxText => _gstText.Length > 0 ? _gstText
        : TaxPct > 0 ? $"Tax {TaxPct:0.##}% {(TaxInclusive ? "included" : "added")} on the invoice"
        : "No tax on the service";

    private async Task LookUpRegistrationAsync(string id)
    {
        try
        {
            bool registered = await PelbeVanTransportInvoice.CustomerRegisteredAsync(id, "");
            // The answer is cached per customer id. A failed lookup is swallowed and leaves no
            // entry, so a later recalculation asks again.
            _registered[id] = registered;
            Recalc();
        }
        catch { }
    }

    private void UpdateGstText(TransportTrip t)
    {
        if (FreightMode == "Included")
        {
            _gstText = "";
            return;
        }
        if (PelbevanPref._govRules?.TaxCountryIndia != true)
        {
            string vat = PelbeVanTransportInvoice.FreightVat(t).Label;
            _gstText = vat.Length == 0 ? "" : "VAT on the invoice: " + vat;
            return;
        }
        bool registered = false;
        // While the customer's registration is not cached yet, _gstText keeps its previous value.
        // The lookup fills the cache and calls Recalc, which brings the text up to date. When
        // NeedsRegistration is false, registered stays false.
        if (PelbeVanTransportInvoice.NeedsRegistration(t, _s) && !_registered.TryGetValue(CustomerId ?? "", out registered))
        {
            // Unknown yet: the lookup recalculates once the answer is in.
            _ = LookUpRegistrationAsync(CustomerId ?? "");
            return;
        }
        FreightGst gst = PelbeVanTransportInvoice.FreightGstFor(t, _s, registered);
        _gstText = gst.Label.Length == 0 ? "" : "GST on the invoice: " + gst.Label;
    }

    // ── Stock ──────────────────────────────────────────────────────────────

    public bool HasSellLines => Lines.Any(l => l.IsSell);

    public string StockText => !HasSellLines ? ""
        : StockMoved ? "Material has left " + (LoadLocation?.Name ?? "stock") + " (moved to Delivered not invoiced)."
        : "Material leaves " + (LoadLocation?.Name ?? "Main Stock") + " when the trip is completed.";

    private void RaiseFlags()
    {
        // Every computed property that depends on editor fields must be listed here, or the view
        // will not refresh it.
        foreach (string name in new[]
                 {
                     nameof(IsHired), nameof(IsCancelled), nameof(IsCompleted), nameof(IsNew), nameof(CanEditTrip),
                     nameof(CanEditRates), nameof(CanComplete), nameof(CanReopen), nameof(CanCancel), nameof(StatusText),
                     nameof(BasisLabel), nameof(BasisUnit), nameof(OwnerBasisLabel), nameof(OwnerBasisUnit),
                     nameof(ShowLineBillQty), nameof(LineBillQtyHeader), nameof(FreightIncluded), nameof(ShowMinQty),
                     nameof(ShowOwnerMinQty), nameof(MinQtyLabel), nameof(OwnerMinQtyLabel), nameof(TaxText),
                     nameof(HasSellLines), nameof(StockText), nameof(ShowHire), nameof(CanSendDriverLink),
                     nameof(ShowDriverLink), nameof(ShowDriverCard), nameof(BillingSubtitle)
                 })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>A typed clock time placed on the given day; null when empty or unreadable.</summary>
    private DateTime? TimeOn(string text, DateTime day)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return null;
        // "1745" reads as 17:45 and "5:30 PM" as 17:30. Only the time of the parsed value is used;
        // the date comes from day.
        if (DateTime.TryParseExact(text, new[] { "H:mm", "HH:mm", "h:mm tt", "hh:mm tt", "Hmm", "HHmm" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time))
            return day.Date.Add(time.TimeOfDay);
        return null;
    }
}
