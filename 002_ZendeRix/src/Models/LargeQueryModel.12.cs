using System;
using System.ComponentModel;
using static ZendeRix.cs.ZendeRixHelper;
using static SincAWPF.cs.PelbeVanGlobal;
using static SincAWPF.cs.PelbeVanGlobal_Extra;
using static ZendeRix.cs.PelbeVanStatic;
using static ZendeRix.cs.PelbeVanStatic_Data;
using static ZendeRix.cs.PelbeVanQry;
using static ZendeRix.cs.PelbeVanAdapter;
using static ZendeRix.cs.ZendeRixDatabaseRepair;
using static SincAWPF.cs.PelbeVanGlobal_Dlg;
using static ZendeRix.cs.PelbeVanQryTB;
using static SincAWPF.cs.PelbeVanGlobal_ExecuteAQry;
using static ZendeRix.cs.PelbevanAPIWPF;
using static SincAWPF.cs.PelbeVanGlobal_SrvCltCfg;
using static SincAWPF.cs.PelbeVanGlobal_CaptionFormat;
using static SincAWPF.cs.PelbeVanGlobal_String;
using static SincAWPF.cs.PelbeVanGlobal_MsgBox;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
        /// <summary>
        /// This class turns one reader row into a TransferRow, using local to flag rows whose
        /// loc_id is in that set.
        /// </summary>
        private sealed class exk
        {
            public System.Collections.Generic.HashSet<string> local;

            public System.Func<MySqlConnector.MySqlDataReader, LargeQueryModel.TransferRow> avye;

            public exk()
            {
            }

            internal LargeQueryModel.TransferRow avyf(MySqlConnector.MySqlDataReader r)
            {
                string locId = ZendeRix.cs.PelbeVanDb.SafeStr(r, "loc_id");
                // transferdate is read directly rather than through a Safe helper, so the column
                // must not be NULL or the read throws.
                System.DateTime transferDate = r.GetDateTime("transferdate");
                string uid = ZendeRix.cs.PelbeVanDb.SafeStr(r, "uid");
                double quantity = ZendeRix.cs.PelbeVanDb.SafeDouble(r, "quantity");
                // Only the exact string "In" marks an incoming row; any other value, empty
                // included, is treated as not incoming.
                bool isIn = ZendeRix.cs.PelbeVanDb.SafeStr(r, "inout") == "In";
                // The local check uses the raw loc_id, while the two keys below go through
                // LocKeyOf.
                bool isLocal = this.local.Contains(locId);
                string thisLocKey = LargeQueryModel.LocKeyOf(ZendeRix.cs.PelbeVanDb.SafeStr(r, "ThisLoc"));
                string locKey = LargeQueryModel.LocKeyOf(locId);
                return new LargeQueryModel.TransferRow(transferDate, uid, quantity, isIn, isLocal, thisLocKey, locKey, ZendeRix.cs.ZendeRixHelper.ToDouble(ZendeRix.cs.PelbeVanDb.SafeStr(r, "bp")), ZendeRix.cs.ZendeRixHelper.ToDouble(ZendeRix.cs.PelbeVanDb.SafeStr(r, "tx")));
            }
        }

        private sealed partial class exq
        {
            /// <summary>
            /// This is per-run state for building tax ledger lines: the taxFree switch and the
            /// period bounds used by every filter below. These must be set before avzk, avzr, avzy
            /// or awaf is called.
            /// </summary>
            public bool taxFree;

            public System.DateTime _fromDate;

            public System.DateTime _toDate;

            public LargeQueryModel avyl;

            /// <summary>
            /// These delegate caches stay null until the first grouping call, then are reused for
            /// every group this instance handles. They are bound to this instance, so taxFree,
            /// _fromDate and _toDate are read when Sum runs, not when the delegate is created.
            /// </summary>
            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool> serviceOpeningFilter;
            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, double> serviceOpeningSelector;

            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool> serviceDebitFilter;
            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, double> serviceDebitSelector;

            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool> serviceCreditFilter;
            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, double> serviceCreditSelector;

            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool> saleOpeningFilter;
            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, double> saleOpeningSelector;

            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool> saleDebitFilter;
            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, double> saleDebitSelector;

            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool> saleCreditFilter;
            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, double> saleCreditSelector;

            public System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool> purchaseOpeningFilter;
            public System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double> purchaseOpeningSelector;

            public System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool> purchaseDebitFilter;
            public System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double> purchaseDebitSelector;

            public System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool> purchaseCreditFilter;
            public System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double> purchaseCreditSelector;

            public System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool> transferOpeningFilter;
            public System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool> transferDebitFilter;

            public System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool> avzg;
            public System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool> avzh;
            public exq()
            {
            }
            /// <summary>
            /// This is the sales amount for one TaxAgg. Debit and Credit use it unsigned, and the
            /// opening selectors apply a sign to it.
            /// </summary>
            internal double avzi(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                if (!taxFree)
                {
                    return x.Taxable;
                }
                // With taxFree, the tax and cess are folded into the amount; otherwise only the
                // taxable value counts. For example, Taxable 100, TaxAmtWithoutCess 18 and CessAmt
                // 1 give 119 with taxFree and 100 without.
                return x.Taxable + x.TaxAmtWithoutCess + x.CessAmt;
            }

            /// <summary>
            /// This is the purchase amount for one item, shared by the opening, Debit and Credit
            /// selectors.
            /// </summary>
            internal double avzj(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                if (!taxFree)
                {
                    return x.Taxable;
                }
                // With taxFree the whole GTotal is used; otherwise only Taxable. Sales build their
                // tax-inclusive amount from their own parts in avzi instead.
                return x.GTotal;
            }

            /// <summary>
            /// Builds the service-sales line for one tax rate; g holds every TaxAgg at that rate,
            /// both before and inside the period.
            /// </summary>
            internal LargeQueryModel.TBSingle avzk(System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> g)
            {
                LargeQueryModel.TBSingle obj = new LargeQueryModel.TBSingle();
                // The rate is appended through double's culture-sensitive ToString, so the same
                // rate can give different AccIDs under different cultures; a key of 18 gives
                // "TaxService_18". The key is a double, so rates that differ by any fraction form
                // separate groups and separate lines.
                obj.AccID = "TaxService_" + g.Key;
                System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(21, 1);
                defaultInterpolatedStringHandler.AppendLiteral("Tax Service sale of ");
                defaultInterpolatedStringHandler.AppendFormatted<double>(g.Key);
                defaultInterpolatedStringHandler.AppendLiteral("%");
                obj.Name = defaultInterpolatedStringHandler.ToStringAndClear();
                // The service line uses subgroup 104 and the sale line uses 103, both under main
                // group 11.
                obj.MainGroupID = "11";
                obj.SubGroupID = "104";
                System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> source = g;
                Func<LargeQueryModel.TBSalesList.TaxAgg, bool> predicate;
                if ((predicate = serviceOpeningFilter) == null)
                {
                    predicate = (serviceOpeningFilter = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(ServiceIsBeforePeriod));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBSalesList.TaxAgg> filteredStock = System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(source, predicate);
                Func<LargeQueryModel.TBSalesList.TaxAgg, double> selector;
                if ((selector = serviceOpeningSelector) == null)
                {
                    selector = (serviceOpeningSelector = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, double>(ServiceSignedAmount));
                }
                // Opening is the negated sum of signed amounts dated before _fromDate, with sales
                // positive and returns negative. For example, a sale of 100 and a return of 30
                // before the period give -(100 - 30) = -70.
                obj.opening = -System.Linq.Enumerable.Sum<LargeQueryModel.TBSalesList.TaxAgg>(filteredStock, selector);
                System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> source2 = g;
                Func<LargeQueryModel.TBSalesList.TaxAgg, bool> predicate2;
                if ((predicate2 = serviceDebitFilter) == null)
                {
                    predicate2 = (serviceDebitFilter = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(ServiceIsInPeriodForDebit));
                }
                // Debit takes only in-period returns, and adds them unsigned through
                // ServiceDebitAmount; sales go to Credit below. For example, an in-period sale of
                // 200 and a return of 50 give Debit 50 and Credit 200.
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBSalesList.TaxAgg> filteredStock2 = System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(source2, predicate2), LargeQueryModel.ewz.avbq ?? (LargeQueryModel.ewz.avbq = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(LargeQueryModel.ewz.auwe.avol)));
                Func<LargeQueryModel.TBSalesList.TaxAgg, double> selector2;
                if ((selector2 = serviceDebitSelector) == null)
                {
                    selector2 = (serviceDebitSelector = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, double>(ServiceDebitAmount));
                }
                // Sum over an empty filter is 0, so a rate with only earlier entries still gets a
                // line with Debit and Credit of 0.
                obj.Debit = System.Linq.Enumerable.Sum<LargeQueryModel.TBSalesList.TaxAgg>(filteredStock2, selector2);
                System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> source3 = g;
                Func<LargeQueryModel.TBSalesList.TaxAgg, bool> predicate3;
                if ((predicate3 = serviceCreditFilter) == null)
                {
                    predicate3 = (serviceCreditFilter = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(ServiceIsInPeriodForCredit));
                }
                // Credit takes only in-period entries that are not returns.
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBSalesList.TaxAgg> filteredStock3 = System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(source3, predicate3), LargeQueryModel.ewz.avbr ?? (LargeQueryModel.ewz.avbr = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(LargeQueryModel.ewz.auwe.avom)));
                Func<LargeQueryModel.TBSalesList.TaxAgg, double> selector3;
                if ((selector3 = serviceCreditSelector) == null)
                {
                    selector3 = (serviceCreditSelector = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, double>(ServiceCreditAmount));
                }
                obj.Credit = System.Linq.Enumerable.Sum<LargeQueryModel.TBSalesList.TaxAgg>(filteredStock3, selector3);
                return obj;
            }

            internal bool ServiceIsBeforePeriod(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return x._date < this._fromDate;
            }

            internal double ServiceSignedAmount(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                // Returns count negative so they offset sales in the opening total.
                return this.avzi(x) * (x.IsReturn ? -1 : 1);
            }

            /// <summary>
            /// Both period ends are inclusive and are compared as full DateTime values. If
            /// _fromDate is after _toDate, nothing matches and the total is 0.
            /// </summary>
            internal bool ServiceIsInPeriodForDebit(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                if (x._date >= this._fromDate)
                {
                    return x._date <= this._toDate;
                }
                return false;
            }

            internal double ServiceDebitAmount(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return this.avzi(x);
            }

            internal bool ServiceIsInPeriodForCredit(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                if (x._date >= this._fromDate)
                {
                    return x._date <= this._toDate;
                }
                return false;
            }

            internal double ServiceCreditAmount(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return this.avzi(x);
            }

            /// <summary>
            /// This mirrors avzk for goods sales, with AccID prefix "TaxSale_" and subgroup 103.
            /// </summary>
            internal LargeQueryModel.TBSingle avzr(System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> g)
            {
                LargeQueryModel.TBSingle obj = new LargeQueryModel.TBSingle();
                obj.AccID = "TaxSale_" + g.Key;
                System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(13, 1);
                defaultInterpolatedStringHandler.AppendLiteral("Tax Sale of ");
                defaultInterpolatedStringHandler.AppendFormatted<double>(g.Key);
                defaultInterpolatedStringHandler.AppendLiteral("%");
                obj.Name = defaultInterpolatedStringHandler.ToStringAndClear();
                obj.MainGroupID = "11";
                obj.SubGroupID = "103";
                System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> source = g;
                Func<LargeQueryModel.TBSalesList.TaxAgg, bool> predicate;
                if ((predicate = saleOpeningFilter) == null)
                {
                    predicate = (saleOpeningFilter = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(SaleIsBeforePeriod));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBSalesList.TaxAgg> filteredStock = System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(source, predicate);
                Func<LargeQueryModel.TBSalesList.TaxAgg, double> selector;
                if ((selector = saleOpeningSelector) == null)
                {
                    selector = (saleOpeningSelector = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, double>(SaleSignedAmount));
                }
                // This uses the same sign rule as the service line. Sales before the period count
                // positive, returns count negative, and the total is negated, so net sales give a
                // negative opening.
                obj.opening = -System.Linq.Enumerable.Sum<LargeQueryModel.TBSalesList.TaxAgg>(filteredStock, selector);
                System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> source2 = g;
                Func<LargeQueryModel.TBSalesList.TaxAgg, bool> predicate2;
                if ((predicate2 = saleDebitFilter) == null)
                {
                    predicate2 = (saleDebitFilter = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(SaleIsInPeriodForDebit));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBSalesList.TaxAgg> filteredStock2 = System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(source2, predicate2), LargeQueryModel.ewz.avbu ?? (LargeQueryModel.ewz.avbu = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(LargeQueryModel.ewz.auwe.avop)));
                Func<LargeQueryModel.TBSalesList.TaxAgg, double> selector2;
                if ((selector2 = saleDebitSelector) == null)
                {
                    selector2 = (saleDebitSelector = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, double>(SaleDebitAmount));
                }
                obj.Debit = System.Linq.Enumerable.Sum<LargeQueryModel.TBSalesList.TaxAgg>(filteredStock2, selector2);
                System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> source3 = g;
                Func<LargeQueryModel.TBSalesList.TaxAgg, bool> predicate3;
                if ((predicate3 = saleCreditFilter) == null)
                {
                    predicate3 = (saleCreditFilter = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(SaleIsInPeriodForCredit));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBSalesList.TaxAgg> filteredStock3 = System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(source3, predicate3), LargeQueryModel.ewz.avbv ?? (LargeQueryModel.ewz.avbv = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(LargeQueryModel.ewz.auwe.avoq)));
                Func<LargeQueryModel.TBSalesList.TaxAgg, double> selector3;
                if ((selector3 = saleCreditSelector) == null)
                {
                    selector3 = (saleCreditSelector = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, double>(SaleCreditAmount));
                }
                obj.Credit = System.Linq.Enumerable.Sum<LargeQueryModel.TBSalesList.TaxAgg>(filteredStock3, selector3);
                return obj;
            }

            internal bool SaleIsBeforePeriod(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return x._date < this._fromDate;
            }

            internal double SaleSignedAmount(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return this.avzi(x) * (x.IsReturn ? -1 : 1);
            }

            internal bool SaleIsInPeriodForDebit(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                if (x._date >= this._fromDate)
                {
                    return x._date <= this._toDate;
                }
                return false;
            }

            internal double SaleDebitAmount(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return this.avzi(x);
            }

            internal bool SaleIsInPeriodForCredit(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                if (x._date >= this._fromDate)
                {
                    return x._date <= this._toDate;
                }
                return false;
            }

            internal double SaleCreditAmount(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return this.avzi(x);
            }

            /// <summary>
            /// Builds the purchase line for one tax rate from every item at that rate, of any mode.
            /// </summary>
            internal LargeQueryModel.TBSingle avzy(System.Linq.IGrouping<double, LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> g)
            {
                LargeQueryModel.TBSingle obj = new LargeQueryModel.TBSingle();
                obj.AccID = "TaxPurchase_" + g.Key;
                System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(17, 1);
                defaultInterpolatedStringHandler.AppendLiteral("Tax Purchase of ");
                defaultInterpolatedStringHandler.AppendFormatted<double>(g.Key);
                defaultInterpolatedStringHandler.AppendLiteral("%");
                obj.Name = defaultInterpolatedStringHandler.ToStringAndClear();
                obj.MainGroupID = "17";
                obj.SubGroupID = "176";
                System.Linq.IGrouping<double, LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> source = g;
                Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool> predicate;
                if ((predicate = purchaseOpeningFilter) == null)
                {
                    predicate = (purchaseOpeningFilter = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool>(PurchaseIsBeforePeriod));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> filteredStock = System.Linq.Enumerable.Where<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(source, predicate);
                Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double> selector;
                if ((selector = purchaseOpeningSelector) == null)
                {
                    selector = (purchaseOpeningSelector = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double>(PurchaseOpeningAmount));
                }
                // Unlike the sales lines, the purchase opening is not negated and ignores Mode.
                // Every item dated before _fromDate, returns included, adds its avzj amount as a
                // positive value.
                obj.opening = System.Linq.Enumerable.Sum<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(filteredStock, selector);
                System.Linq.IGrouping<double, LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> source2 = g;
                Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool> predicate2;
                if ((predicate2 = purchaseDebitFilter) == null)
                {
                    predicate2 = (purchaseDebitFilter = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool>(PurchaseIsInPeriodForDebit));
                }
                // Debit covers in-period Purchase and InterBranchPurchase items. In-period items
                // of any mode other than these and Return land in neither Debit nor Credit.
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> filteredStock2 = System.Linq.Enumerable.Where<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(System.Linq.Enumerable.Where<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(source2, predicate2), LargeQueryModel.ewz.avbz ?? (LargeQueryModel.ewz.avbz = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool>(LargeQueryModel.ewz.auwe.avou)));
                Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double> selector2;
                if ((selector2 = purchaseDebitSelector) == null)
                {
                    selector2 = (purchaseDebitSelector = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double>(PurchaseDebitAmount));
                }
                obj.Debit = System.Linq.Enumerable.Sum<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(filteredStock2, selector2);
                System.Linq.IGrouping<double, LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> source3 = g;
                Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool> predicate3;
                if ((predicate3 = purchaseCreditFilter) == null)
                {
                    predicate3 = (purchaseCreditFilter = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool>(PurchaseIsInPeriodForCredit));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> filteredStock3 = System.Linq.Enumerable.Where<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(System.Linq.Enumerable.Where<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(source3, predicate3), LargeQueryModel.ewz.avca ?? (LargeQueryModel.ewz.avca = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool>(LargeQueryModel.ewz.auwe.avov)));
                Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double> selector3;
                if ((selector3 = purchaseCreditSelector) == null)
                {
                    selector3 = (purchaseCreditSelector = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double>(PurchaseCreditAmount));
                }
                obj.Credit = System.Linq.Enumerable.Sum<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(filteredStock3, selector3);
                return obj;
            }

            internal bool PurchaseIsBeforePeriod(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                return x._date < this._fromDate;
            }

            internal double PurchaseOpeningAmount(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                return this.avzj(x);
            }

            internal bool PurchaseIsInPeriodForDebit(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                if (x._date >= this._fromDate)
                {
                    return x._date <= this._toDate;
                }
                return false;
            }

            internal double PurchaseDebitAmount(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                return this.avzj(x);
            }

            internal bool PurchaseIsInPeriodForCredit(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                if (x._date >= this._fromDate)
                {
                    return x._date <= this._toDate;
                }
                return false;
            }

            internal double PurchaseCreditAmount(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                // Returns are negated here, so Credit comes out negative when the amounts are
                // positive. For example, a return with Taxable 60 and taxFree false gives -60.
                return this.avzj(x) * -1.0;
            }

            /// <summary>
            /// Builds the incoming stock-transfer line for one tax rate. It has no in-or-out or
            /// local filter of its own, so g must already hold only the items meant for this line.
            /// </summary>
            internal LargeQueryModel.TBSingle awaf(System.Linq.IGrouping<double, LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem> g)
            {
                LargeQueryModel.TBSingle obj = new LargeQueryModel.TBSingle();
                obj.AccID = "TaxStockTransferIn_" + g.Key;
                System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(24, 2);
                defaultInterpolatedStringHandler.AppendLiteral("Stock Transfer (in) of ");
                // TaxType is written directly before the rate with no space between them.
                defaultInterpolatedStringHandler.AppendFormatted(PelbevanPref._govRules.TaxType);
                defaultInterpolatedStringHandler.AppendFormatted<double>(g.Key);
                defaultInterpolatedStringHandler.AppendLiteral("%");
                obj.Name = defaultInterpolatedStringHandler.ToStringAndClear();
                // Incoming transfers share the purchase tax groups 17 and 176.
                obj.MainGroupID = "17";
                obj.SubGroupID = "176";
                System.Linq.IGrouping<double, LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem> source = g;
                Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool> predicate;
                if ((predicate = transferOpeningFilter) == null)
                {
                    predicate = (transferOpeningFilter = new System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool>(TransferIsBeforePeriod));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem> source2 = System.Linq.Enumerable.Where<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem>(source, predicate);
                // Transfers are valued as bp times Qty and ignore taxFree. For example, bp 40 and
                // Qty 3 add 120.
                obj.opening = System.Linq.Enumerable.Sum<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem>(source2, LargeQueryModel.ewz.avce ?? (LargeQueryModel.ewz.avce = new System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, double>(LargeQueryModel.ewz.auwe.avoz)));
                System.Linq.IGrouping<double, LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem> source3 = g;
                Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool> predicate2;
                if ((predicate2 = transferDebitFilter) == null)
                {
                    predicate2 = (transferDebitFilter = new System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool>(TransferIsInPeriod));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem> source4 = System.Linq.Enumerable.Where<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem>(source3, predicate2);
                // Only opening and Debit are set here; Credit keeps whatever value TBSingle starts
                // with.
                obj.Debit = System.Linq.Enumerable.Sum<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem>(source4, LargeQueryModel.ewz.avcf ?? (LargeQueryModel.ewz.avcf = new System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, double>(LargeQueryModel.ewz.auwe.avpa)));
                return obj;
            }

            internal bool TransferIsBeforePeriod(LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem x)
            {
                return x._date < this._fromDate;
            }

            internal bool TransferIsInPeriod(LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem x)
            {
                if (x._date >= this._fromDate)
                {
                    return x._date <= this._toDate;
                }
                return false;
            }
        }

        private sealed partial class ewz
        {
            /// <summary>
            /// This is a single shared instance whose methods use no instance state. That lets the
            /// delegates built from them be cached in static fields and shared by all callers.
            /// </summary>
            public static readonly LargeQueryModel.ewz auwe = new LargeQueryModel.ewz();

            public ewz()
            {
            }

            internal System.Collections.Generic.IEnumerable<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> avnx(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice x)
            {
                return x.Data;
            }

            internal bool avny(LargeQueryModel.TransferRow x)
            {
                // Keeps only rows whose Local is false.
                return !x.Local;
            }

            internal bool avnz(LargeQueryModel.TBStockTransferList.TBStockTransfer x)
            {
                // Keeps only transfers whose IsLocalTransfer is false.
                return !x.IsLocalTransfer;
            }

            internal System.Collections.Generic.IEnumerable<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem> avoa(LargeQueryModel.TBStockTransferList.TBStockTransfer x)
            {
                return x.Data;
            }

            internal bool avol(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return x.IsReturn;
            }

            internal bool avom(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return !x.IsReturn;
            }

            internal bool avop(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return x.IsReturn;
            }

            internal bool avoq(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return !x.IsReturn;
            }

            /// <summary>
            /// This returns true for Purchase and InterBranchPurchase; every other mode, Return
            /// included, gives false.
            /// </summary>
            internal bool avou(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                if (x.Mode != ZendeRix.Constants.PurchaseMode.Purchase)
                {
                    return x.Mode == ZendeRix.Constants.PurchaseMode.InterBranchPurchase;
                }
                return true;
            }

            internal bool avov(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                // This matches only Return, so avou and avov never both accept the same item.
                return x.Mode == ZendeRix.Constants.PurchaseMode.Return;
            }

            /// <summary>
            /// The transfer value is bp times Qty; for example, bp 40 and Qty 3 give 120.
            /// </summary>
            internal double avoz(LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem x)
            {
                return x.bp * x.Qty;
            }

            internal double avpa(LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem x)
            {
                return x.bp * x.Qty;
            }

            internal double avpe(LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem x)
            {
                return x.bp * x.Qty;
            }

            internal double avpf(LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem x)
            {
                return x.bp * x.Qty;
            }
        }
    }
}
