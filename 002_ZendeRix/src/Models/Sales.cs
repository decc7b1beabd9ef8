/*
 * Holds the sales permission and option flags for one configuration. Newtonsoft.Json serializes
 * it, and UI-only members are marked JsonIgnore. The allowed bill modes are kept as one delimited
 * code string, BillModeP; the four BillModeNAllowed properties parse and rebuild that string
 * through GetAllowedBillModeCodes and SetBillModeAllowed. Each change to BillModeP raises change
 * notifications for those properties and for DefaultBillModeP. The selection in BillModeList is
 * summarized into BillmodeSerialized whenever BillModeTrigger changes or the BillmodeFilter
 * command runs. Dispose resets many of the options to their initial values instead of releasing
 * resources.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace ZendeRix.Models
{
    public partial class Sales : ObservableObject, IDisposable
    {
        //True = On
        //False = Off

        [ObservableProperty]
        [JsonIgnore]
        private string _billmodeSerialized;

        /// <summary>
        /// The generated setter calls the OnBillModeTriggerChanged hook, so toggling this flag
        /// recomputes BillmodeSerialized; the flag's value itself is never read.
        /// </summary>
        [ObservableProperty]
        [JsonIgnore]
        private bool _billModeTrigger;

        [DefaultValue(true)]
        public bool OutofStockForceAdd { get; set; } = true;
        [DefaultValue(true)]
        public bool invDisable { get; set; } = true;
        /// <summary>
        /// Backing field, so the setter can compare before notifying and can cascade to
        /// prevInvoice.
        /// </summary>
        private bool _invEdit = true;
        [DefaultValue(true)]
        public bool invEdit
        {
            get => _invEdit;
            set
            {
                // The early return stops repeated notifications and stops the cascade below from
                // running again when the value is unchanged.
                if (_invEdit == value)
                {
                    return;
                }
                _invEdit = value;
                OnPropertyChanged(nameof(invEdit));
                // If you want to disable prevInvoice, it will automatically get disabled
                if (value == false && prevInvoice == true)
                {
                    // This goes through the prevInvoice setter, so its own notification fires;
                    // turning prevInvoice back on does not turn invEdit on.
                    prevInvoice = false;
                }
            }
        }
        [DefaultValue(true)]
        public bool invPay { get; set; } = true;
        [DefaultValue(true)]
        public bool invSplit { get; set; } = true;
        [DefaultValue(true)]
        public bool invReturn { get; set; } = true;
        /// <summary>
        /// Backing field so prevInvoice raises PropertyChanged, which invEdit's cascade relies on
        /// for the UI to follow.
        /// </summary>
        private bool _prevInvoice = true;
        [DefaultValue(true)]
        public bool prevInvoice
        {
            get => _prevInvoice;
            set
            {
                if (_prevInvoice == value)
                {
                    return;
                }
                _prevInvoice = value;
                OnPropertyChanged(nameof(prevInvoice));
            }
        }
        [DefaultValue(false)]
        public bool invChangePayment { get; set; } = false;
        [DefaultValue(true)]
        public bool invUnclosedConfirm { get; set; } = true;
        [DefaultValue(true)]
        public bool invDateChange { get; set; } = true;
        [DefaultValue(true)]
        public bool priceChange { get; set; } = true;
        [DefaultValue(false)]
        public bool CostPrice { get; set; } = false;
        [DefaultValue(false)]
        public bool editedInvView { get; set; } = false;
        [DefaultValue(true)]
        public bool salesDiscount { get; set; } = true;
        [DefaultValue(true)]
        public bool invSearch { get; set; } = true;
        [DefaultValue(10)]
        public double discountLimit { get; set; } = 10;
        [DefaultValue(false)]
        public bool multiprice { get; set; } = false;
        [DefaultValue(false)]
        public bool PRSR { get; set; } = false;
        [DefaultValue(false)]
        public bool foc { get; set; } = false;
        [DefaultValue(false)]
        public bool PriceGroup { get; set; } = false;
        public bool SearJobcard { get; set; } = false;
        [DefaultValue(false)]
        public bool ReturnItmHis { get; set; } = false;
        [DefaultValue(false)]
        public bool DefaultBiller { get; set; } = false;
        [DefaultValue(false)]
        public bool DefaultBillmode { get; set; } = false;
        public bool TProfit { get; set; } = false;

        /// <summary>
        /// Stores an explicit default bill mode; it may stay empty, and the getter then falls back
        /// to BillModeP.
        /// </summary>
        private string _defaultBillModeP = "";
        [DefaultValue("")]
        public string DefaultBillModeP
        {
            get 
            {
                // A stored value counts only if it is exactly one of B1–B4. Otherwise BillModeP is
                // used when it is one code, else "". Example: stored "" and BillModeP "B2" gives
                // "B2"; BillModeP "B1,B2" gives "".
                if (IsSingleBillModeCode(_defaultBillModeP))
                    return _defaultBillModeP;

                return IsSingleBillModeCode(BillModeP) ? BillModeP : "";
            }
            set
            {
                // Null becomes "" so the comparison and IsSingleBillModeCode never see null.
                if (value == null)
                {
                    value = "";
                }
                if (_defaultBillModeP == value)
                {
                    return;
                }
                _defaultBillModeP = value;
                OnPropertyChanged(nameof(DefaultBillModeP));
            }
        }
        private string _billModeP = "";
        [DefaultValue("")]
        public string BillModeP
        {
            get => _billModeP;
            set
            {
                if (value == null)
                {
                    value = "";
                }
                if (_billModeP == value)
                {
                    return;
                }

                // With DefaultBillmode on and no stored default, the outgoing single code is kept
                // as the default before it is overwritten. Example: BillModeP "B3" set to "B1,B3"
                // stores "B3", so DefaultBillModeP still returns "B3".
                if (DefaultBillmode && string.IsNullOrEmpty(_defaultBillModeP) && IsSingleBillModeCode(_billModeP))
                {
                    _defaultBillModeP = _billModeP;
                }
                _billModeP = value;
                OnPropertyChanged(nameof(BillModeP));
                // These getters are all computed from BillModeP, so each one is notified whenever
                // it changes.
                OnPropertyChanged(nameof(DefaultBillModeP));
                OnPropertyChanged(nameof(BillMode1Allowed));
                OnPropertyChanged(nameof(BillMode2Allowed));
                OnPropertyChanged(nameof(BillMode3Allowed));
                OnPropertyChanged(nameof(BillMode4Allowed));
            }
        }

        [JsonIgnore]
        public bool BillMode1Allowed
        {
            // Each read re-parses BillModeP; nothing is cached.
            get => GetAllowedBillModeCodes().Contains("B1");
            // Writing rebuilds BillModeP, which fires the notifications and the default capture in
            // its setter.
            set => SetBillModeAllowed("B1", value);
        }

        [JsonIgnore]
        public bool BillMode2Allowed
        {
            get => GetAllowedBillModeCodes().Contains("B2");
            set => SetBillModeAllowed("B2", value);
        }

        [JsonIgnore]
        public bool BillMode3Allowed
        {
            get => GetAllowedBillModeCodes().Contains("B3");
            set => SetBillModeAllowed("B3", value);
        }

        [JsonIgnore]
        public bool BillMode4Allowed
        {
            get => GetAllowedBillModeCodes().Contains("B4");
            set => SetBillModeAllowed("B4", value);
        }
        [DefaultValue(false)]
        public bool BillModePower { get; set; } = false;
        [DefaultValue(false)]
        public bool BillModeChange { get; set; } = false;
        [DefaultValue(false)]
        public bool CreateNewItem { get; set; } = false;
        /// <summary>
        /// Serialized with the settings and may be null; the summary method and Dispose both allow
        /// for that.
        /// </summary>
        public ObservableCollection<BillModeModel> BillModeList { get; set; }

        [JsonIgnore]
        public ICommand BillmodeFilter => new RelayCommand(OnBillmodeFilterChanged, p => true);

        private void OnBillmodeFilterChanged(object obj)
        {
            // The command parameter is ignored.
            OnBillModeTriggerChanged_PART(); //trigger manual because when ADD/Remove it doesnt trigger
        }

        /// <summary>
        /// Exact, case-sensitive match, so "b1" or "B1,B2" are not single codes.
        /// </summary>
        private static bool IsSingleBillModeCode(string code)
        {
            return code == "B1" || code == "B2" || code == "B3" || code == "B4";
        }

        public bool IsBillModeAllowed(Constants.BillMode mode)
        {
            var allowedCodes = GetAllowedBillModeCodes();

            // Legacy config can be empty/whitespace. Always allow Bill1
            // so stock-out validation and bill mode switch remain usable.
            if (allowedCodes.Count == 0)
            {
                return mode == Constants.BillMode.Bill1;
            }

            // Each enum value maps to its code; any value outside Bill1–Bill4 is not allowed.
            return mode switch
            {
                Constants.BillMode.Bill1 => allowedCodes.Contains("B1"),
                Constants.BillMode.Bill2 => allowedCodes.Contains("B2"),
                Constants.BillMode.Bill3 => allowedCodes.Contains("B3"),
                Constants.BillMode.Bill4 => allowedCodes.Contains("B4"),
                _ => false
            };
        }

        private HashSet<string> GetAllowedBillModeCodes()
        {
            // Case-insensitive set, although tokens are upper-cased before being added.
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Comma, semicolon and pipe all separate codes, and empty pieces are dropped. Example:
            // " b1 ; B23|x" yields B1, B2, B3, and "x" is discarded below.
            var tokens = (BillModeP ?? "").Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var token in tokens)
            {
                var normalizedToken = token.Trim().ToUpperInvariant();
                // The combined token "B23" expands into both B2 and B3.
                if (normalizedToken == "B23")
                {
                    codes.Add("B2");
                    codes.Add("B3");
                    continue;
                }

                if (normalizedToken is "B1" or "B2" or "B3" or "B4")
                {
                    codes.Add(normalizedToken);
                }
            }

            return codes;
        }

        private void SetBillModeAllowed(string code, bool isAllowed)
        {
            var codes = GetAllowedBillModeCodes();
            if (isAllowed)
                codes.Add(code);
            else
                codes.Remove(code);

            // The string is rebuilt in fixed order and comma-joined, so "B3;b1" with B2 enabled
            // becomes "B1,B2,B3"; B23 and unknown tokens do not survive a rewrite.
            BillModeP = string.Join(",", new[] { "B1", "B2", "B3", "B4" }.Where(codes.Contains));
        }

        /// <summary>
        /// Each read returns a fresh list of all eleven modes, every one selected.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<BillModeModel> BillModeListFullList => new ObservableCollection<BillModeModel>()
        {
            new BillModeModel() { BillMode = "Bill1", IsSelect= true},
            new BillModeModel() { BillMode = "Bill2", IsSelect= true},
            new BillModeModel() { BillMode = "Bill3", IsSelect = true},
            new BillModeModel() { BillMode = "Bill4", IsSelect = true},
            new BillModeModel() { BillMode = "PosBill", IsSelect = true},
            new BillModeModel() { BillMode = "TabBill", IsSelect = true},
            new BillModeModel() { BillMode = "JobCard", IsSelect = true},
            new BillModeModel() { BillMode = "Online", IsSelect = true},
            new BillModeModel() { BillMode = "Return", IsSelect = true},
            new BillModeModel() { BillMode = "PayLater", IsSelect = true},
            new BillModeModel() { BillMode = "InterBranch", IsSelect = true },
        };
        /// <summary>
        /// Partial hook called by the generated BillModeTrigger setter.
        /// </summary>
        partial void OnBillModeTriggerChanged(bool value)
        {
            OnBillModeTriggerChanged_PART();
        }
        public void OnBillModeTriggerChanged_PART()
        {
            // No list means no summary; BillmodeSerialized keeps its previous value.
            if (BillModeList == null)
                return;

            // Every item selected gives "All". An empty list also lands here, because zero
            // selected equals zero items.
            if (BillModeList.Count(x => x.IsSelect) == BillModeList.Count)
            {
                BillmodeSerialized = "All";
            }
            else if (BillModeList.Any(x => x.IsSelect))
            {
                // Example: only Bill1 and Return selected gives "Bill1, Return".
                BillmodeSerialized = string.Join(", ", BillModeList.Where(x => x.IsSelect).Select(x => x.BillMode));
            }
            else
            {
                // Reached only when the list has items and none are selected.
                BillmodeSerialized = "None";
            }
        }
        [DefaultValue(false)]
        public bool OrderTypesInCounter { get; set; } = false;
        [DefaultValue(false)]
        public bool ShowAgent { get; set; } = false;

        [DefaultValue(true)]
        public bool KoTReprint { get; set; } = true;
        [DefaultValue(true)]
        public bool EditPayLater { get; set; } = true;
        [DefaultValue(true)]
        public bool itemDescriptionPopup { get; set; } = true;

        [DefaultValue(true)]
        public bool JobCardEdit { get; set; } = true;
        /// <summary>
        /// Backing field so turning view off can cascade to manageImportTemplate.
        /// </summary>
        private bool _viewImportTemplate = true;
        [DefaultValue(true)]
        public bool viewImportTemplate
        {
            get => _viewImportTemplate;
            set
            {
                if (_viewImportTemplate == value)
                {
                    return;
                }
                _viewImportTemplate = value;
                OnPropertyChanged(nameof(viewImportTemplate));
                // Managing templates requires viewing them, so losing view also clears manage.
                if (value == false && manageImportTemplate == true)
                {
                    manageImportTemplate = false;
                }
            }
        }
        private bool _manageImportTemplate = true;
        [DefaultValue(true)]
        public bool manageImportTemplate
        {
            get => _manageImportTemplate;
            set
            {
                if (_manageImportTemplate == value)
                {
                    return;
                }
                _manageImportTemplate = value;
                OnPropertyChanged(nameof(manageImportTemplate));
                // The mirror rule: granting manage grants view. The equality guards in both
                // setters end the mutual calls after one step.
                if (value == true && viewImportTemplate == false)
                {
                    viewImportTemplate = true;
                }
            }
        }

        /// <summary>
        /// Unlike most flags here, BulkPrint raises PropertyChanged when it changes.
        /// </summary>
        private bool _bulkPrint = false;
        [DefaultValue(false)]
        public bool BulkPrint
        {
            get => _bulkPrint;
            set
            {
                if (_bulkPrint == value)
                {
                    return;
                }
                _bulkPrint = value;
                OnPropertyChanged(nameof(BulkPrint));
            }
        }

        [DefaultValue(true)]
        public bool savePrintInvoice { get; set; } = true;
        [DefaultValue(true)]
        public bool saveOrder { get; set; } = true;
        [DefaultValue(true)]
        public bool savePrintOrder { get; set; } = true;
        [DefaultValue(true)]
        public bool deliveryNote { get; set; } = true;
        [DefaultValue(true)]
        public bool deliveryOrder { get; set; } = true;
        [DefaultValue(true)]
        public bool deliveryOrderCancel { get; set; } = true;
        [DefaultValue(true)]
        public bool payLater { get; set; } = true;
        [DefaultValue(true)]
        public bool saveInvoice { get; set; } = true;
        [DefaultValue(true)]
        public bool InvDateW { get; set; } = true;
        [DefaultValue(true)]
        public bool unpaidbtn { get; set; } = true;
        [DefaultValue("N")]
        public string pricetype { get; set; } = "N";
        [DefaultValue(true)]
        public bool InvPrice { get; set; } = true;
        /// <summary>
        /// Auto-properties assigned here raise no change notification; only the properties with
        /// explicit setters notify bindings.
        /// </summary>
        public void Dispose()
        {
            ReturnItmHis = false;
            deliveryOrder = true;
            deliveryOrderCancel = true;
            // Writes the field directly and then notifies unconditionally, bypassing the setter's
            // equality check.
            _invEdit = true;
            OnPropertyChanged(nameof(invEdit));
            prevInvoice = true;
            invDisable = true;
            invSplit = true;
            invReturn = true;
            invChangePayment = false;
            invUnclosedConfirm = true;
            priceChange = true;
            salesDiscount = true;
            invSearch = true;

            // DefaultBillmode is cleared and the default emptied before BillModeP is set.
            // Otherwise the BillModeP setter could capture the old single code as the default
            // again.
            DefaultBillmode = false;
            DefaultBillModeP = "";
            BillModePower = false;
            BillModeChange = false;
            BillModeP = "";
            invDateChange = true;
            discountLimit = 10;
            foc = false;
            payLater = true;
            saveInvoice = true;
            InvPrice = true;
            CostPrice = false;
            savePrintInvoice = true;
            saveOrder = true;
            savePrintOrder = true;
            editedInvView = false;
            PRSR = false;
            unpaidbtn = true;
            multiprice = false;
            PriceGroup = false;
            pricetype = "N";
            SearJobcard = false;
            DefaultBiller = false;
            TProfit = false;
            // The list is emptied but kept, and a null list is skipped.
            BillModeList?.Clear();
            KoTReprint = true;
            EditPayLater = true;
            OrderTypesInCounter = false;
            ShowAgent = false;
            itemDescriptionPopup = true;
            // Viewing is restored first; setting manage to true would force it on anyway.
            viewImportTemplate = true;
            manageImportTemplate = true;
            BulkPrint = false;
        }
    }
}
