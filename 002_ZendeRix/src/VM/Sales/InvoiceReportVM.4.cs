/*
 * Counts and loads pages of invoice report rows, filters and sorts them in memory for the grid,
 * and totals the filtered rows for the footer. LoadInvoiceReport has a helper fill
 * InvoiceReportList from live or archived sources. It then clears the InvoiceReportMain cache,
 * refreshes the right-side item list and raises change notifications. InvoiceReportMain chains
 * every active filter over InvoiceReportList, sorts the result, writes page-relative serial
 * numbers and caches the list until it is invalidated again. Footer totals are summed from that
 * filtered list, and column visibility is saved to and loaded from a settings service.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore.SkiaSharpView;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Pages.SettingsUI;
using ZendeRix.Pages.UserController;
using ZendeRix.Properties;
using ZendeRix.VM.Common;
using ZendeRix.VM.Common.Settings;
using ZendeRix.VM.report;
using ZendeRix.Printing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LiveChartsCore.Kernel.Sketches;
using UserControl = System.Windows.Controls.UserControl;
using Application = System.Windows.Application;
using System.Net.Mail;
using CheckBox = System.Windows.Controls.CheckBox;
using Button = System.Windows.Controls.Button;
using Path = System.IO.Path;
using MySqlConnector;
using System.Windows.Documents;
using System.Security.AccessControl;
using System.Collections.Concurrent;
using MessageBox = ZendeRix.cs.PelbeVanMessage;
using ZendeRix.Printing;

namespace ZendeRix.VM.Sales
{
    public partial class InvoiceReportVM : ObservableObject, IDisposable
    {
	

		#region Methods
		/// <summary>
		/// Returns the number of distinct invoice numbers that match the current filters. With
		/// archived sources a helper counts the merged rows; otherwise a WHERE clause is built here
		/// and run as one scalar query.
		/// </summary>
		private async Task<int> GetTotalInvoiceCountFromDBImpl()
		{
			if (UseArchivedInvoiceSources)
				return await PelbeVanInvoiceReportHelper.GetMergedInvoiceReportRowCount(this);

			// Item2 and Item3 are the from and to bounds, used only by the order-date branch; the
			// other branches use dateCondition.
			var dateBounds = PelbeVanInvoiceReportHelper.GetReportDateTimeBounds(DateFrom, DateTo, TimeFrom, TimeTo, Table);
			var fromDateTime = dateBounds.Item2;
			var toDateTime = dateBounds.Item3;
			var dateCondition = PelbeVanInvoiceReportHelper.GetReportDateTimePredicate(DateFrom, DateTo, TimeFrom, TimeTo, Table);
			string invoiceTypeCondition = ReturnReport ? " AND invoicetype = 'Return' " : string.Empty;
			string billstatus = DisableInvoice ? " AND `BillStatus` = 'Disable' " : " AND `BillStatus` != 'Disable' ";
			string cc = string.Empty;
			// In closing mode the Ref values form a quoted, escaped IN list. A selected "All"
			// takes every non-"All" entry, selected or not. Otherwise only selected entries are
			// taken, e.g. "10:00" and "22:00" give '10:00', '22:00'. If only the "ClosingTime"
			// entry is selected, no branch fills cc and it stays empty.
			if (SkipDateFilterForClosing)
			{
				if (ClosingTimeList.Any(x => x.IsSelect && x.ClosingTime == "All"))
				{
					cc = string.Join(", ",
						ClosingTimeList
							.Where(x => x.ClosingTime != "All")
							.Select(x => $"'{MySqlHelper.EscapeString(x.ClosingTime ?? string.Empty)}'"));
				}
				else if (ClosingTimeList.Any(x => x.IsSelect && x.ClosingTime != "ClosingTime"))
				{
					cc = string.Join(", ",
						ClosingTimeList.Where(x => x.IsSelect)
							.Select(x => $"'{MySqlHelper.EscapeString(x.ClosingTime ?? string.Empty)}'"));
				}
				else if (!ClosingTimeList.Any(x => x.IsSelect))
				{
					cc = string.Empty;
				}
			}

			// The ref filter is left out in closing mode, because the Ref IN list already
			// restricts by closing.
			var refsqlfilter = SkipDateFilterForClosing ? string.Empty : GetRefSqlFilter();
			// An empty or "Date" DateMethod filters on the table's own date columns. Any other
			// value filters on the order date inside the moredetails JSON, which needs the joined
			// query with alias s, so "s" is passed as the column prefix to the filter builders.
			bool isNormalDate = (DateMethod == "Date" || string.IsNullOrEmpty(DateMethod));
			var _ar = isNormalDate ? "" : "s";
			string billModeFilter = GetBillModeSqlFilter(_ar);
			if (!string.IsNullOrEmpty(billModeFilter))
			{
				// Strips any alias from the invoicetype column, so the bill mode filter refers to
				// it unqualified in both query forms.
				billModeFilter = billModeFilter
					.Replace("s.`invoicetype`", "`invoicetype`")
					.Replace(".`invoicetype`", "`invoicetype`");
			}

			string orderTypeFilter = GetOrderTypeSqlFilter(_ar, "m", isNormalDate);

			string editedInvoiceFilter = GetEditedInvoiceSqlFilter(_ar);

			// In closing mode an empty Ref list becomes "1 = 0", so the count is zero rather than
			// every row. In the order-date form, rows whose MoreDetails is not valid JSON yield
			// null, fail the BETWEEN test and are not counted.
			string q = SkipDateFilterForClosing
				? $" {(string.IsNullOrWhiteSpace(cc) ? " 1 = 0 " : " `Ref` IN (" + cc + ") ")} {invoiceTypeCondition} {billstatus} {billModeFilter} {orderTypeFilter} {editedInvoiceFilter} "
				: (isNormalDate)
					? $" {dateCondition} {invoiceTypeCondition} {billstatus} {billModeFilter} {refsqlfilter} {orderTypeFilter} {editedInvoiceFilter} "
					: $" ((CASE WHEN JSON_VALID(m.`MoreDetails`) THEN DATE_FORMAT(m.`MoreDetails`->>'$.Orderx.OrderDate', '%Y-%m-%d')\r\nELSE null END) BETWEEN '{fromDateTime}' AND '{toDateTime}') {invoiceTypeCondition} {billstatus} {billModeFilter} {refsqlfilter} {orderTypeFilter} {editedInvoiceFilter} ";
			// The branch scope column takes the s alias only in the joined form, matching the FROM
			// clause used below.
			q += PelbeVanBranchScope.ReportAnd(isNormalDate ? "`outlet_id`" : "s.`outlet_id`");

			// Rows are grouped by InvoiceNo first, so an invoice stored as several rows counts
			// once. The join matches moredetails on reference number, table name and mode equal to
			// invoicetype.
			return Convert.ToInt32(await PelbeVanDb.MySQLStringAsync(isNormalDate ? $"SELECT COUNT(*) FROM (SELECT InvoiceNo FROM {Table} WHERE {q} GROUP BY InvoiceNo)x;" : $"SELECT COUNT(*) FROM (SELECT s.InvoiceNo FROM {Table} s LEFT JOIN moredetails m ON s.InvoiceNo = m.RefNo AND m.`Table` = '{Table}' AND m.`mode` = s.`invoicetype` WHERE {q} GROUP BY s.InvoiceNo)x;"));

		}

		/// <summary>
		/// Loads one page, then refreshes derived state. The cache must be cleared after the list
		/// is replaced and before anything reads InvoiceReportMain, or the grid and footer would
		/// show the previous page's rows.
		/// </summary>
		public async Task LoadInvoiceReport(int page = 0)
		{
			if (UseArchivedInvoiceSources)
				await PelbeVanInvoiceReportHelper.LoadInvoiceReportWithArchivedSources(this, page);
			else
				await PelbeVanInvoiceReportHelper.LoadInvoiceReport(this, page);
			// For archived sources the footer totals are computed from the rows now in memory.
			if (UseArchivedInvoiceSources)
				RecalculateFooterTotalsFromLoadedInvoiceList();
			InvalidateInvoiceReportMainCache();
			LoadRightSideList();
			inputChange();
			// IsLoading is cleared here, after all notifications, so the busy state lasts until
			// the view has been told of the new data.
			IsLoading = false;
			OnPropertyChanged(nameof(TotalCashAmount));
		}

		/// <summary>
		/// Appends a copy of the row. Passing false for _reloadUi lets a caller add many rows and
		/// raise the grid notifications once at the end with ReloadInvoiceReportUI.
		/// </summary>
		public void AddInvoiceReport(InvoiceReportSingle reportSingle, bool _reloadUi = true)
		{
			InvoiceReportList.Add(reportSingle.ShallowCopy());  

			if (_reloadUi)
			{
				ReloadInvoiceReportUI();
			}

		}


		/// <summary>
		/// Replaces the whole collection in one step instead of adding rows one by one, then
		/// notifies the list, grid and count once.
		/// </summary>
		public void BulkLoadInvoiceReport(List<InvoiceReportSingle> items)
		{
			InvoiceReportList = new ObservableCollection<InvoiceReportSingle>(items);
			OnPropertyChanged(nameof(InvoiceReportList));
			ReloadInvoiceReportUI();
		}

		public void ReloadInvoiceReportUI()
		{
			OnPropertyChanged(nameof(InvoiceReportMain));
			OnPropertyChanged(nameof(InvoiceReportMainCount));
		}

		/// <summary>
		/// Raises change notifications for paging, the list, the grid, the grand total and the
		/// right-side table after a load or input change.
		/// </summary>
		public void inputChange()
		{
			OnPropertyChanged(nameof(CanNext));
			OnPropertyChanged(nameof(CanPrevious));
			OnPropertyChanged(nameof(TotalInvoices));
			OnPropertyChanged(nameof(InvoiceReportList));
			OnPropertyChanged(nameof(InvoiceReportMain));
			OnPropertyChanged(nameof(InvoiceReportMainCount));
			OnPropertyChanged(nameof(GrandTotal));
			OnPropertyChanged(nameof(RightSideTable));
			OnPropertyChanged(nameof(CurrentPage));
		}

		/// <summary>
		/// Recomputes footer totals from <see cref="InvoiceReportMain"/> (same filters as the grid).
		/// Use when client-side filters change without a server round-trip.
		/// </summary>
		public void RecalculateFooterTotalsFromFilteredList()
		{
			// The filtered rows are materialized once, so the loop reads one fixed list.
			var rows = InvoiceReportMain.ToList();
			double sum = 0, tax = 0, agentComm = 0, cash = 0, upi = 0, bank = 0, due = 0, card = 0, wallet = 0, wallextra = 0;
			double discount = 0, returnSum = 0;
			double invoiceAmountTotal = 0;

			foreach (var r in rows)
			{
				var liveAmount = r.InoviceTotalAmount;
				// Extra charges on the invoice: round-off plus card fee plus shipping plus
				// packing, minus the order discount; missing parts count as 0. Example: round-off
				// 0.5, shipping 20, discount 10 gives 10.5.
				var invoiceAmount = (r.InvMoreDetails?.Shipmentx?.roundoff).GetValueOrDefault()
				                    + (r.InvMoreDetails?.Shipmentx?.cardFeeAmt).GetValueOrDefault()
				                    + (r.InvMoreDetails?.Shipmentx?.ShipmentCharge).GetValueOrDefault()
				                    + (r.InvMoreDetails?.Orderx?.PackingCharge).GetValueOrDefault()
				                    - (r.InvMoreDetails?.Orderx?.TotalDiscount).GetValueOrDefault();

				// A row counts as a return if either Mode or InvoiceType is "Return", ignoring
				// case.
				var isReturnBill = string.Equals(r.Mode, "Return", StringComparison.OrdinalIgnoreCase)
				                   || string.Equals(r.InvoiceType, "Return", StringComparison.OrdinalIgnoreCase);
				// Returns subtract the absolute amount, so a return stored as -50 or as 50 lowers
				// the sum by 50 either way. The extras are subtracted with their own sign, not as
				// an absolute value.
				if (isReturnBill)
				{
					var absReturn = Math.Abs(liveAmount);
					sum -= absReturn;
					invoiceAmountTotal -= invoiceAmount;
					returnSum -= absReturn;
					tax -= Math.Abs(r.Taxamd);
					discount -= Math.Abs(r.Discount);
				}
				else
				{
					sum += liveAmount;
					invoiceAmountTotal += invoiceAmount;
					tax += r.Taxamd;
					discount += r.Discount;
				}
				// The shipment's AgentCom is preferred. The row's AgentCommission is used only
				// when that is 0 and the row value is positive. Commission is added for returns
				// too.
				var ac = r.InvMoreDetails?.Shipmentx?.AgentCom ?? 0;
				if (ac == 0 && r.AgentCommission > 0) ac = r.AgentCommission;
				agentComm += ac;

				var pay = r.InvMoreDetails?.PayX;
				// Refunds to wallet raise the added-wallet total. Any other refund lowers cash by
				// CashSalesAmount, or by the absolute bill amount when that is zero or less.
				// Example: a return of 80 with CashSalesAmount 0 lowers cash by 80.
				if (isReturnBill)
				{
					if (pay?.toWallet == true)
						wallextra += Math.Abs(liveAmount);
					else
					{
						var rc = pay?.CashSalesAmount ?? 0;
						if (rc <= 0) rc = Math.Abs(liveAmount);
						cash -= rc;
					}
				}
				else if (pay is not null)
				{
					cash += pay.CashSalesAmount;
					upi += pay.TUPI;
					bank += pay.TBank;
					due += pay.TDue;
					card += pay.TCard;
					wallet += pay.TWallet;
					// Overpayment sent to wallet adds TPaid minus invTotal, or minus the bill
					// amount when invTotal is not positive. Example: paid 500 on a 450 invoice
					// adds 50.
					if (pay.toWallet && (pay.TPaid > pay.invTotal))
						wallextra += (pay.TPaid - (pay.invTotal > 0 ? pay.invTotal : liveAmount));
				}
			}

			TotalSum = sum;
			TotalTaxAmt = tax;
			// Subtotal is the net sum minus extras and tax. Example: sum 1180, extras 10.5, tax
			// 180 gives 989.5.
			SubTotalSum = sum - invoiceAmountTotal - tax;
			TotalDiscount = discount;
			TotalAgentCommision = agentComm;
			TotalCashAmount = cash;
			TotalUPIAmount = upi;
			TotalBankAmount = bank;
			TotalDueAmount = due;
			TotalCardAmount = card;
			TotalWalletAmount = wallet;
			TotalAddedWalletAmount = wallextra;
			// These totals are not derived from the rows here and are reset to zero; a zero
			// TotalPayLater also makes ShowPayLater false.
			TotalRoundOff = 0d;
			TotalAdvance = 0.0;
			TotalShipping = 0.0;
			TotalPayLater = 0.0;
			ReturnTotalSum = returnSum;

			RaiseFooterTotalsPropertyChanged();
		}

		/// <summary>
		/// Besides the stored totals, this also notifies the computed properties that read them:
		/// TotalWithTax, ShowPayLater, ShowPayCol3 and TotalInoviceAmount.
		/// </summary>
		private void RaiseFooterTotalsPropertyChanged()
		{
			OnPropertyChanged(nameof(GrandTotal));
			OnPropertyChanged(nameof(TotalSum));
			OnPropertyChanged(nameof(TotalTaxAmt));
			OnPropertyChanged(nameof(TotalWithTax));
			OnPropertyChanged(nameof(TotalAgentCommision));
			OnPropertyChanged(nameof(TotalCashAmount));
			OnPropertyChanged(nameof(TotalUPIAmount));
			OnPropertyChanged(nameof(TotalBankAmount));
			OnPropertyChanged(nameof(TotalDueAmount));
			OnPropertyChanged(nameof(TotalCardAmount));
			OnPropertyChanged(nameof(TotalWalletAmount));
			OnPropertyChanged(nameof(TotalAddedWalletAmount));
			OnPropertyChanged(nameof(SubTotalSum));
			OnPropertyChanged(nameof(TotalDiscount));
			OnPropertyChanged(nameof(TotalRoundOff));
			OnPropertyChanged(nameof(ReturnTotalSum));
			OnPropertyChanged(nameof(TotalAdvance));
			OnPropertyChanged(nameof(TotalShipping));
			OnPropertyChanged(nameof(TotalPayLater));
			OnPropertyChanged(nameof(ShowPayLater));
			OnPropertyChanged(nameof(ShowPayCol3));
			OnPropertyChanged(nameof(TotalInoviceAmount));
			OnPropertyChanged(nameof(InvoiceReportMainCount));
		}

		/// <summary>
		/// Agent reports recompute the footer from the filtered rows; other reports keep their
		/// current totals and only re-notify the view.
		/// </summary>
		public void InputChangeCalculation()
		{
			if (AgentReport)
			{
				RecalculateFooterTotalsFromFilteredList();
				return;
			}

			RaiseFooterTotalsPropertyChanged();
		}

		/// <summary>
		/// Joins every digit in the string into one number. Example: "A12-B7" gives 127. Strings
		/// with no digits, and digit runs too large for an int, give 0.
		/// </summary>
		private int ExtractNumber(string invoiceNo)
		{
			if (string.IsNullOrEmpty(invoiceNo))
				return 0;

			// Extract numeric portion from invoice number
			var numericPart = new string(invoiceNo.Where(char.IsDigit).ToArray());
			return int.TryParse(numericPart, out var result) ? result : 0;
		}

		/// <summary>
		/// Tries TimeSpan first, then full date-time text in invariant culture and then in current
		/// culture, taking the time of day. Example: "14:30" parses directly, while "2:30 PM" fails
		/// as a TimeSpan and gives 14:30 through DateTime. Unparseable text gives zero and sorts as
		/// midnight.
		/// </summary>
		public static TimeSpan ParseInvoiceTime(string timeStr)
		{
			if (string.IsNullOrWhiteSpace(timeStr))
				return TimeSpan.Zero;

			var trimmed = timeStr.Trim();

			//  Try TimeSpan (main target)
			if (TimeSpan.TryParse(trimmed, CultureInfo.InvariantCulture, out var ts))
				return ts;

			// Try DateTime.TryParse (handles full format too)
			if (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, out var dt1))
				return dt1.TimeOfDay;
			if (DateTime.TryParse(trimmed, CultureInfo.CurrentCulture, out var dt2))
				return dt2.TimeOfDay;


			return TimeSpan.Zero; // fallback
		}

        #endregion
        #region Properties
        /// <summary>
        /// The getter creates an empty row on first read, so bindings never see null. The setter
        /// skips the notification when the same reference is assigned again.
        /// </summary>
        public InvoiceReportSingle InvoiceSelected
        {
            get { return _InvoiceSelected ?? (_InvoiceSelected = new InvoiceReportSingle()); }
            set
            {
                if (_InvoiceSelected == value) return;
                _InvoiceSelected = value;
                OnPropertyChanged("InvoiceSelected");
            }
        }

        /// <summary>
        /// Reading the count builds and caches InvoiceReportMain if it is not cached yet.
        /// </summary>
        public int InvoiceReportMainCount => InvoiceReportMain.Count();

        /// <summary>
        /// Returns the cached list when present. Otherwise it composes every active filter lazily
        /// over InvoiceReportList and materializes the result once.
        /// </summary>
        public IEnumerable<InvoiceReportSingle> InvoiceReportMain
        {
            get
            {
                if (_invoiceReportMainCache != null)
                    return _invoiceReportMainCache;

                IEnumerable<InvoiceReportSingle> q = InvoiceReportList;

                  // Empty values and "All" turn off the referrer and agent filters.
                  if (!string.IsNullOrEmpty(Referrer) && Referrer != "All")
                    q = q.Where(invoice => invoice.Referrer == Referrer);


				if (!string.IsNullOrEmpty(AgentId) && AgentId != "All")
                    q = q.Where(invoice => invoice.AgentId == AgentId);

                // Agent reports keep rows with no agent name or with a booking agent set on the
                // order.
                if (AgentReport)
                {
                    q = q.Where(invoice => string.IsNullOrEmpty(invoice.AgentName) || (invoice.InvMoreDetails?.Orderx is not null && !string.IsNullOrEmpty(invoice.InvMoreDetails.Orderx.BookingAgent)));
                }

                // The order type sentinel is lower-case "all", unlike most other filters here.
                if (!string.IsNullOrEmpty(OrderType) && OrderType != "all")
                    q = q.Where(MatchesOrderTypeFilter);

				if (!string.IsNullOrEmpty(VAT) && VAT != "All")
				{
					// The VAT text is converted to a number, and an invoice stays if any of its
					// items has exactly that tax rate.
					var vatValue = ZendeRixHelper.ToDouble(VAT);
					q = q.Where(invoice =>
						invoice.InvoiceItemList is not null &&
						invoice.InvoiceItemList.Any(item => item.Tax == vatValue));
				}

                // In agent reports the selected name matches either the agent or the order's
                // booking agent; otherwise it matches the biller.
                if (!string.IsNullOrEmpty(BillerName))
                    q = AgentReport ? q.Where(invoice => (invoice.AgentName == BillerName) || (invoice.InvMoreDetails?.Orderx is not null && invoice.InvMoreDetails.Orderx.BookingAgent == BillerName)) : q.Where(invoice => invoice.Biller == BillerName);

                // "Due" matches payment codes "Credit" and "Due". Rows without payment details are
                // dropped whenever a payment method is chosen.
                if (!string.IsNullOrEmpty(PaymentMethod) && PaymentMethod.ToLower() != "all")
                    q = PaymentMethod == "Due" ? q.Where(invoice => invoice.InvMoreDetails?.PayX is not null && (invoice.InvMoreDetails.PayX.ccc == "Credit" || invoice.InvMoreDetails.PayX.ccc == "Due")) : q.Where(invoice => invoice.InvMoreDetails?.PayX is not null && invoice.InvMoreDetails.PayX.ccc == PaymentMethod);

                // When the multi-select payment filter is not set to all methods, each row's
                // payment code must pass MatchesPaymentMethod.
                if (!IsAllPaymentMethods)
                    q = q.Where(invoice => invoice.InvMoreDetails?.PayX is not null && MatchesPaymentMethod(invoice.InvMoreDetails.PayX.ccc));

				if (!string.IsNullOrEmpty(Floor) && Floor.ToLower() != "all")
                    q = q.Where(invoice => invoice.InvMoreDetails?.Orderx is not null && invoice.InvMoreDetails.Orderx.Flr == Floor);

                if (!string.IsNullOrEmpty(Customer))
                    q = q.Where(invoice => invoice.Customer == Customer);

                if (SplitInvoice)
                    q = q.Where(invoice => invoice.InvMoreDetails?.Orderx is not null && !string.IsNullOrEmpty(invoice.InvMoreDetails.Orderx.SplitInvno));

                // Case-insensitive substring search over KOT number, invoice number, customer,
                // shipment details and item descriptions.
                if (!string.IsNullOrEmpty(SearchKey))
                {
                    var sk = SearchKey.ToLower();
                    q = q.Where(invoice =>
                        (invoice.InvMoreDetails?.Orderx?.KotNo is not null && invoice.InvMoreDetails.Orderx.KotNo.ToLower().Contains(sk)) ||
                        invoice.InvoiceNo.ToLower().Contains(sk) ||
                        (invoice.Customer is not null && invoice.Customer.ToLower().Contains(sk)) ||
                        (invoice.InvMoreDetails?.Shipmentx?.ShipmentDetails is not null && invoice.InvMoreDetails.Shipmentx.ShipmentDetails.ToLower().Contains(sk)) ||
                        (invoice.InvoiceItemList is not null && invoice.InvoiceItemList.Any(item => item.moreDetails?.descri is not null && item.moreDetails.descri.ToLower().Contains(sk)))
                    );
                }

                if (AgentReport)
                {
                    // Agent reports keep only rows from the current source table.
                    q = q.Where(x => x.Table == Table);
                }

                // Disabled invoices are shown only in disabled mode and are hidden otherwise, as
                // in the count query.
                q = DisableInvoice ? q.Where(invoice => invoice.BillStatus == "Disable") : q.Where(invoice => invoice.BillStatus != "Disable");
                // In closing mode without allshow, rows must carry a selected closing reference,
                // or any reference when none is selected. Outside closing mode they must have
                // none. allshow turns this filter off.
                if (ReportByClosing && !allshow)
                {
                    var selectedClosings = GetSelectedClosingTimes();
                    if (selectedClosings.Count > 0)
                        q = q.Where(invoice => selectedClosings.Contains(invoice.Referrence));
                    else
                        q = q.Where(invoice => !string.IsNullOrEmpty(invoice.Referrence));
                }
                else if (!ReportByClosing && !allshow)
                    q = q.Where(invoice => string.IsNullOrEmpty(invoice.Referrence));

                // Bill mode must match exactly unless "All" is chosen.
                if(BillModes != "All")
                    q = q.Where(invoice => invoice.Mode == BillModes);

                // The edited-invoice filter applies only when it is requested and the user is
                // allowed to view edited invoices.
                if (ShowEditedInvoices && CanViewEditedInvoices)
                    q = q.Where(invoice => IsEditedInvoiceByHistory(invoice.InvMoreDetails));

                // sorting

                var list = invoiceAsc ? q.OrderBy(invoice => ExtractNumber(invoice.InvoiceNo)).ToList() : q.OrderByDescending(invoice => invoice.InvoiceDate).ThenByDescending(invoice => ParseInvoiceTime(invoice.Time)).ThenByDescending(invoice => ExtractNumber(invoice.InvoiceNo)).ToList();
                // Rows are sorted by invoice number ascending, or by date, time and number
                // descending. Serial numbers then start at the page offset, written onto the rows
                // themselves. Example: PageSize 50 on page 3 starts at 101, and page 1 starts at
                // 1.
                int i = PageSize * (CurrentPage - 1) == 0 ? 1 : (PageSize * (CurrentPage - 1)) + 1;
                foreach (var ls in list)
                    ls.Slno = i++;

                // The cache holds until LoadInvoiceReport clears it, so later reads return this
                // same list.
                _invoiceReportMainCache = list;
                return list;
            }
        }
        #region Total Amount Properties

        /// <summary>
        /// Computed as TotalSum minus TotalTaxAmt.
        /// </summary>
        public double TotalWithTax => TotalSum - TotalTaxAmt;

        #endregion

        #region Rule-Based Visibility Properties

        /// <summary>
        /// Payment and agent-commission rules come from the organisation preferences and control
        /// which footer columns are shown.
        /// </summary>
        public Models.BillPaymentMethods PayRules => Models.PelbevanPref._orgRules.Pay;
        public Models.StaffCommisionModel AgentCommRules => Models.PelbevanPref._orgRules.AgentCommision;

        public bool ShowPayCol1 =>     PayRules.Cash || PayRules.UPI;


        public bool ShowPayCol2 =>     PayRules.Card || PayRules.Bank;


        public bool ShowPayColWallet => PayRules.Wallet;


        /// <summary>
        /// A small tolerance treats tiny rounding leftovers as zero.
        /// </summary>
        public bool ShowPayLater => Math.Abs(TotalPayLater) > 0.0001;

        /// <summary>
        /// The third payment column shows when due payments or agent commission are enabled, or
        /// when there is a pay-later total.
        /// </summary>
        public bool ShowPayCol3 =>     PayRules.Due || AgentCommRules.IsActive || ShowPayLater;



        public double TotalInoviceAmount => TotalSum;

        /// <summary>
        /// Sums the bill amounts of the filtered rows with no return sign handling, then rounds to
        /// the currency's decimal places; with 2 decimals, 100.456 becomes 100.46.
        /// </summary>
        public double GrandTotal => Math.Round(InvoiceReportMain.Sum(x => x.InoviceTotalAmount), Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
        #endregion


        #region Column Settings Properties

        // Column Settings Dropdown
        public bool IsColumnSettingsOpen
        {
            get => _isColumnSettingsOpen;
            set
            {
                if (_isColumnSettingsOpen != value)
                {
                    _isColumnSettingsOpen = value;
                    OnPropertyChanged(nameof(IsColumnSettingsOpen));
                }
            }
        }

        /// <summary>
        /// A filter control shows only when its feature is enabled and the user has not hidden it.
        /// </summary>
        public bool FloorFilterShown => ShowFloor && IsFilterFloorVisible;

        public bool OrderTypeFilterShown => ShowOrderTypes && IsFilterOrderTypeVisible;

        /// <summary>Clear value when user hides filter via Column header only.</summary>
        private bool ShouldClearHiddenFilter(bool nowVisible) =>
            !nowVisible && !_isLoadingColumnVisibility;

        // Load column visibility from settings
        public void LoadColumnVisibility()
        {
            // The flag stops visibility setters from clearing filter values while saved settings
            // are applied. The finally block resets it even if loading throws.
            _isLoadingColumnVisibility = true;
            try
            {
                var s = InvoiceReportColumnVisibilityService.Load();
                IsSlNoVisible = s.IsSlNoVisible;
                IsInvoiceNoVisible = s.IsInvoiceNoVisible;
                IsOrderDateVisible = s.IsOrderDateVisible;
                IsInvoiceDateVisible = s.IsInvoiceDateVisible;
                IsTimeVisible = s.IsTimeVisible;
                IsCustomerVisible = s.IsCustomerVisible;
                IsBillerVisible = s.IsBillerVisible;
                IsAgentVisible = s.IsAgentVisible;
                IsSubTotalVisible = s.IsSubTotalVisible;
                IsDiscountVisible = s.IsDiscountVisible;
                IsTaxAmountVisible = s.IsTaxAmountVisible;
                IsRoundOffVisible = s.IsRoundOffVisible;
                IsFreightVisible = s.IsFreightVisible;
                IsAgentCommVisible = s.IsAgentCommVisible;
                IsPaymentModeVisible = s.IsPaymentModeVisible;
                IsAdvanceVisible = s.IsAdvanceVisible;
                IsCashVisible = s.IsCashVisible;
                IsUpiVisible = s.IsUpiVisible;
                IsCardVisible = s.IsCardVisible;
                IsDueVisible = s.IsDueVisible;
                IsWalletVisible = s.IsWalletVisible;
                IsGTotalVisible = s.IsGTotalVisible;
                IsFilterBillerVisible = s.IsFilterBillerVisible;
                IsFilterPaymentMethodVisible = s.IsFilterPaymentMethodVisible;
                IsFilterBillModeVisible = s.IsFilterBillModeVisible;
                IsFilterFloorVisible = s.IsFilterFloorVisible;
                IsFilterCustomerVisible = s.IsFilterCustomerVisible;
                IsFilterOrderTypeVisible = s.IsFilterOrderTypeVisible;
                IsFilterSearchVisible = s.IsFilterSearchVisible;
                IsFilterCostCentreVisible = s.IsFilterCostCentreVisible;
            }
            finally
            { _isLoadingColumnVisibility = false; }
        }

        // Save column visibility to settings
        public void SaveColumnVisibility()
        {
            // Takes a snapshot of the same properties that LoadColumnVisibility restores, so a new
            // column must be added to both.
            var s = new InvoiceReportColumnVisibilitySettings
            {
                 IsSlNoVisible= IsSlNoVisible,
                 IsInvoiceNoVisible= IsInvoiceNoVisible,
                 IsOrderDateVisible= IsOrderDateVisible,
                IsInvoiceDateVisible= IsInvoiceDateVisible,
                IsTimeVisible= IsTimeVisible,
                IsCustomerVisible= IsCustomerVisible,
                 IsBillerVisible= IsBillerVisible,
                 IsAgentVisible = IsAgentVisible,
                 IsSubTotalVisible= IsSubTotalVisible,
                 IsDiscountVisible= IsDiscountVisible,
                IsTaxAmountVisible = IsTaxAmountVisible,
                IsRoundOffVisible= IsRoundOffVisible,
                 IsFreightVisible= IsFreightVisible,
                 IsAgentCommVisible= IsAgentCommVisible,
                IsPaymentModeVisible= IsPaymentModeVisible,
                 IsAdvanceVisible= IsAdvanceVisible,
                 IsCashVisible= IsCashVisible,
                 IsUpiVisible= IsUpiVisible,
                IsCardVisible = IsCardVisible,
                IsDueVisible = IsDueVisible,
                IsWalletVisible = IsWalletVisible,
                IsGTotalVisible = IsGTotalVisible,
                IsFilterBillerVisible = IsFilterBillerVisible,
                IsFilterPaymentMethodVisible = IsFilterPaymentMethodVisible,
                IsFilterBillModeVisible = IsFilterBillModeVisible,
                IsFilterFloorVisible = IsFilterFloorVisible,
                IsFilterCustomerVisible = IsFilterCustomerVisible,
                IsFilterOrderTypeVisible = IsFilterOrderTypeVisible,
                IsFilterSearchVisible = IsFilterSearchVisible,
                IsFilterCostCentreVisible = IsFilterCostCentreVisible
            };
            InvoiceReportColumnVisibilityService.Save(s);
        }

        #endregion

        private bool _allItemshow = false;
        private bool _allItemshowDept = false;
        /// <summary>
        /// A plain property with no change notification of its own; inputChange raises it after a
        /// load.
        /// </summary>
        public IEnumerable<InvoiceReportSingle.InvoiceItemSingleModel> RightSideTable { get; set; }
        /// <summary>
        /// The item view and the department view exclude each other. Turning one on clears the
        /// other through its backing field, which avoids re-entering that setter and a second
        /// reload, and then the right-side list is rebuilt once.
        /// </summary>
        public bool allItemshow
        {
            get { return _allItemshow; }
            set
            {
                if (_allItemshow != value)
                {
                    _allItemshow = value;
                    OnPropertyChanged("allItemshow");
                    if (value && allItemshowDept)
                    {
                        _allItemshowDept = false;
                        OnPropertyChanged("allItemshowDept");
                    }
                    LoadRightSideList();
                }
            }
        }
        /// <summary>
        /// Mirrors allItemshow: enabling this clears that flag directly before the single reload.
        /// </summary>
        public bool allItemshowDept
        {
            get { return _allItemshowDept; }
            set
            {
                if (_allItemshowDept != value)
                {
                    _allItemshowDept = value;
                    OnPropertyChanged("allItemshowDept");
                    if (value && allItemshow)
                    {
                        _allItemshow = false;
                        OnPropertyChanged("allItemshow");
                    }
                    LoadRightSideList();
                }
            }
        }
        #endregion
    }

}
