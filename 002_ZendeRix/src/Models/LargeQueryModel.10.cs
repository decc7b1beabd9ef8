/*
 * Appends derived trial-balance rows (TBSingle) to WholeTrialBal, one row per tax rate or per kind
 * of charge, built from the sales, purchase, stock-transfer, opening-stock and inter-outlet data
 * this model already holds. Each row's opening sums records dated before the range, while Debit
 * and Credit sum records inside it; returns are either kept on the opposite side or netted through
 * a sign flip. Tax rows come from LINQ groupings by rate, and their AccID is built from the rate,
 * so the same rate from different sources can yield equal ids. The method only adds rows and never
 * clears the list, so running it twice on the same list adds every row twice.
 */
using ZendeRix.Constants;
using System;
using System.ComponentModel;
using System.Linq;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
        /// <summary>
        /// _fromDate and _toDate bound the period inclusively on both ends, comparing full DateTime
        /// values, so a _toDate at midnight leaves out later entries on that day; anything dated
        /// after _toDate is counted in no opening, Debit or Credit figure.
        /// </summary>
        private void CreateVirtualAcc(DateTime _fromDate, DateTime _toDate)
        {
            CheckTaxType();
            bool taxFree = IsTaxFree;
            // Service-class aggregates are grouped by TaxPer and the key is cast to int in the id,
            // so 18 gives SalesTaxService_18_999 and 12.5 gives SalesTaxService_12_999; rates 12
            // and 12.5 would therefore produce two rows with the same id. Opening adds only CGST
            // and SGST, and IGST on the aggregates is not summed here.
            WholeTrialBal.AddRange(tbSales.TaxAggregates.Where(x => x.IsServiceClass).GroupBy(x => x.TaxPer).Select(x => new TBSingle()
            {
               AccID = "SalesTaxService_" + (int)x.Key + "_999",
               Name = "Sales CGST+SGST Service" + x.Key,
               MainGroupID = "13",
               SubGroupID = "119",
               opening = x.Sum(y => y.CGST) + x.Sum(y => y.SGST)
            }).ToList());
            // Same build for non-service aggregates under the SalesTax_ prefix, which the outward
            // stock-transfer rows below also use, so a rate of 18 can appear in both with the id
            // SalesTax_18_999.
            WholeTrialBal.AddRange(tbSales.TaxAggregates.Where(x => !x.IsServiceClass).GroupBy(x => x.TaxPer).Select(x => new TBSingle()
            {
                AccID = "SalesTax_" + (int)x.Key + "_999",
                Name = "Sales CGST+SGST Intrastate " + x.Key,
                MainGroupID = "13",
                SubGroupID = "119",
                opening = x.Sum(y => y.CGST) + x.Sum(y => y.SGST)
            }).ToList());
            // Purchase, InterBranchPurchase and Return invoices are flattened to their line items
            // and summed together by rate with no sign change between modes; the int cast on the
            // rate works as in the sales tax rows.
            WholeTrialBal.AddRange(tbPurchases.PurchaseData.Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase || x.InvType == PurchaseMode.Return).SelectMany(x => x.Data).GroupBy(x => x.TaxPer).Select(x => new TBSingle()
            {
                AccID = "PurchTax_" + (int)x.Key + "_999",
                Name = "Purchase CGST+SGST " + x.Key,
                MainGroupID = "16",
                SubGroupID = "170",
                opening = x.Sum(y => y.CGST) + x.Sum(y => y.SGST)
            }).ToList());
            // Tax is rate% of amount: amt 1000 at tax 18 gives 1000 * 18 * 0.01 = 180.
            // The id takes the key uncast, so a rate of 12.5 gives
            // PurchTax_12.5_999. It shares the PurchTax_ pattern with the purchase lines, so one
            // rate can appear under two entries with the same AccID.
            WholeTrialBal.AddRange(tbStockTransfer.StockTransferData.Where(x => x.IsStockIn && !x.IsLocalTransfer).SelectMany(x => x.Data).GroupBy(x => x.tax).Select(x => new TBSingle()
            {
                AccID = "PurchTax_" + x.Key + "_999",
                Name = "Inward Stock Transfer Tax" + x.Key,
                MainGroupID = "17",
                SubGroupID = "176",
                opening = x.Sum(y => y.amt * y.tax * 0.01)
            }).ToList());
            // Outward non-local transfers mirror the inward rows but are negated: amt 1000 at tax
            // 5 gives 1000 * 5 * 0.01 = 50, stored as opening -50. A whole rate such as 18 prints
            // as 18 uncast, matching the intrastate sales id for that rate.
            WholeTrialBal.AddRange(tbStockTransfer.StockTransferData.Where(x => !x.IsStockIn && !x.IsLocalTransfer).SelectMany(x => x.Data).GroupBy(x => x.tax).Select(x => new TBSingle()
            {
                AccID = "SalesTax_" + x.Key + "_999",
                Name = "Outward Stock Transfer Tax" + x.Key,
                MainGroupID = "13",
                SubGroupID = "119",
                opening = x.Sum(y => y.amt * y.tax * 0.01) * -1
            }).ToList());
            // Opening stock carries only an opening value, the BuyingTotal sum over
            // TrialBalStockOpening, with no period movement; an empty collection gives 0.
            WholeTrialBal.Add(new TBSingle()
            {
                AccID = "OpenStock_999",
                Name = "Opening Stock",
                MainGroupID = "2",
                SubGroupID = "7",
                opening = TrialBalStockOpening.Sum(x => x.BuyingTotal)
            });
            // With no inter-outlet transfers, none of the three outlet rows is added at all,
            // rather than rows holding zeros.
            if (InterOutletTransfers.Count > 0)
            {
                // Transfers before _fromDate go to the opening figures and those between _fromDate
                // and _toDate inclusive go to the period figures.
                double stockin = InterOutletTransfers.Where(x => x.IsStockIn && x.When < _fromDate).Sum(x => x.Total);
                double stockout = InterOutletTransfers.Where(x => !x.IsStockIn && x.When < _fromDate).Sum(x => x.Total);
                double inwardTransfer = InterOutletTransfers.Where(x => x.IsStockIn && x.When >= _fromDate && x.When <= _toDate).Sum(x => x.Total);
                double outwardTransfer = InterOutletTransfers.Where(x => !x.IsStockIn && x.When >= _fromDate && x.When <= _toDate).Sum(x => x.Total);

                // Received stock: prior receipts become the opening and period receipts become the
                // Debit.
                WholeTrialBal.Add(new TBSingle()
                {
                    AccID = "OutletStockIn_999",
                    Name = "Stock received from other outlets",
                    MainGroupID = "17",
                    SubGroupID = "176",
                    opening = stockin,
                    Debit = inwardTransfer
                });

                // Sent stock: prior dispatches become a negative opening and period dispatches
                // become the Credit, so this row and the one above carry opposite signs.
                WholeTrialBal.Add(new TBSingle()
                {
                    AccID = "OutletStockOut_999",
                    Name = "Stock sent to other outlets",
                    MainGroupID = "17",
                    SubGroupID = "176",
                    opening = -1 * stockout,
                    Credit = outwardTransfer
                });

                // The net of the four sums picks the group for the balancing row: stockout 500,
                // stockin 200, outward 300 and inward 100 give 500 - 200 + 300 - 100 = 500, which
                // is positive; a net of exactly 0 also counts as positive.
                bool positive = stockout - stockin + outwardTransfer - inwardTransfer >= 0;
                // The balancing row takes the opposite sides of the two rows above, with Debit
                // from outward, Credit from inward and opening as stockout - stockin, so the
                // openings of the three rows sum to zero and their Debits equal their Credits.
                WholeTrialBal.Add(new TBSingle()
                {
                    AccID = "OutletStockAcc_999",
                    Name = "Inter-outlet stock account",
                    MainGroupID = positive ? "2" : "8",
                    SubGroupID = positive ? "12" : "61",
                    opening = stockout - stockin,
                    Debit = outwardTransfer,
                    Credit = inwardTransfer
                });
            }
            // Pay-later walk-in: Debit sums every in-range invoice, returns included, and Credit
            // negates the in-range return sum, so a return stored as -200 adds -200 to Debit and
            // 200 to Credit.
            WholeTrialBal.Add(new TBSingle()
            {
                AccID = "PayLaterWalkIn_999",
                Name = "PayLater Customer",
                MainGroupID = "1",
                SubGroupID = "1",
                opening = tbSales.AllInvoices.Where(x => x.Date < _fromDate).Sum(y => y.PayLaterWalkIn),
                Debit = tbSales.AllInvoices.Where(x => x.Date >= _fromDate && x.Date <= _toDate).Sum(y => y.PayLaterWalkIn),
                Credit = -1 * tbSales.AllInvoices.Where(x => x.Date >= _fromDate && x.Date <= _toDate && x.IsReturn).Sum(y => y.PayLaterWalkIn)
            });
            // Opening nets pre-range shipping with returns flipped and then negates the result:
            // sales of 100 and a return of 30 give -(100 - 30) = -70. In range, Credit takes
            // returns and Debit takes only IsDirectBilling invoices, so other non-return invoices
            // add no period shipping.
            WholeTrialBal.Add(new TBSingle()
            {
                AccID = "ShippingChargesSales_999",
                Name = "Shipping/Freight/Delivery charges on sales",
                MainGroupID = "13",
                SubGroupID = "119",
                opening = -1 * tbSales.AllInvoices.Where(x => x.Date < _fromDate).Sum(y => y.Shipping * (y.IsReturn ? -1 : 1)),
                Credit = tbSales.AllInvoices.Where(x => x.Date >= _fromDate && x.Date <= _toDate && x.IsReturn).Sum(y => y.Shipping),
                Debit = tbSales.AllInvoices.Where(x => x.Date >= _fromDate && x.Date <= _toDate && x.IsDirectBilling).Sum(y => y.Shipping)
            });
            // Packing charges follow the shipping pattern exactly, including the IsDirectBilling
            // filter on Debit.
            WholeTrialBal.Add(new TBSingle()
            {
                AccID = "PackingChargesSales_999",
                Name = "Packing charges on sales",
                MainGroupID = "13",
                SubGroupID = "119",
                opening = -1 * tbSales.AllInvoices.Where(x => x.Date < _fromDate).Sum(y => y.PackingCharge * (y.IsReturn ? -1 : 1)),
                Credit = tbSales.AllInvoices.Where(x => x.Date >= _fromDate && x.Date <= _toDate && x.IsReturn).Sum(y => y.PackingCharge),
                Debit = tbSales.AllInvoices.Where(x => x.Date >= _fromDate && x.Date <= _toDate && x.IsDirectBilling).Sum(y => y.PackingCharge)
            });
            // Unlike the other sales charge rows, the discount opening is not negated: discounts
            // of 50 and a returned 10 give 40. Period discounts go to Debit and returned ones go
            // to Credit.
            WholeTrialBal.Add(new TBSingle()
            {
                AccID = "DiscountAllowedSales_999",
                Name = "Discount allowed on sales",
                MainGroupID = "14",
                SubGroupID = "143",
                opening = tbSales.AllInvoices.Where(x => x.Date < _fromDate).Sum(y => y.TotalDiscount * (y.IsReturn ? -1 : 1)),
                Debit = tbSales.AllInvoices.Where(x => x.Date >= _fromDate && x.Date <= _toDate && !x.IsReturn).Sum(y => y.TotalDiscount),
                Credit = tbSales.AllInvoices.Where(x => x.Date >= _fromDate && x.Date <= _toDate && x.IsReturn).Sum(y => y.TotalDiscount)
            });
            // Card fee uses the negated, shipping-style opening, but its Debit takes every
            // in-range non-return invoice rather than only direct billing.
            WholeTrialBal.Add(new TBSingle()
            {
                AccID = "CardFee_999",
                Name = "Credit/Debit fee on sales",
                MainGroupID = "13",
                SubGroupID = "119",
                opening = -1 * tbSales.AllInvoices.Where(x => x.Date < _fromDate).Sum(y => y.CardFee * (y.IsReturn ? -1 : 1)),
                Credit = tbSales.AllInvoices.Where(x => x.Date >= _fromDate && x.Date <= _toDate && x.IsReturn).Sum(y => y.CardFee),
                Debit = tbSales.AllInvoices.Where(x => x.Date >= _fromDate && x.Date <= _toDate && !x.IsReturn).Sum(y => y.CardFee)
            });
            // The purchase shipping opening nets returns without negation, so 80 on purchases and
            // 20 on returns gives 60. Period purchases go to Debit and period returns go to
            // Credit.
            WholeTrialBal.Add(new TBSingle()
            {
                AccID = "ShippingChargesPurchase_999",
                Name = "Shipping/Freight/Delivery charges on purchase",
                MainGroupID = "16",
                SubGroupID = "170",
                opening = tbPurchases.PurchaseData.Where(x => x.Date < _fromDate).Sum(y => y.Shipping * (y.IsReturn ? -1 : 1)),
                Debit = tbPurchases.PurchaseData.Where(x => x.Date >= _fromDate && x.Date <= _toDate && !x.IsReturn).Sum(y => y.Shipping),
                Credit = tbPurchases.PurchaseData.Where(x => x.Date >= _fromDate && x.Date <= _toDate && x.IsReturn).Sum(y => y.Shipping)
            });
            // Additional charges are summed with no return sign flip and have no Credit side, so
            // in-range return charges appear nowhere in this row.
            WholeTrialBal.Add(new TBSingle()
            {
                AccID = "AdditionalChargesPurchase_999",
                Name = "Additional charges on purchase",
                MainGroupID = "15",
                SubGroupID = "168",
                opening = tbPurchases.PurchaseData.Where(x => x.Date < _fromDate).Sum(y => y.Additional),
                Debit = tbPurchases.PurchaseData.Where(x => x.Date >= _fromDate && x.Date <= _toDate && !x.IsReturn).Sum(y => y.Additional)
            });
            // TCS sums all purchase records regardless of return status, for both the opening and
            // the Debit.
            WholeTrialBal.Add(new TBSingle()
            {
                AccID = "PurchaseTCS_999",
                Name = "TCS on purchase",
                MainGroupID = "2",
                SubGroupID = "12",
                opening = tbPurchases.PurchaseData.Where(x => x.Date < _fromDate).Sum(y => y.TCSAmt),
                Debit = tbPurchases.PurchaseData.Where(x => x.Date >= _fromDate && x.Date <= _toDate).Sum(y => y.TCSAmt)
            });
            // TDS mirrors TCS on the other side, with a negated opening and a period Credit, again
            // over all records.
            WholeTrialBal.Add(new TBSingle()
            {
                AccID = "PurchaseTDS_999",
                Name = "TDS on purchase",
                MainGroupID = "8",
                SubGroupID = "52",
                opening = -1 * tbPurchases.PurchaseData.Where(x => x.Date < _fromDate).Sum(y => y.TDSAmt),
                Credit = tbPurchases.PurchaseData.Where(x => x.Date >= _fromDate && x.Date <= _toDate).Sum(y => y.TDSAmt)
            });
            // Purchase discount reverses the sales discount sides: the netted pre-range amount is
            // negated as the opening, purchases go to Credit and returns go to Debit, so 60 on
            // purchases and 15 on returns opens at -45.
            WholeTrialBal.Add(new TBSingle()
            {
                AccID = "DiscountPurchase_999",
                Name = "Discount on purchase",
                MainGroupID = "12",
                SubGroupID = "110",
                opening = -1 * tbPurchases.PurchaseData.Where(x => x.Date < _fromDate).Sum(y => y.DiscAmt * (y.IsReturn ? -1 : 1)),
                Credit = tbPurchases.PurchaseData.Where(x => x.Date >= _fromDate && x.Date <= _toDate && !x.IsReturn).Sum(y => y.DiscAmt),
                Debit = tbPurchases.PurchaseData.Where(x => x.Date >= _fromDate && x.Date <= _toDate && x.IsReturn).Sum(y => y.DiscAmt)
            });
            // Period round-off is netted before it is split, so only one side is ever nonzero:
            // purchases of 0.40 and a return of 0.10 give a Debit of 0.30, while a net of -0.50
            // gives a Credit of 0.50 and a Debit of 0.
            double netPurRO = tbPurchases.PurchaseData.Where(x => x.Date >= _fromDate && x.Date <= _toDate).Sum(y => y.RoundOff * (y.IsReturn ? -1 : 1));
            // The opening uses the same signed netting over records dated before _fromDate, but it
            // is kept as a single signed value rather than split into sides.
            WholeTrialBal.Add(new TBSingle()
            {
                AccID = "PurchaseRoundoff_999",
                Name = "Purchase Roundoff",
                MainGroupID = "15",
                SubGroupID = "165",
                opening = tbPurchases.PurchaseData.Where(x => x.Date < _fromDate).Sum(y => y.RoundOff * (y.IsReturn ? -1 : 1)),
                Debit = netPurRO > 0 ? netPurRO : 0,
                Credit = netPurRO < 0 ? netPurRO * -1 : 0
            });
            if (PelbevanPref._govRules.TaxType == "GST")
            {
                tbSales.TaxAggregates.Where(x => x.IGST != 0 && !x.IsReturn).GroupBy(x => x.IGST).All(z => WholeTrialBal.Any(x => x.AccID == "SalesTax_" + (int)(z.Key * 2) + "_999"));
                tbPurchases.PurchaseData.Where(x => x.InvType == PurchaseMode.Return).SelectMany(x => x.Data).Where(x => x.IGST != 0).GroupBy(x => x.IGST).All(z => WholeTrialBal.Any(x => x.AccID == "PurchTax_" + (int)(z.Key * 2) + "_999"));
                tbSales.TaxAggregates.Where(x => x.CGST != 0 && !x.IsReturn).GroupBy(x => x.CGST).All(z => WholeTrialBal.Any(x => x.AccID == "SalesTax_" + (int)(z.Key * 2) + "_999"));
                tbPurchases.PurchaseData.Where(x => x.InvType == PurchaseMode.Return).SelectMany(x => x.Data).Where(x => x.CGST != 0).GroupBy(x => x.CGST).All(z => WholeTrialBal.Any(x => x.AccID == "PurchTax_" + (int)(z.Key * 2) + "_999"));
                tbSales.TaxAggregates.Where(x => x.SGST != 0 && !x.IsReturn).GroupBy(x => x.SGST).All(z => WholeTrialBal.Any(x => x.AccID == "SalesTax_" + (int)(z.Key * 2) + "_999"));
                tbPurchases.PurchaseData.Where(x => x.InvType == PurchaseMode.Return).SelectMany(x => x.Data).Where(x => x.SGST != 0).GroupBy(x => x.SGST).All(z => WholeTrialBal.Any(x => x.AccID == "PurchTax_" + (int)(z.Key * 2) + "_999"));
                tbSales.TaxAggregates.Where(x => x.IGST != 0 && x.IsReturn).GroupBy(x => x.IGST).All(z => WholeTrialBal.Any(x => x.AccID == "SalesTax_" + (int)(z.Key * 2) + "_999"));
                tbPurchases.PurchaseData.Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase).SelectMany(x => x.Data).Where(x => x.IGST != 0).GroupBy(x => x.IGST).All(z => WholeTrialBal.Any(x => x.AccID == "PurchTax_" + (int)(z.Key * 2) + "_999"));
                tbSales.TaxAggregates.Where(x => x.CGST != 0 && x.IsReturn).GroupBy(x => x.CGST).All(z => WholeTrialBal.Any(x => x.AccID == "SalesTax_" + (int)(z.Key * 2) + "_999"));
                tbPurchases.PurchaseData.Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase).SelectMany(x => x.Data).Where(x => x.CGST != 0).GroupBy(x => x.CGST).All(z => WholeTrialBal.Any(x => x.AccID == "PurchTax_" + (int)(z.Key * 2) + "_999"));
                tbSales.TaxAggregates.Where(x => x.SGST != 0 && x.IsReturn).GroupBy(x => x.SGST).All(z => WholeTrialBal.Any(x => x.AccID == "SalesTax_" + (int)(z.Key * 2) + "_999"));
                tbPurchases.PurchaseData.Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase).SelectMany(x => x.Data).Where(x => x.SGST != 0).GroupBy(x => x.SGST).All(z => WholeTrialBal.Any(x => x.AccID == "PurchTax_" + (int)(z.Key * 2) + "_999"));
            }
            else if (PelbevanPref._govRules.TaxType == "VAT")
            {
                tbSales.TaxAggregates.Where(x => x.TaxPer != 0 && !x.IsReturn).GroupBy(x => x.TaxPer).All(z => WholeTrialBal.Any(x => x.AccID == "SalesTax_" + (int)z.Key + "_999"));
                tbPurchases.PurchaseData.Where(x => x.InvType == PurchaseMode.Return).SelectMany(x => x.Data).Where(x => x.TaxPer != 0).GroupBy(x => x.TaxPer).All(z => WholeTrialBal.Any(x => x.AccID == "PurchTax_" + (int)z.Key + "_999"));
                tbSales.TaxAggregates.Where(x => x.TaxPer != 0 && x.IsReturn).GroupBy(x => x.TaxPer).All(z => WholeTrialBal.Any(x => x.AccID == "SalesTax_" + (int)z.Key + "_999"));
                tbPurchases.PurchaseData.Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase).SelectMany(x => x.Data).Where(x => x.TaxPer != 0).GroupBy(x => x.TaxPer).All(z => WholeTrialBal.Any(x => x.AccID == "PurchTax_" + (int)z.Key + "_999"));
            }
            if (taxFree) { return; }
            tbSales.TaxAggregates.Where(x => x.Cess != 0 && !x.IsReturn).GroupBy(x => x.Cess).All(z => WholeTrialBal.Any(x => x.AccID == "SalesCess_" + (int)z.Key + "_999"));
            tbPurchases.PurchaseData.Where(x => x.InvType == PurchaseMode.Return).SelectMany(x => x.Data).Where(x => x.Cess != 0).GroupBy(x => x.Cess).All(z => WholeTrialBal.Any(x => x.AccID == "PurchCess_" + (int)z.Key + "_999"));
            tbSales.TaxAggregates.Where(x => x.Cess != 0 && x.IsReturn).GroupBy(x => x.Cess).All(z => WholeTrialBal.Any(x => x.AccID == "SalesCess_" + (int)z.Key + "_999"));
            tbPurchases.PurchaseData.Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase).SelectMany(x => x.Data).Where(x => x.Cess != 0).GroupBy(x => x.Cess).All(z => WholeTrialBal.Any(x => x.AccID == "PurchCess_" + (int)z.Key + "_999"));
        }
    }
}
