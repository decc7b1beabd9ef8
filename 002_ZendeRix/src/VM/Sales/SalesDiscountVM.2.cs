/*
 * Keeps four editable discount texts (final billing amount, discount without tax, discount with
 * tax, percentage) in step with the matching double properties of an InvoiceMainDatas, in both
 * directions. Text reaches the model only for a field that SetDiscountTextEditing has marked as
 * being edited. Model changes come back into the text through the model's PropertyChanged handler,
 * except for the field being edited. A depth counter marks text writes that come from the model so
 * they are not parsed back. Ending an edit applies the access-limit caps and reformats the text,
 * and a step command moves a field by one whole currency unit within its range.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace ZendeRix.VM.Sales
{
    public partial class SalesDiscountVM : ObservableObject
    {
        /// <summary>
        /// Subscribes to the model before building the texts, so later model changes reformat them.
        /// EnsureInitialText writes the backing fields directly, which skips the setter's edit
        /// checks.
        /// </summary>
        public SalesDiscountVM(InvoiceMainDatas invoiceMainDatas, bool totalDisc, string uniqueId = "")
        {
            InvoiceDtx = invoiceMainDatas;
            TotalDisc = totalDisc;
            InvoiceDtx.PropertyChanged += InvoiceDtx_PropertyChanged;
            EnsureInitialText();
            finalamountFocus?.Invoke();
            if (TotalDisc)
            {
                grdMainWidth?.Invoke();
                colSingleWidth?.Invoke();
            }
            else
                colTotalWidth?.Invoke();
        }
        private InvoiceMainDatas _InvoiceDtx;
        public InvoiceMainDatas InvoiceDtx
        {
            // Creates an empty model on first read, so this getter never returns null.
            get => _InvoiceDtx ?? (_InvoiceDtx = new InvoiceMainDatas());
            set
            {
                if (_InvoiceDtx == value)
                    return;
                _InvoiceDtx = value;
                OnPropertyChanged();
            }
        }
        [ObservableProperty]
        private bool _totalDisc;

        private InvoiceData _selectedInvoice;
        public InvoiceData SelectedInvoice
        {
            get => _selectedInvoice;
            set
            {
                _selectedInvoice = value;
                OnPropertyChanged();
            }
        }
        string _finalBillingAmountText = "";
        string _discountWithoutTaxText = "";
        string _discountWithTaxText = "";
        string _discountPercentageText = "";
        bool _focusTotalDiscountWithTax;
        /// <summary>
        /// One flag per field: 0 final amount, 1 discount without tax, 2 discount with tax, 3
        /// percentage. While a flag is set, that field's text feeds the model and model changes do
        /// not overwrite that text.
        /// </summary>
        readonly bool[] _isEditingText = new bool[4];
        /// <summary>
        /// Above zero while text is being rewritten from the model. The text setters then store and
        /// announce the value but do not parse it back, which breaks the model-to-text-to-model
        /// loop.
        /// </summary>
        int _syncTextFromModelDepth;

        public bool FocusTotalDiscountWithTax
        {
            get => _focusTotalDiscountWithTax;
            set
            {
                _focusTotalDiscountWithTax = value;
                OnPropertyChanged();
            }
        }

        [JsonIgnore]
        public Action finalamountFocus { get; set; }
        [JsonIgnore]
        public Action grdMainWidth { get; set; }
        [JsonIgnore]
        public Action colSingleWidth { get; set; }
        [JsonIgnore]
        public Action colTotalWidth { get; set; }
        [JsonIgnore]
        public Action CloseFn { get; set; }
        [JsonIgnore]
        public ICommand ClearDiscBtn => new RelayCommand(ClearDiscClick);
        [JsonIgnore]
        public ICommand DoneBtn => new RelayCommand(x => { CloseFn?.Invoke(); });

        private void ClearDiscClick(object obj)
        {
            _InvoiceDtx.ClearDiscount();
            MessageBox2.GetService().ShowI("Discount Cleared!", "Done", 2);
        }

        private ICommand _discountSuffixStepCommand;

        [JsonIgnore]
        public ICommand DiscountSuffixStepCommand =>
            _discountSuffixStepCommand ??= new RelayCommand(OnDiscountSuffixStep);

        /// <summary>True when the text has a character other than a digit or a dot.</summary>
        public static bool IsInvalidDiscountNumericInput(string? text) =>
            System.Text.RegularExpressions.Regex.IsMatch(text ?? "", @"[^0-9.]");

        /// <summary>
        /// The parameter is a string "field,direction", for example "3,-1" to step the percentage
        /// down. Malformed input, a field outside 0 to 3 or a direction other than -1 or 1 is
        /// ignored.
        /// </summary>
        void OnDiscountSuffixStep(object parameter)
        {
            if (parameter is not string raw)
                return;
            var parts = raw.Split(',');
            if (parts.Length != 2 || !int.TryParse(parts[0], out int field) || !int.TryParse(parts[1], out int dir)
                || dir is not (-1 or 1))
                return;
            var m = InvoiceDtx;
            if (field is < 0 or > 3)
                return;
            // Clears every edit flag first so the model write below is reflected in every field's
            // text.
            for (int i = 0; i < 4; i++)
                _isEditingText[i] = false;
            double cur = field switch
            {
                0 => m.FinalBillingAmount,
                1 => m.DiscountWithoutTax,
                2 => m.DiscountWithTax,
                3 => m.DiscountPercentage,
                _ => 0
            };
            // The currency's decimal count sets the unit size, and one step is one whole unit
            // (10^dec minor units). The percentage field is rounded with the same decimal count.
            int moneyDec = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            switch (field)
            {
                case 0:
                    {
                        double next = StepCurrencyMinorUnits(cur, dir, moneyDec, 0,
                            m.InvoiceLinesGrossWithTax, out bool noop);
                        // At the edge of the range nothing is written and the texts are left as
                        // they are.
                        if (noop)
                            return;
                        m.FinalBillingAmount = next;
                        break;
                    }
                case 1:
                    {
                        double next = StepCurrencyMinorUnits(cur, dir, moneyDec, 0,
                            m.InvoiceLinesTaxableSum, out bool noop);
                        if (noop)
                            return;
                        m.DiscountWithoutTax = next;
                        break;
                    }
                case 2:
                    {
                        double next = StepCurrencyMinorUnits(cur, dir, moneyDec, 0,
                            m.InvoiceLinesGrossWithTax, out bool noop);
                        if (noop)
                            return;
                        m.DiscountWithTax = next;
                        break;
                    }
                case 3:
                    {
                        // Percentage steps stay within 0 to 100.
                        double next = StepCurrencyMinorUnits(cur, dir, moneyDec, 0,
                            100, out bool noop);
                        if (noop)
                            return;
                        m.DiscountPercentage = next;
                        break;
                    }
            }
            // Ending the edit applies the access-limit cap to the stepped field. All four texts
            // are then rewritten so each shows the current model value.
            SetDiscountTextEditing(field, false);
            ForceSyncAllDiscountTextsFromModel();
        }

        public string FinalBillingAmountText
        {
            get => _finalBillingAmountText;
            set => SetAndMaybeUpdateFromText(0, ref _finalBillingAmountText, nameof(FinalBillingAmountText), value, UpdateDoubleFromText);
        }
        public string DiscountWithoutTaxText
        {
            get => _discountWithoutTaxText;
            set => SetAndMaybeUpdateFromText(1, ref _discountWithoutTaxText, nameof(DiscountWithoutTaxText), value, UpdateDoubleFromText);
        }
        public string DiscountWithTaxText
        {
            get => _discountWithTaxText;
            set => SetAndMaybeUpdateFromText(2, ref _discountWithTaxText, nameof(DiscountWithTaxText), value, UpdateDoubleFromText);
        }
        public string DiscountPercentageText
        {
            get => _discountPercentageText;
            set => SetAndMaybeUpdateFromText(3, ref _discountPercentageText, nameof(DiscountPercentageText), value, UpdateDoubleFromText);
        }

        /// <summary>
        /// Central setter for the four text properties. Null becomes empty, and an unchanged value
        /// is dropped. Outside an edit and outside a model sync, only a value equal to the model's
        /// formatted value is accepted, so a stray binding write cannot replace the shown figure.
        /// Accepted text is stored and announced, and it is parsed into the model only while the
        /// field is being edited and no sync is running.
        /// </summary>
        void SetAndMaybeUpdateFromText(int field, ref string backing, string propertyName, string? value, Action<int, string> updateDouble)
        {
            var val = value ?? string.Empty;
            if (backing == val)
                return;
            if (!_isEditingText[field] && _syncTextFromModelDepth == 0)
            {
                string expected = FormatDoubleForText(GetDoubleForField(field),
                    field == 3 ? -1 : PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                if (val != expected)
                    return;
            }
            backing = val;
            OnPropertyChanged(propertyName);
            if (_syncTextFromModelDepth > 0)
                return;
            if (!_isEditingText[field])
                return;
            updateDouble(field, val);
        }

        double GetDoubleForField(int field) => field switch
        {
            0 => InvoiceDtx.FinalBillingAmount,
            1 => InvoiceDtx.DiscountWithoutTax,
            2 => InvoiceDtx.DiscountWithTax,
            3 => InvoiceDtx.DiscountPercentage,
            _ => 0
        };

        /// <summary>
        /// The view calls this when a field starts (true) or stops (false) being edited. On stop,
        /// the access-limit caps apply if the salesDiscount limit is enabled. The text is then
        /// reformatted from the model, so partial input such as "12." is replaced by the stored
        /// value.
        /// </summary>
        public void SetDiscountTextEditing(int field, bool isEditing)
        {
            if (field < 0 || field > 3) return;

            _isEditingText[field] = isEditing;

            if (!isEditing)
            {
                if (PelbevanPref._accessLimit.sales.salesDiscount)
                {
                    double discntLimit = PelbevanPref._accessLimit.sales.discountLimit;
                    double invoiceLinesTaxableSum = InvoiceDtx.InvoiceLinesTaxableSum;
                    double invoiceLinesGrossWithTax = InvoiceDtx.InvoiceLinesGrossWithTax;
                    // Limits apply only when an edit ends. The percentage field is capped at the
                    // limit itself.
                    switch (field)
                    {
                        case 3:
                            if (InvoiceDtx.DiscountPercentage > discntLimit)
                                InvoiceDtx.DiscountPercentage = discntLimit;
                            break;
                        case 0:
                            // Example: a limit of 10 and a lines gross of 200 give finalMin = 200
                            // * (1 - 0.1) = 180, so a final amount of 170 is raised to 180.
                            double finalMin = invoiceLinesGrossWithTax * (1 - (discntLimit / 100));
                            if (InvoiceDtx.FinalBillingAmount < finalMin)
                                InvoiceDtx.FinalBillingAmount = finalMin;
                            break;
                        case 1:
                            // Example: a limit of 10 on a taxable sum of 150 caps the discount
                            // without tax at 15. The with-tax case below applies the same rule to
                            // the gross total.
                            double discWithoutTax = invoiceLinesTaxableSum * discntLimit / 100;
                            if (InvoiceDtx.DiscountWithoutTax > discWithoutTax)
                                InvoiceDtx.DiscountWithoutTax = discWithoutTax;
                            break;
                        case 2:
                            double discWithTax = invoiceLinesGrossWithTax * discntLimit / 100;
                            if (InvoiceDtx.DiscountWithTax > discWithTax)
                                InvoiceDtx.DiscountWithTax = discWithTax;
                            break;
                    }
                }
                SyncTextFromDouble(field);
            }
        }

        void EnsureInitialText()
        {
            _finalBillingAmountText = FormatDoubleForText(InvoiceDtx.FinalBillingAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            _discountWithoutTaxText = FormatDoubleForText(InvoiceDtx.DiscountWithoutTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            _discountWithTaxText = FormatDoubleForText(InvoiceDtx.DiscountWithTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            _discountPercentageText = FormatDoubleForText(InvoiceDtx.DiscountPercentage, -1);
            OnPropertyChanged(nameof(FinalBillingAmountText));
            OnPropertyChanged(nameof(DiscountWithoutTaxText));
            OnPropertyChanged(nameof(DiscountWithTaxText));
            OnPropertyChanged(nameof(DiscountPercentageText));
        }

        /// <summary>
        /// A model change to the field being edited is not written back to its text, so clamping in
        /// UpdateDoubleFromText does not rewrite what the user is typing. That text catches up when
        /// SetDiscountTextEditing ends the edit.
        /// </summary>
        void InvoiceDtx_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == null) return;
            switch (e.PropertyName)
            {
                case nameof(InvoiceMainDatas.FinalBillingAmount):
                    if (!_isEditingText[0])
                        SyncTextFromDouble(0);
                    break;
                case nameof(InvoiceMainDatas.DiscountWithoutTax):
                    if (!_isEditingText[1])
                        SyncTextFromDouble(1);
                    break;
                case nameof(InvoiceMainDatas.DiscountWithTax):
                    if (!_isEditingText[2])
                        SyncTextFromDouble(2);
                    break;
                case nameof(InvoiceMainDatas.DiscountPercentage):
                    if (!_isEditingText[3])
                        SyncTextFromDouble(3);
                    break;
            }
        }

        void SyncTextFromDouble(int field)
        {
            // While the counter is raised, a binding write-back during OnPropertyChanged is stored
            // without being parsed into the model. The try/finally keeps the counter balanced if a
            // handler throws.
            _syncTextFromModelDepth++;
            try
            {
                switch (field)
                {
                    case 0: _finalBillingAmountText = FormatDoubleForText(InvoiceDtx.FinalBillingAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal); OnPropertyChanged(nameof(FinalBillingAmountText)); break;
                    case 1: _discountWithoutTaxText = FormatDoubleForText(InvoiceDtx.DiscountWithoutTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal); OnPropertyChanged(nameof(DiscountWithoutTaxText)); break;
                    case 2: _discountWithTaxText = FormatDoubleForText(InvoiceDtx.DiscountWithTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal); OnPropertyChanged(nameof(DiscountWithTaxText)); break;
                    case 3: _discountPercentageText = FormatDoubleForText(InvoiceDtx.DiscountPercentage, -1); OnPropertyChanged(nameof(DiscountPercentageText)); break;
                }
            }
            finally
            {
                if (_syncTextFromModelDepth > 0)
                    _syncTextFromModelDepth--;
            }
        }

        /// <summary>Updates all discount text properties from the model.</summary>
        private void ForceSyncAllDiscountTextsFromModel()
        {
            _syncTextFromModelDepth++;
            try
            {
                int cd = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
                _finalBillingAmountText = FormatDoubleForText(InvoiceDtx.FinalBillingAmount, cd);
                _discountWithoutTaxText = FormatDoubleForText(InvoiceDtx.DiscountWithoutTax, cd);
                _discountWithTaxText = FormatDoubleForText(InvoiceDtx.DiscountWithTax, cd);
                _discountPercentageText = FormatDoubleForText(InvoiceDtx.DiscountPercentage, -1);
                OnPropertyChanged(nameof(FinalBillingAmountText));
                OnPropertyChanged(nameof(DiscountWithoutTaxText));
                OnPropertyChanged(nameof(DiscountWithTaxText));
                OnPropertyChanged(nameof(DiscountPercentageText));
            }
            finally
            {
                if (_syncTextFromModelDepth > 0)
                    _syncTextFromModelDepth--;
            }
        }

        /// <summary>
        /// Converts typed text into the model value. Blank text sets zero, and text ending in a dot
        /// is held back so input like "12." can be finished. Unparsable text leaves the model
        /// unchanged, and parsing uses the invariant culture, so the decimal separator is a dot.
        /// </summary>
        void UpdateDoubleFromText(int field, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                SetDoubleForField(field, 0);
                return;
            }
            if (text == "." || text.EndsWith("."))
                return;
            if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
                return;
            // Clamps to the field's range. For example, with a gross of 150, the text "200" in
            // field 0 stores 150, while the text still shows "200" until the edit ends.
            value = field switch
            {
                0 => Math.Clamp(value, 0, InvoiceDtx.InvoiceLinesGrossWithTax),
                1 => Math.Clamp(value, 0, InvoiceDtx.InvoiceLinesTaxableSum),
                2 => Math.Clamp(value, 0, InvoiceDtx.InvoiceLinesGrossWithTax),
                3 => Math.Clamp(value, 0, 100),
                _ => value
            };
            SetDoubleForField(field, value);
        }

        void SetDoubleForField(int field, double value)
        {
            switch (field)
            {
                case 0: InvoiceDtx.FinalBillingAmount = value; break;
                case 1: InvoiceDtx.DiscountWithoutTax = value; break;
                case 2: InvoiceDtx.DiscountWithTax = value; break;
                case 3: InvoiceDtx.DiscountPercentage = value; break;
            }
        }

        /// <summary>
        /// Works in integer minor units. Example: cur 12.5 and moneyDec 2 give scale 100 and curM
        /// 1250, and oneStep 100 with dir 1 gives 1350, returned as 13.5. A negative decimal count
        /// is treated as 0, and a max below min collapses the range to min. When clamping leaves
        /// the value unchanged, noop is set and the rounded current value is returned.
        /// </summary>
        static double StepCurrencyMinorUnits(double cur, int dir, int moneyDec, double min, double max, out bool noop)
        {
            noop = false;
            if (moneyDec < 0) moneyDec = 0;
            double scale = Math.Pow(10.0, moneyDec);
            long curM = (long)Math.Round(cur * scale, MidpointRounding.AwayFromZero);
            long minM = (long)Math.Round(min * scale, MidpointRounding.AwayFromZero);
            long maxM = (long)Math.Round(max * scale, MidpointRounding.AwayFromZero);
            if (maxM < minM)
                maxM = minM;
            long oneStep = (long)scale;
            long tryTo = curM + (dir * oneStep);
            tryTo = Math.Clamp(tryTo, minM, maxM);
            if (tryTo == curM)
            {
                noop = true;
                return curM / scale;
            }
            return tryTo / scale;
        }

        /// <param name="dec">-1 = "no rounding": same as <see cref="double.ToString()"/> in invariant culture (e.g. percent). Otherwise fixed decimals.</param>
        string FormatDoubleForText(double value, int dec)
        {
            if (dec == -1) return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Example: dec 2 turns 3.456 into 3.46 and formats it as "3.46". Dec 0 gives whole
            // numbers with no point, and rounding away from zero turns 2.5 into "3".
            value = Math.Round(value, dec, MidpointRounding.AwayFromZero);
            if (dec <= 0)
                return value.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            return value.ToString("0." + new string('0', dec), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Selects the invoice line whose uniqid matches; an empty id or no match leaves the
        /// selection unchanged. Setting the focus flag to false and then true raises two
        /// notifications, so a view that reacts to true sees a change even if the flag was already
        /// true.
        /// </summary>
        public void SelectFromList(string uniqueId)
        {
            if (string.IsNullOrEmpty(uniqueId) || InvoiceDtx == null)
                return;
            var matched = InvoiceDtx.Data.FirstOrDefault(x => x.uniqid == uniqueId);
            if (matched == null)
                return;
            SelectedInvoice = matched;
            FocusTotalDiscountWithTax = false;
            FocusTotalDiscountWithTax = true;
        }
    }
}
