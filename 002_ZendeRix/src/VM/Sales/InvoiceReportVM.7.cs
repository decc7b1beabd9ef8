/*
 * Part of the invoice report view model: it lists the property names that count as report filters
 * and the default pin keys, defines the item type used for pagination buttons, and holds the
 * change hooks that the toolkit's generated properties call. Those hooks re-raise change
 * notifications for computed properties that depend on the changed value. When a filter's
 * visibility flag changes and ShouldClearHiddenFilter approves, they also reset that filter to its
 * neutral value. A cost centre change reloads the report, and turning on report-by-closing loads
 * the closing times.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using ZendeRix.Interfaces;
using ZendeRix.Models;
using ZendeRix.Models.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace ZendeRix.VM.Sales
{
    public partial class InvoiceReportVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// Static, so one value is shared by every instance of the view model.
        /// </summary>
        public static bool UseMergedArchivePicker { get; set; } = true;

        /// <summary>
        /// nameof keeps these entries in step with property renames at compile time, and the
        /// HashSet gives constant-time membership checks.
        /// </summary>
        private static readonly HashSet<string> _filterPropertyNames = new()
        {
            nameof(Referrer), nameof(AgentId), nameof(AgentReport), nameof(OrderType), nameof(VAT),
            nameof(BillerName), nameof(PaymentMethod), nameof(PaymentMethodSerialized), nameof(Floor), nameof(Customer), nameof(SplitInvoice), nameof(SearchKey), nameof(CostCentre), nameof(DisableInvoice), nameof(ReportByClosing), nameof(allshow), nameof(BillModes), nameof(invoiceAsc), nameof(ClosingTimeSerialized), nameof(ShowEditedInvoices), nameof(Table), nameof(PageSize), nameof(CurrentPage), nameof(DateFrom), nameof(DateTo), nameof(TimeFrom), nameof(TimeTo)
        };

        /// <summary>
        /// The default string comparer is ordinal and case-sensitive, so a lookup key must match
        /// these lowercase spellings exactly.
        /// </summary>
        private static readonly HashSet<string> DefaultPins = new() { "biller", "payment", "options" };
        private static readonly HashSet<string> DefaultEstimatePins = new() { "customer", "referrer", "modes" };

        /// <summary>
        /// Slots are appended in call order, with no check for an existing key.
        /// </summary>
        private void AddFilterSlot(string key, string label)
        {
            FilterSlots.Add(new InvoiceFilterSlot { Key = key, Label = label });
        }

        /// <summary>
        /// One pagination button; fromItem, toItem and isSelected raise PropertyChanged only when
        /// the new value differs from the stored one.
        /// </summary>
        public class ActivityPages : INotifyPropertyChanged
        {
            private int _fromItem;
            private int _toItem;
            private bool _isSelected;

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public int fromItem
            {
                get => _fromItem;
                set
                {
                    if (_fromItem == value) return;
                    _fromItem = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Turns the zero-based fromItem into a one-based position, so fromItem 0 shows as 1
            /// and fromItem 20 as 21.
            /// </summary>
            public int Start => fromItem + 1;

            public int toItem
            {
                get => _toItem;
                set
                {
                    if (_toItem == value) return;
                    _toItem = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// A plain auto-property that raises no notification, so the page number should be set
            /// before the item is bound.
            /// </summary>
            public int pageNo { get; set; }
            public bool isSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected == value) return;
                    _isSelected = value;
                    OnPropertyChanged();
                    // BackGroundColor is computed from isSelected, so bound views need this extra
                    // notification to repaint.
                    OnPropertyChanged(nameof(BackGroundColor));
                }
            }

            public string BackGroundColor => isSelected ? "#0078D4" : "#F3F3F3";

            public bool IsEllipsis { get; set; }

            /// <summary>
            /// An ellipsis item stands for a gap in the page range and shows "..." instead of its
            /// number.
            /// </summary>
            public string DisplayText => IsEllipsis ? "..." : pageNo.ToString();

        }

        /// <summary>
        /// The results summary is computed from the current page, so it is re-raised here.
        /// </summary>
        partial void OnCurrentPageChanged(int value)
        {
            OnPropertyChanged(nameof(ResultsSummary));
        }

        partial void OnTotalInvoicesChanged(int value)
        {
            OnPropertyChanged(nameof(ResultsSummary));
            // The total count drives both the summary text and whether pagination is shown.
            OnPropertyChanged(nameof(ShowPagination));
        }

        partial void OnTotalPayLaterChanged(double value)
        {
            OnPropertyChanged(nameof(ShowPayLater));
            OnPropertyChanged(nameof(ShowPayCol3));
        }

        partial void OnIsFilterBillerVisibleChanged(bool value)
        {
            // The biller name is kept when IsEnableBiller is true, even if the panel is hidden.
            if (ShouldClearHiddenFilter(value) && !IsEnableBiller)
            {
                BillerName = "";
            }
        }

        partial void OnIsFilterPaymentMethodVisibleChanged(bool value)
        {
            if (!ShouldClearHiddenFilter(value)) return;

            // First throws if PaymentMethodList has no entry whose Value is "all", so that entry
            // must exist before this runs.
            var paymentMethodFilter = PaymentMethodList.First(x => x.Value == "all");
            paymentMethodFilter.IsSelect = true;
            OnPaymentMethodFilterChanged(paymentMethodFilter);
        }

        partial void OnIsFilterBillModeVisibleChanged(bool value)
        {
            if (ShouldClearHiddenFilter(value))
            {
                // When the sales access limit sets DefaultBiller, the current bill mode is left in
                // place.
                if (PelbevanPref._accessLimit.sales.DefaultBiller) return;
                // The match is on "All" with a capital A, unlike the lowercase "all" used for
                // payment methods.
                var billModeFilter = BillModeList.First(x => x.BillMode == "All");
                billModeFilter.IsSelect = true;
                OnBillmodeFilterChanged(billModeFilter);
            }
        }

        partial void OnIsFilterFloorVisibleChanged(bool value)
        {
            if (ShouldClearHiddenFilter(value))
            {
                Floor = "";
            }
        }

        partial void OnIsFilterCustomerVisibleChanged(bool value)
        {
            if (ShouldClearHiddenFilter(value))
            {
                CustomerSearchKey = "";
            }
        }

        partial void OnIsFilterOrderTypeVisibleChanged(bool value)
        {
            if (ShouldClearHiddenFilter(value))
            {
                OrderType = "all";
            }
        }

        partial void OnIsFilterSearchVisibleChanged(bool value)
        {
            if (ShouldClearHiddenFilter(value))
            {
                SearchKey = "";
            }
        }

        partial void OnIsFilterCostCentreVisibleChanged(bool value)
        {
            if (ShouldClearHiddenFilter(value))
            {
                CostCentre = "";
            }
        }

        partial void OnCostCentreChanged(string value)
        {
            // This also runs when the cost centre is cleared because its filter was hidden.
            ReloadInvoiceReportUI();
        }

        partial void OnReportByClosingChanged(bool value)
        {
            // Only switching the option on loads closing times; switching it off does not clear
            // them.
            if (value)
            {
                LoadClosingTimes();
            }
        }
    }
}
