/*
 * Holds part of the invoice report view model: pagination state, a fixed set of property names and
 * the change callbacks that the toolkit's source generator calls after observable properties
 * change. Changes to the invoice total or current page refresh the bound summary and pagination
 * visibility, and some filter changes trigger a reload or loading of closing times. ActivityPages
 * models one page button with selection highlighting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
namespace ZendeRix.VM.Sales
{
    public partial class InvoiceReportVM : ObservableObject, IDisposable
    {
        #region Pagination

        /// <summary>
        /// The toolkit generates a public TotalInvoices property from this field, which also raises
        /// change events for ResultsSummary and ShowPagination.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ResultsSummary))]
        [NotifyPropertyChangedFor(nameof(ShowPagination))]
        private int _totalInvoices = 0;

        #endregion

        #region OCP



        /// <summary>
        /// The names come from nameof, so renaming a listed property keeps this set in step;
        /// lookups use the default case-sensitive string comparison.
        /// </summary>
        private static readonly HashSet<string> _filterPropertyNames = new()
        {
            nameof(Referrer), nameof(AgentId), nameof(AgentReport), nameof(OrderType), nameof(VAT),
            nameof(BillerName), nameof(PaymentMethod), nameof(Floor), nameof(Customer), nameof(SplitInvoice),
            nameof(SearchKey), nameof(CostCentre), nameof(DisableInvoice),
            nameof(ReportByClosing), nameof(allshow), nameof(BillModes), nameof(invoiceAsc),
            nameof(ClosingTimeSerialized), nameof(ShowEditedInvoices), nameof(Table), nameof(PageSize),
            nameof(CurrentPage), nameof(DateFrom), nameof(DateTo), nameof(TimeFrom), nameof(TimeTo)
        };

        #endregion

        #region Partial Callbacks

        /// <summary>
        /// ResultsSummary is computed from the paging state, so a page change must re-raise it for
        /// bindings to refresh.
        /// </summary>
        partial void OnCurrentPageChanged(int value) => OnPropertyChanged(nameof(ResultsSummary));
        partial void OnTotalInvoicesChanged(int value)
        {
            OnPropertyChanged(nameof(ResultsSummary));
            OnPropertyChanged(nameof(ShowPagination));
        }

        /// <summary>
        /// Every cost centre change, including a change to null, goes through
        /// ReloadInvoiceReportUI.
        /// </summary>
        partial void OnCostCentreChanged(string? value) => ReloadInvoiceReportUI();

        // When reporting by closing time is switched on, load the closing times
        partial void OnReportByClosingChanged(bool value)
        {
            // Switching the option off does nothing, so closing times that were already loaded
            // stay in place.
            if (value)
            {
                LoadClosingTimes();
            }
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Describes one entry in the page selector, either a numbered page or an ellipsis gap.
        /// </summary>
        public class ActivityPages : INotifyPropertyChanged
        {
            private int _fromItem;
            private int _toItem;
            private bool _isSelected;

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public int fromItem { get => _fromItem; set { if (_fromItem == value) return; _fromItem = value; OnPropertyChanged(); } }
            /// <summary>
            /// Turns the zero-based fromItem offset into a one-based position, for example fromItem
            /// 20 gives Start 21; it raises no change event of its own.
            /// </summary>
            public int Start => fromItem + 1;
            public int toItem { get => _toItem; set { if (_toItem == value) return; _toItem = value; OnPropertyChanged(); } }
            public int pageNo { get; set; }
            /// <summary>
            /// BackGroundColor is derived from isSelected, so it is notified too.
            /// </summary>
            public bool isSelected { get => _isSelected; set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(); OnPropertyChanged(nameof(BackGroundColor)); } }
            public string BackGroundColor => isSelected ? "#0078D4" : "#F3F3F3";
            /// <summary>
            /// pageNo and IsEllipsis raise no change events, so DisplayText only shows their values
            /// at the time of binding.
            /// </summary>
            public bool IsEllipsis { get; set; } = false;
            public string DisplayText => IsEllipsis ? "..." : pageNo.ToString();
        }

        #endregion
    }
}
