/*
 * Builds the filtered, sorted and serial-numbered invoice list for the report, along with totals,
 * payment-column visibility flags, saving and loading of column visibility, and two toggles for
 * the right-side item table that cannot both be on. InvoiceReportMain stacks deferred Where
 * clauses over InvoiceReportList according to the current filter properties. Sorting runs the
 * query once and stores the result in _invoiceReportMainCache. Because the getter returns that
 * cache whenever it is non-null, filter changes appear only after the cache is set back to null.
 * GrandTotal reads through InvoiceReportMain, so it uses the same cached list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Market;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ZendeRix.VM.Sales
{
    public partial class InvoiceReportVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// Each active filter adds another lazy Where, and nothing is evaluated until the ToList in
        /// the sort step. The "all" sentinel is matched in different ways: Referrer, AgentId and
        /// VAT compare exactly with "All", OrderType compares with lowercase "all", and
        /// PaymentMethod and Floor are lowercased before the comparison.
        /// </summary>
        public IEnumerable<InvoiceReportSingle> InvoiceReportMain
        {
            get
            {
                if (_invoiceReportMainCache != null)
                {
                    return _invoiceReportMainCache;
                }

                IEnumerable<InvoiceReportSingle> invreport = InvoiceReportList;

                // ✅ Referrer filter
                if (!string.IsNullOrEmpty(Referrer) && Referrer != "All")
                {
                    invreport = invreport.Where(invoice => invoice.Referrer == Referrer);
                }

                // ✅ AgentId filter
                if (!string.IsNullOrEmpty(AgentId) && AgentId != "All")
                {
                    invreport = invreport.Where(invoice => invoice.AgentId == AgentId);
                }

                // In agent reports, an invoice is kept only if it has an agent name or its order
                // carries a booking agent.
                if (AgentReport)
                {
                    invreport = invreport.Where(invoice =>
                        !string.IsNullOrEmpty(invoice.AgentName) ||
                        (invoice.InvMoreDetails?.Orderx != null && !string.IsNullOrEmpty(invoice.InvMoreDetails.Orderx.BookingAgent)));
                }
                // ✅ Order type filter
                if (!string.IsNullOrEmpty(OrderType) && OrderType != "all")
                {
                    invreport = invreport.Where(MatchesOrderTypeFilter);
                }

                // ✅ VAT filter
                if (!string.IsNullOrEmpty(VAT) && VAT != "All")
                {
                    // VAT is parsed once, outside the lambda. An invoice passes if any of its
                    // items has a Tax exactly equal to that value, so "5" matches an item taxed
                    // 5.0 but not one taxed 5.01.
                    var vatValue = ZendeRixHelper.ToDouble(VAT);
                    invreport = invreport.Where(invoice =>
                        invoice.InvoiceItemList != null &&
                        invoice.InvoiceItemList.Any(item => item.Tax == vatValue)
                    );
                }

                // ✅ Biller filter
                if (!string.IsNullOrEmpty(BillerName))
                {
                    // In agent reports, BillerName is compared with the agent name or the order's
                    // booking agent; otherwise it is compared with Biller.
                    invreport = AgentReport
                        ? invreport.Where(invoice => invoice.AgentName == BillerName || invoice.InvMoreDetails?.Orderx?.BookingAgent == BillerName)
                        : invreport.Where(invoice => invoice.Biller == BillerName);
                }

                // ✅ Payment method filter
                if (!string.IsNullOrEmpty(PaymentMethod) && PaymentMethod.ToLower() != "all")
                {
                    // Choosing "Due" matches invoices whose payment code is "Credit" or "Due". Any
                    // other method must equal the payment code exactly, and invoices without
                    // payment details are dropped.
                    invreport = PaymentMethod == "Due"
                        ? invreport.Where(invoice => invoice.InvMoreDetails?.PayX != null && (invoice.InvMoreDetails.PayX.ccc == "Credit" || invoice.InvMoreDetails.PayX.ccc.ToString() == "Due"))
                        : invreport.Where(invoice => invoice.InvMoreDetails?.PayX != null && invoice.InvMoreDetails.PayX.ccc == PaymentMethod);
                }
                // ✅ Floor filter
                if (!string.IsNullOrEmpty(Floor) && Floor.ToLower() != "all")
                {
                    // Invoices that have no order details never pass a floor filter.
                    invreport = invreport.Where(invoice => invoice.InvMoreDetails?.Orderx != null && invoice.InvMoreDetails.Orderx.Flr == Floor);
                }
                // ✅ Customer filter
                if (!string.IsNullOrEmpty(Customer))
                {
                    invreport = invreport.Where(invoice => invoice.Customer == Customer);
                }

                // ✅ Split Invoice filter
                if (SplitInvoice)
                {
                    invreport = invreport.Where(invoice => invoice.InvMoreDetails?.Orderx != null && !string.IsNullOrEmpty(invoice.InvMoreDetails.Orderx.SplitInvno));
                }

                // ✅ Search key filter
                if (!string.IsNullOrEmpty(SearchKey))
                {
                    // The key is lowercased once, and each field is lowercased before Contains,
                    // which makes the search case-insensitive. An invoice matches on its KOT
                    // number, invoice number, customer or any item description.
                    string sk = SearchKey.ToLower();
                    invreport = invreport.Where(invoice =>
                        (invoice.InvMoreDetails?.Orderx?.KotNo != null && invoice.InvMoreDetails.Orderx.KotNo.ToLower().Contains(sk)) ||
                        invoice.InvoiceNo.ToLower().Contains(sk) ||
                        (invoice.Customer != null && invoice.Customer.ToLower().Contains(sk)) ||
                        (invoice.InvoiceItemList != null &&
                         invoice.InvoiceItemList.Any(item => item.moreDetails?.descri != null && item.moreDetails.descri.ToLower().Contains(sk)))
                    );
                }

                // ✅ Table filter (AgentReport only)
                if (AgentReport)
                {
                    // This is plain equality with the current Table value, so a null Table keeps
                    // only invoices whose Table is also null.
                    invreport = invreport.Where(x => x.Table == Table);
                }

                // ✅ Disable/Enable invoice filter
                invreport = DisableInvoice
                ? invreport.Where(invoice => invoice.BillStatus == "Disable")
                : invreport.Where(invoice => invoice.BillStatus != "Disable");

                // ✅ Closing report filter
                if (ReportByClosing && !allshow)
                {
                    // Referrence holds the closing time of a closed invoice. When closings are
                    // selected, only invoices from those closings remain; when none are selected,
                    // every closed invoice remains. Setting allshow skips this block and the
                    // day-report branch.
                    var selectedClosings = GetSelectedClosingTimes();
                    if (selectedClosings.Count > 0)
                    {
                        // Filter invoices that match any of the selected closing times
                        invreport = invreport.Where(invoice => selectedClosings.Contains(invoice.Referrence));
                    }
                    else
                    {
                        // Show only invoices with a valid closing time
                        invreport = invreport.Where(invoice => !string.IsNullOrEmpty(invoice.Referrence));
                    }
                }
                else if (!ReportByClosing && !allshow) // For DayReport section, show only invoices not closed
                {
                    // The day report keeps only invoices that have not yet been assigned to a
                    // closing.
                    invreport = invreport.Where(invoice => string.IsNullOrEmpty(invoice.Referrence));
                }

                // ✅ Bill mode filter
                if (BillModes != "All")
                {
                    // This check has no empty test, so a null or empty BillModes keeps only
                    // invoices whose Mode equals that same value.
                    invreport = invreport.Where(invoice => invoice.Mode == BillModes);
                }

                // ✅ Edited invoice filter
                if (ShowEditedInvoices && CanViewEditedInvoices)
                {
                    // The edited-invoice filter applies only when the user asks for it and is also
                    // permitted to view edited invoices.
                    invreport = invreport.Where(invoice => IsEditedInvoiceByHistory(invoice.InvMoreDetails));
                }

                // ✅ Sorting
                var filteredList = invoiceAsc
                    ? invreport.OrderBy(invoice => invoice.InvoiceDate).ThenBy(invoice => ExtractNumber(invoice.InvoiceNo)).ToList()
                    : invreport.OrderByDescending(invoice => invoice.InvoiceDate).ThenByDescending(invoice => ExtractNumber(invoice.InvoiceNo)).ToList();

                // ✅ Serial Number Assignment
                int startSerial = (PageSize * (CurrentPage - 1)) == 0 ? 1 : (PageSize * (CurrentPage - 1)) + 1;
                // Serial numbers start at PageSize × (CurrentPage − 1) + 1; for example, PageSize
                // 50 on page 3 gives 101. They are written onto the shared invoice objects across
                // the whole filtered list, which is not sliced to one page here.
                foreach (var invoice in filteredList)
                {
                    invoice.Slno = startSerial++;
                }

                // Cache it for reuse
                _invoiceReportMainCache = filteredList;

                // A later read returns this same list, including its serial numbers, until the
                // cache is cleared.
                return filteredList;
            }
        }

        /// <summary>
        /// The value is TotalSum minus TotalTaxAmt; for example, 1180 − 180 = 1000.
        /// </summary>
        public double TotalWithTax => TotalSum - TotalTaxAmt;

        /// <summary>
        /// Payment rules come from the organisation settings every time they are read, so the
        /// column flags below follow any change to those settings.
        /// </summary>
        public BillPaymentMethods PayRules => PelbevanPref._orgRules.Pay;

        public StaffCommisionModel AgentCommRules => PelbevanPref._orgRules.AgentCommision;

        // Visibility logic for UI
        public bool ShowPayCol1 => PayRules.Cash || PayRules.UPI;

        public bool ShowPayCol2 => PayRules.Card || PayRules.Bank;

        public bool ShowPayColWallet => PayRules.Wallet;

        /// <summary>
        /// The third payment column is shown if Due payments are enabled or agent commission is
        /// active.
        /// </summary>
        public bool ShowPayCol3 => PayRules.Due || AgentCommRules.IsActive;

        public double TotalInoviceAmount => TotalSum;

        /// <summary>
        /// Reading this property builds and caches InvoiceReportMain if it is not cached yet. It
        /// sums InoviceTotalAmount and rounds to the currency's decimal places; for example,
        /// 12.3456 with 3 decimals gives 12.346.
        /// </summary>
        public double GrandTotal => Math.Round(InvoiceReportMain.Sum(x => x.InoviceTotalAmount), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

        public bool IsColumnSettingsOpen
        {
            get => _isColumnSettingsOpen;
            set
            {
                // The early return skips a change notification when the value is unchanged.
                if (_isColumnSettingsOpen == value)
                    return;

                _isColumnSettingsOpen = value;
                OnPropertyChanged(nameof(IsColumnSettingsOpen));
            }
        }

        public void LoadColumnVisibility()
        {
            // The flag stays raised for the whole bulk assignment, and the finally block clears it
            // even if Load or one of the setters throws.
            _isLoadingColumnVisibility = true;
            try
            {
                var settings = InvoiceReportColumnVisibilityService.Load();

                IsSlNoVisible = settings.IsSlNoVisible;
                IsInvoiceNoVisible = settings.IsInvoiceNoVisible;
                IsOrderDateVisible = settings.IsOrderDateVisible;
                IsInvoiceDateVisible = settings.IsInvoiceDateVisible;
                IsTimeVisible = settings.IsTimeVisible;
                IsCustomerVisible = settings.IsCustomerVisible;
                IsBillerVisible = settings.IsBillerVisible;
                IsAgentVisible = settings.IsAgentVisible;
                IsSubTotalVisible = settings.IsSubTotalVisible;
                IsDiscountVisible = settings.IsDiscountVisible;
                IsTaxAmountVisible = settings.IsTaxAmountVisible;
                IsRoundOffVisible = settings.IsRoundOffVisible;
                IsFreightVisible = settings.IsFreightVisible;
                IsAgentCommVisible = settings.IsAgentCommVisible;
                IsPaymentModeVisible = settings.IsPaymentModeVisible;
                IsAdvanceVisible = settings.IsAdvanceVisible;
                IsCashVisible = settings.IsCashVisible;
                IsUpiVisible = settings.IsUpiVisible;
                IsCardVisible = settings.IsCardVisible;
                IsDueVisible = settings.IsDueVisible;
                IsWalletVisible = settings.IsWalletVisible;
                IsGTotalVisible = settings.IsGTotalVisible;
            }
            finally
            {
                _isLoadingColumnVisibility = false;
            }
        }

        public void SaveColumnVisibility()
        {
            // This saves a snapshot of all 22 current column flags, the same set that
            // LoadColumnVisibility restores.
            InvoiceReportColumnVisibilityService.Save(new InvoiceReportColumnVisibilitySettings
            {
                IsSlNoVisible = IsSlNoVisible,
                IsInvoiceNoVisible = IsInvoiceNoVisible,
                IsOrderDateVisible = IsOrderDateVisible,
                IsInvoiceDateVisible = IsInvoiceDateVisible,
                IsTimeVisible = IsTimeVisible,
                IsCustomerVisible = IsCustomerVisible,
                IsBillerVisible = IsBillerVisible,
                IsAgentVisible = IsAgentVisible,
                IsSubTotalVisible = IsSubTotalVisible,
                IsDiscountVisible = IsDiscountVisible,
                IsTaxAmountVisible = IsTaxAmountVisible,
                IsRoundOffVisible = IsRoundOffVisible,
                IsFreightVisible = IsFreightVisible,
                IsAgentCommVisible = IsAgentCommVisible,
                IsPaymentModeVisible = IsPaymentModeVisible,
                IsAdvanceVisible = IsAdvanceVisible,
                IsCashVisible = IsCashVisible,
                IsUpiVisible = IsUpiVisible,
                IsCardVisible = IsCardVisible,
                IsDueVisible = IsDueVisible,
                IsWalletVisible = IsWalletVisible,
                IsGTotalVisible = IsGTotalVisible
            });
        }

        /// <summary>
        /// This is an auto-property, so assigning it does not raise a change notification.
        /// </summary>
        public IEnumerable<InvoiceReportSingle.InvoiceItemSingleModel> RightSideTable { get; set; }

        public bool allItemshow
        {
            get => _allItemshow;
            set
            {
                if (_allItemshow == value)
                    return;

                _allItemshow = value;
                OnPropertyChanged(nameof(allItemshow));

                // The two toggles cannot both be on. Turning this one on clears the other through
                // its backing field, which skips that setter and its second reload, and then
                // announces the change manually.
                if (value && allItemshowDept)
                {
                    _allItemshowDept = false;
                    OnPropertyChanged(nameof(allItemshowDept));
                }

                // The right-side list is reloaded with an empty argument whenever the value
                // changes, whether it turned on or off.
                LoadRightSideList("");
            }
        }

        public bool allItemshowDept
        {
            get => _allItemshowDept;
            set
            {
                if (_allItemshowDept == value)
                    return;

                _allItemshowDept = value;
                OnPropertyChanged(nameof(allItemshowDept));

                // This mirrors allItemshow: turning this toggle on clears allItemshow through its
                // field and notifies, without running that setter.
                if (value && allItemshow)
                {
                    _allItemshow = false;
                    OnPropertyChanged(nameof(allItemshow));
                }

                // This reload runs whether the toggle was switched on or off.
                LoadRightSideList("");
            }
        }
    }
}
