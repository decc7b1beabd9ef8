/*
 * Builds derived trial-balance rows for one period from the sales, purchase, stock-transfer and
 * opening-stock data held on LargeQueryModel. CreateVirtualAcc first appends new TBSingle rows to
 * WholeTrialBal. These hold taxable turnover per tax rate, stock transfers per rate, opening
 * stock, header-level charges and round-off. It then walks sales and purchase line items again and
 * adds their tax amounts onto tax rows found by AccID in _tbIndex or WholeTrialBal, choosing the
 * GST or VAT rows by PelbevanPref._govRules.TaxType and always processing cess. Amounts dated
 * before _fromDate go to opening, amounts from _fromDate through _toDate inclusive go to Debit or
 * Credit, and later dates are ignored.
 */
using System;
using System.ComponentModel;
using System.Linq; 
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix;
using ZendeRix.Constants;

namespace ZendeRix.Models {
    public partial class LargeQueryModel : INotifyPropertyChanged { 

        
      
     
    #region TrialBalSyncRoundOffAndOpeningFields 
    /// <summary>
    /// tbSales, tbPurchases, tbStockTransfer, TrialBalStockOpening, WholeTrialBal and _tbIndex must
    /// already be populated. Nothing is cleared here, so a second call for the same data appends
    /// another full set of rows and adds the tax amounts again onto the matched rows. Bounds
    /// compare full DateTime values, so a line timed 15:00 on _toDate's day is excluded when
    /// _toDate is midnight. The first block groups service, Rental, Subscription and package sales
    /// lines by TaxPer. Its opening nets earlier Taxable with returns negative, so 1000 sold and
    /// 200 returned gives 800.
    /// </summary>
    private void CreateVirtualAcc(DateTime _fromDate, DateTime _toDate) {
        //Sales
        WholeTrialBal.AddRange(tbSales.SalesData
            .SelectMany(x => x.Data)
            .Where(x => (ItemsTypeHelper.IsServiceType(x.salesitems_more.porc) || x.salesitems_more.porc == ItemsType.Rental || x.salesitems_more.porc == ItemsType.Subscription || x.salesitems_more.porc == ItemsType.package))
            .GroupBy(x => x.TaxPer)
            .Select(g => new TBSingle {
                AccID = "TaxService_" + g.Key.ToString(),
                Name = $"Tax Service sale of {g.Key}%",
                MainGroupID = "11",
                SubGroupID = "104",
                opening = g.Where(x => x._date < _fromDate) 
                    .Sum(x => x.Taxable * (x.IsReturn ? -1 : 1)), 
                    
                Debit = g
                    .Where(x => x._date >= _fromDate && x._date <= _toDate)
                    .Where(x => x.IsReturn)
                    .Sum(x => x.Taxable),
                Credit = g
                    .Where(x => x._date >= _fromDate && x._date <= _toDate)
                    .Where(x => !x.IsReturn)
                    .Sum(x => x.Taxable)
            })
            .ToList());
        // Every sales line that fails the service test above lands here, so each line counts in
        // exactly one of the two row sets, with subgroup 103 instead of 104 and the same opening,
        // Debit and Credit rules. The purchase rows after this pick invoices by InvType but split
        // period amounts by each line's Mode. Purchase and InterBranchPurchase Taxable is debited,
        // while Return Taxable is multiplied by −1 into Credit, so a 300 return gives Credit −300.
        // Opening sums earlier Taxable with no sign.
        WholeTrialBal.AddRange(tbSales.SalesData
            .SelectMany(x => x.Data)
            .Where(x => !(ItemsTypeHelper.IsServiceType(x.salesitems_more.porc) || x.salesitems_more.porc == ItemsType.Rental || x.salesitems_more.porc == ItemsType.Subscription || x.salesitems_more.porc == ItemsType.package))

            .GroupBy(x => x.TaxPer)
            .Select(g => new TBSingle {
                AccID = "TaxSale_" + g.Key.ToString(),
                Name = $"Tax Sale of {g.Key}%",
                MainGroupID = "11",
                SubGroupID = "103",
                opening = g.Where(x => x._date < _fromDate) 
                    .Sum(x => x.Taxable * (x.IsReturn ? -1 : 1)), 
                    
                Debit = g
                    .Where(x => x._date >= _fromDate && x._date <= _toDate)
                    .Where(x => x.IsReturn)
                    .Sum(x => x.Taxable),
                Credit = g
                    .Where(x => x._date >= _fromDate && x._date <= _toDate)
                    .Where(x => !x.IsReturn)
                    .Sum(x => x.Taxable)
            })
            .ToList());

            //purchase

            WholeTrialBal.AddRange(
            tbPurchases.PurchaseData
                .Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase || x.InvType == PurchaseMode.Return)
                .SelectMany(x => x.Data)
                .GroupBy(x => x.TaxPer)
                .Select(g => new TBSingle {
                    AccID = "TaxPurchase_" + g.Key.ToString(),
                    Name = $"Tax Purchase of {g.Key}%",
                    MainGroupID = "17",
                    SubGroupID = "176",
                    opening = g.Where(x => x._date < _fromDate) 
                        .Sum(x => x.Taxable), 
                    
                    Debit = g
                        .Where(x => x._date >= _fromDate && x._date <= _toDate)
                        .Where(x => x.Mode == PurchaseMode.Purchase || x.Mode == PurchaseMode.InterBranchPurchase)
                        .Sum(x => x.Taxable),
                    Credit = g
                        .Where(x => x._date >= _fromDate && x._date <= _toDate)
                        .Where(x => x.Mode == PurchaseMode.Return)
                        .Sum(x => x.Taxable * -1)
                })
                .ToList());
             //stock transfer
            WholeTrialBal.AddRange(
                tbStockTransfer.StockTransferData
                    .Where(x =>  x.IsStockIn &&
                    x.IsLocalTransfer == false)
                    .SelectMany(x => x.Data)
                    .GroupBy(x => x.tax)
                    .Select(g => new TBSingle {
                        AccID = "TaxStockTransferIn_" + g.Key.ToString(),
                        Name = $"Stock Transfer (in) of {PelbevanPref._govRules.TaxType}{g.Key}%",
                        MainGroupID = "17",
                        SubGroupID = "176",
                        opening = g.Where(x => x._date < _fromDate) 
                            .Sum(x => x.bp * x.Qty), 
                        //dc stock in => lc purchase rate
                        Debit = g
                            .Where(x => x._date >= _fromDate && x._date <= _toDate)
                            .Sum(x => x.bp * x.Qty),
                    }).ToList()
            );
            // Only non-local transfers count, grouped by the line's tax rate and valued at bp ×
            // Qty, so 10 units at 25 give 250. The stock-in rows above debit in-period value under
            // 17/176 alongside purchases. These stock-out rows credit it under 11/103 alongside
            // taxable sales, and neither sets the other side. Opening adds earlier value without
            // sign in both directions. The row name embeds the configured TaxType text before the
            // rate.
            WholeTrialBal.AddRange(
                tbStockTransfer.StockTransferData
                    .Where(x =>  !x.IsStockIn &&
                    x.IsLocalTransfer == false)
                    .SelectMany(x => x.Data)
                    .GroupBy(x => x.tax)
                    .Select(g => new TBSingle {
                        AccID = "TaxStockTransferOut_" + g.Key.ToString(),
                        Name = $"Stock Transfer (out) of {PelbevanPref._govRules.TaxType}{g.Key}%",
                        MainGroupID = "11",
                        SubGroupID = "103",
                        opening = g.Where(x => x._date < _fromDate) 
                            .Sum(x => x.bp * x.Qty), 
                        Credit = g
                            .Where(x => x._date >= _fromDate && x._date <= _toDate)
                            .Sum(x => x.bp * x.Qty),
                    }).ToList()
            );

            //OpenStock
            WholeTrialBal.Add(new TBSingle() {
                AccID = "OpenStock_999",
                Name = "Opening Stock",
                MainGroupID = "2",
                SubGroupID = "7",
                opening = TrialBalStockOpening.Sum(x => x.BuyingTotal),
                
            });

                // The Opening Stock row just above carries only an opening, the BuyingTotal sum of
                // TrialBalStockOpening, and no period movement. From here the sales charge rows
                // read the invoice headers in SalesData rather than their line items, and include
                // every header whether or not it is a return. Shipping is credited under 13/119.
                WholeTrialBal.Add(new TBSingle() {
                    AccID = "ShippingChargesSales_999", 
                    Name = "Shipping/Freight/Delivery charges on sales", 
                    MainGroupID = "13",
                    SubGroupID = "119",

                    opening = tbSales.SalesData.Where(x => x._date < _fromDate).Sum(x => x.Shipping),
                    Credit = tbSales.SalesData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.Shipping),
                });
                

                // Packing charges use the same header date split and the same 13/119 group as
                // shipping, giving two separate rows in one subgroup.
                WholeTrialBal.Add(new TBSingle() {
                    AccID = "PackingChargesSales_999", 
                    Name = "Packing charges on sales", 
                    MainGroupID = "13",
                    SubGroupID = "119",

                    opening = tbSales.SalesData.Where(x => x._date < _fromDate).Sum(x => x.PackingCharge),
                    Credit = tbSales.SalesData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.PackingCharge),
                });
                
                // Discount goes on the other side from the sales charges: in-period TotalDiscount
                // is debited under 14/143, while earlier discount still accumulates into opening
                // as a positive sum.
                WholeTrialBal.Add(new TBSingle() {
                    AccID = "DiscountAllowedSales_999", 
                    Name = "Discount allowed on sales", 
                    MainGroupID = "14",
                    SubGroupID = "143",

                    opening = tbSales.SalesData.Where(x => x._date < _fromDate).Sum(x => x.TotalDiscount),
                    Debit = tbSales.SalesData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.TotalDiscount),
                });
                // Card fees on sales are credited the same way as shipping and packing, in the
                // same 13/119 group.
                WholeTrialBal.Add(new TBSingle() {
                    AccID = "CardFee_999", 
                    Name = "Credit/Debit fee on sales", 
                    MainGroupID = "13",
                    SubGroupID = "119",

                    opening = tbSales.SalesData.Where(x => x._date < _fromDate).Sum(x => x.CardFee),
                    Credit = tbSales.SalesData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.CardFee),
                });


                // Purchase-side charges read PurchaseData headers with the same date split.
                // Shipping here and the additional charges below are debited, each in its own
                // group.
                WholeTrialBal.Add(new TBSingle() {
                    AccID = "ShippingChargesPurchase_999", 
                    Name = "Shipping/Freight/Delivery charges on purchase", 
                    MainGroupID = "16",
                    SubGroupID = "170",
                    
                    opening = tbPurchases.PurchaseData.Where(x => x._date < _fromDate).Sum(x => x.Shipping),
                    Debit = tbPurchases.PurchaseData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.Shipping),
                    
                });

                // Additional purchase charges go to 15/168 and, like every header row in this
                // section, are not sign-flipped for returns.
                WholeTrialBal.Add(new TBSingle() {
                    AccID = "AdditionalChargesPurchase_999", 
                    Name = "Additional charges on purchase", 
                    MainGroupID = "15",
                    SubGroupID = "168",

                    opening = tbPurchases.PurchaseData.Where(x => x._date < _fromDate).Sum(x => x.Additional),
                    Debit = tbPurchases.PurchaseData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.Additional),
                });

                // TCS and TDS share group 2/12 but land on opposite sides: in-period TCS is
                // debited, while the TDS row below credits its in-period TDSAmt.
                WholeTrialBal.Add(new TBSingle() {
                AccID = "PurchaseTCS_999", 
                Name = "TCS on purchase", 
                MainGroupID = "2",
                SubGroupID = "12",
                opening = tbPurchases.PurchaseData.Where(x => x._date < _fromDate).Sum(x => x.TCSAmt),
                Debit = tbPurchases.PurchaseData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.TCSAmt),
            });
            // TDS opening is the plain positive sum of earlier TDSAmt, the same sign as TCS
            // opening, even though its period amount goes to Credit.
            WholeTrialBal.Add(new TBSingle() {
                AccID = "PurchaseTDS_999", 
                Name = "TDS on purchase", 
                MainGroupID = "2",
                SubGroupID = "12",
                opening = tbPurchases.PurchaseData.Where(x => x._date < _fromDate).Sum(x => x.TDSAmt),
                Credit = tbPurchases.PurchaseData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.TDSAmt),
            });
                // Purchase discount is credited under 12/110, the opposite side from the sales
                // discount row, which is debited.
                WholeTrialBal.Add(new TBSingle() {
                    AccID = "DiscountPurchase_999", 
                    Name = "Discount on purchase", 
                    MainGroupID = "12",
                    SubGroupID = "110",

                    opening = tbPurchases.PurchaseData.Where(x => x._date < _fromDate).Sum(x => x.DiscAmt),
                    Credit = tbPurchases.PurchaseData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.DiscAmt),
                });

                // Round-off is netted before posting because it can take either sign. Each
                // in-period purchase contributes its RoundOff and each return (IsReturn)
                // contributes the negative, so 0.40 on a purchase and 0.10 on a return net to
                // 0.30.
                double thisPurchaseRoundoff = tbPurchases.PurchaseData
                        .Where(x => x._date >= _fromDate && x._date <= _toDate)
                        .Sum(x => x.RoundOff * (x.IsReturn ? -1 : 1));
                        
                // The net fills exactly one side: 0.30 gives Debit 0.30 and Credit 0, and −0.25
                // gives Debit 0 and Credit 0.25. Zero leaves both at 0. Opening uses the same
                // signed sum over earlier invoices but stays signed instead of being split.
                WholeTrialBal.Add(new TBSingle() {
                    AccID = "PurchaseRoundoff_999", 
                    Name = "Purchase Roundoff", 
                    MainGroupID = "15",
                    SubGroupID = "165",

                    
                    opening = tbPurchases.PurchaseData.Where(x => x._date < _fromDate).Sum(x => x.RoundOff * (x.IsReturn ? -1 : 1)),
                    //+ve => Debit
                    //-ve => Credit
                    Debit = thisPurchaseRoundoff > 0 ? thisPurchaseRoundoff : 0,
                    Credit = thisPurchaseRoundoff < 0 ? thisPurchaseRoundoff * -1 : 0,
                });
        // From here no rows are added; existing tax rows are adjusted, located by an AccID made of
        // a prefix plus the rate's ToString text, and none of the rows appended above use these
        // prefixes. The TaxType check is exact and case-sensitive, so any other value skips both
        // branches and only the cess passes at the end run.
        if(PelbevanPref._govRules.TaxType=="GST"){

            //igst sale opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.IGST != 0 && x.IsReturn == false)
                .GroupBy(x => x.IGST)
                .All(group => {
                    // All(...) serves as a loop here. The lambda always returns true, so every
                    // rate group is visited and the bool result is discarded. Zero-rate lines were
                    // filtered out, so no row is looked up for a zero rate.
                    string accId = "OPIGST" + group.Key.ToString();
                    TBSingle tb;
                    // When _tbIndex has no entry for the AccID, tb stays null and the whole group
                    // is skipped without error.
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            // Non-return sales lower this row's opening and raise its Credit.
                            // Earlier IGST of 90 moves opening from 0 to −90, and in-period IGST
                            // of 45 adds 45 to Credit. Lines after _toDate fall through both
                            // branches.
                            if(x._date < _fromDate) {
                                tb.opening -= x.IGSTAmt;
                            } else if(x._date <= _toDate) {
                                tb.Credit += x.IGSTAmt;
                            }
                        }
                    }
                    return true;
                });
            //igst purchase return opening
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Return)
            .SelectMany(x => x.Data)
            .Where(x => x.IGST != 0)
            .GroupBy(x => x.IGST)
            .All(group => {
                // Purchase returns are chosen by the invoice's InvType and feed the same OPIGST
                // rows as the sales pass above.
                string accId = "OPIGST" + group.Key.ToString();
                // This lookup scans WholeTrialBal and takes the first row with a matching AccID,
                // rather than going through _tbIndex as the sales pass does.
                TBSingle tb = WholeTrialBal.FirstOrDefault(y => y.AccID == accId);
                if (tb != null) {
                    foreach (var x in group) {
                        if (x._date < _fromDate) {
                            // Earlier returns raise opening, the opposite direction to the sales
                            // pass. In-period lines post only if the line's own Mode is also
                            // Return, and they are added to Credit as a negative, so a 30 return
                            // lowers Credit by 30.
                            tb.opening += x.IGSTAmt;
                        } else if (x._date <= _toDate && x.Mode == PurchaseMode.Return) {
                            tb.Credit += x.IGSTAmt * -1;
                        }
                    }
                }
                return true;
            });


            //cgst sale opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.CGST != 0 && x.IsReturn == false)
                .GroupBy(x => x.CGST)
                .All(group => {
                    // This pass repeats the IGST sales pass on the CGST rate and CGSTAmt, posting
                    // to OPCGST rows through _tbIndex.
                    string accId = "OPCGST" + group.Key.ToString();
                    TBSingle tb;
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                // The filter already excludes returns, so the IsReturn factor is 1
                                // here and earlier CGSTAmt is simply subtracted from opening.
                                tb.opening -= x.CGSTAmt * (x.IsReturn ? -1 : 1);
                            } else if(x._date <= _toDate) {
                                tb.Credit += x.CGSTAmt;
                            }
                        }
                    }
                    return true;
            });
            //cgst purchase opening return
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Return)
            .SelectMany(x => x.Data)
            .Where(x => x.CGST != 0)
            .GroupBy(x => x.CGST)
            .All(group => {
                // The lookup scans WholeTrialBal, and the rules match the IGST purchase-return
                // pass: earlier amounts raise opening and in-period Return-mode lines lower
                // Credit.
                string accId = "OPCGST" + group.Key.ToString();
                TBSingle tb = WholeTrialBal.FirstOrDefault(y => y.AccID == accId);
                if (tb != null) {
                    foreach (var x in group) {
                        if (x._date < _fromDate) {
                            tb.opening += x.CGSTAmt;
                        } else if (x._date <= _toDate && x.Mode == PurchaseMode.Return) {
                            tb.Credit += x.CGSTAmt * -1;
                        }
                    }
                }
                return true;
            });


            //sgst sale opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.SGST != 0 && x.IsReturn == false)
                .GroupBy(x => x.SGST)
                .All(group => {
                    // SGST repeats the CGST sales pass on the SGST rate and SGSTAmt; the factor is
                    // again always 1 because returns are filtered out.
                    string accId = "OPSGST" + group.Key.ToString();
                    TBSingle tb;
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                tb.opening -= x.SGSTAmt * (x.IsReturn ? -1 : 1);
                            } else if(x._date <= _toDate) {
                                tb.Credit += x.SGSTAmt;
                            }
                        }
                    }
                    return true;
                });
            //sgst purchase opening return
            tbPurchases.PurchaseData
                .Where(x => x.InvType == PurchaseMode.Return)
                .SelectMany(x => x.Data)
                .Where(x => x.SGST != 0)
                .GroupBy(x => x.SGST)
                .All(group => {
                    // SGST purchase returns follow the same scan-based lookup and the same opening
                    // and Credit rules as the IGST and CGST return passes.
                    string accId = "OPSGST" + group.Key.ToString();
                    TBSingle tb = WholeTrialBal.FirstOrDefault(y => y.AccID == accId);
                    if (tb != null) {
                        foreach (var x in group) {
                            if (x._date < _fromDate) {
                                tb.opening += x.SGSTAmt;
                            } else if (x._date <= _toDate && x.Mode == PurchaseMode.Return) {
                                tb.Credit += x.SGSTAmt * -1;
                            }
                        }
                    }
                    return true;
                });
//from this point it is secondary ledger dysplay opening credit debit field

            //igst sale return opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.IGST != 0 && x.IsReturn)
                .GroupBy(x => x.IGST)
                .All(group => {
                    // The IP-prefixed rows collect sales returns and purchases, and their period
                    // amounts go to Debit instead of Credit.
                    string accId = "IPIGST" + group.Key.ToString();
                    TBSingle tb;
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                // Subtracting IGSTAmt × −1 adds it, so an earlier return of 20
                                // raises opening by 20.
                                tb.opening -= x.IGSTAmt * -1;
                            } else if(x._date <= _toDate) {
                                tb.Debit += x.IGSTAmt;
                            }
                        }
                    }
                    return true;
                });
            //igst purchase opening
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase)
            .SelectMany(x => x.Data)
            .Where(x => x.IGST != 0)
            .GroupBy(x => x.IGST)
            .All(group => {
                // Purchases and inter-branch purchases, chosen by InvType, add to both opening and
                // Debit of the same IPIGST rows. Unlike the return passes, there is no per-line
                // Mode check.
                string accId = "IPIGST" + group.Key.ToString();
                TBSingle tb ;
                _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                if(tb != null) {
                    foreach (var x in group) {
                        if(x._date < _fromDate) {
                            tb.opening += x.IGSTAmt;
                        } else if(x._date <= _toDate) {
                            tb.Debit += x.IGSTAmt;
                        }
                    }
                }
                return true;
            });



            //cgst sale return opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.CGST != 0 && x.IsReturn)
                .GroupBy(x => x.CGST)
                .All(group => {
                    // These lines are all returns, so the IsReturn factor is −1 and the
                    // subtraction adds CGSTAmt to opening, the same effect as the IGST return
                    // pass.
                    string accId = "IPCGST" + group.Key.ToString();
                    TBSingle tb;
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                tb.opening -= x.CGSTAmt * (x.IsReturn ? -1 : 1);
                            } else if(x._date <= _toDate) {
                                tb.Debit += x.CGSTAmt;
                            }
                        }
                    }
                    return true;
                });
            //cgst purchase opening
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase)
            .SelectMany(x => x.Data)
            .Where(x => x.CGST != 0)
            .GroupBy(x => x.CGST)
            .All(group => {
                // CGST purchases follow the IGST purchase pass: earlier CGSTAmt raises IPCGST
                // opening and in-period amounts add to Debit.
                string accId = "IPCGST" + group.Key.ToString();
                TBSingle tb;
                _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                if(tb != null) {
                    foreach (var x in group) {
                        if(x._date < _fromDate) {
                            tb.opening += x.CGSTAmt;
                        } else if(x._date <= _toDate) {
                            tb.Debit += x.CGSTAmt;
                        }
                    }
                }
                return true;
            });

            //sgst sale return opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.SGST != 0 && x.IsReturn)
                .GroupBy(x => x.SGST)
                .All(group => {
                    // SGST sale returns use the same −1 factor, so earlier SGSTAmt raises IPSGST
                    // opening and in-period amounts add to Debit.
                    string accId = "IPSGST" + group.Key.ToString();
                    TBSingle tb;
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                tb.opening -= x.SGSTAmt * (x.IsReturn ? -1 : 1);
                            } else if(x._date <= _toDate) {
                                tb.Debit += x.SGSTAmt;
                            }
                        }
                    }
                    return true;
                });
            //sgst purchase opening
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase)
            .SelectMany(x => x.Data)
            .Where(x => x.SGST != 0)
            .GroupBy(x => x.SGST)
            .All(group => {
                // SGST purchases add to IPSGST opening and Debit like the other purchase passes,
                // found through _tbIndex.
                string accId = "IPSGST" + group.Key.ToString();
                TBSingle tb;
                _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                if(tb != null) {
                    foreach (var x in group) {
                            if(x._date < _fromDate) {
                                tb.opening += x.SGSTAmt;
                            } else if(x._date <= _toDate) {
                                tb.Debit += x.SGSTAmt;
                            }
                        }
                    }
                    return true;
                });

                
        }else if(PelbevanPref._govRules.TaxType=="VAT"){
            //vat sale opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.TaxPer != 0 && x.IsReturn == false)
                .GroupBy(x => x.TaxPer)
                .All(group => {
                    // VAT uses one rate per line, TaxPer, and one amount per row instead of
                    // separate parts. Sales post TaxAmtWithoutCess, which leaves cess to the cess
                    // passes below.
                    string accId = "OPVAT" + group.Key.ToString();
                    
                    // This lookup scans WholeTrialBal for the first matching AccID, while the
                    // IPVAT purchase pass further down uses _tbIndex.
                    TBSingle tb = WholeTrialBal.FirstOrDefault(y => y.AccID == accId);
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                tb.opening -= x.TaxAmtWithoutCess;
                            } else if(x._date <= _toDate) {
                                tb.Credit += x.TaxAmtWithoutCess;
                            }
                        }
                    }
                    return true;
                });
            //vat purchase opening return
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Return)
            .SelectMany(x => x.Data)
            .Where(x => x.TaxPer != 0)
            .GroupBy(x => x.TaxPer)
            .All(group => {
                // Purchase returns post TaxAmt rather than TaxAmtWithoutCess, and their in-period
                // branch has no line Mode check.
                string accId = "OPVAT" + group.Key.ToString();
                TBSingle tb = WholeTrialBal.FirstOrDefault(y => y.AccID == accId);
                if (tb != null) {
                    foreach (var x in group) {
                        if (x._date < _fromDate) {
                            tb.opening += x.TaxAmt;
                        } else if (x._date <= _toDate) {
                            tb.Credit += x.TaxAmt * -1;
                        }
                    }
                }
                return true;
            });
            //vat sale return opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.TaxPer != 0 && x.IsReturn)
                .GroupBy(x => x.TaxPer)
                .All(group => {
                    // Sale returns raise IPVAT opening through the −1 return factor and add
                    // TaxAmtWithoutCess to Debit.
                    string accId = "IPVAT" + group.Key.ToString();
                    TBSingle tb = WholeTrialBal.FirstOrDefault(y => y.AccID == accId);
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                tb.opening -= x.TaxAmtWithoutCess * (x.IsReturn ? -1 : 1);
                            } else if(x._date <= _toDate) {
                                tb.Debit += x.TaxAmtWithoutCess;
                            }
                        }
                    }
                    return true;
                });
            //vat purchase opening
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase)
            .SelectMany(x => x.Data)
            .Where(x => x.TaxPer != 0)
            .GroupBy(x => x.TaxPer)
            .All(group => {
                // Purchases and inter-branch purchases add TaxAmt to both IPVAT opening and Debit.
                string accId = "IPVAT" + group.Key.ToString();
                TBSingle tb;
                _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                if(tb != null) {
                    foreach (var x in group) {
                        if(x._date < _fromDate) {
                            tb.opening += x.TaxAmt;
                        } else if(x._date <= _toDate) {
                            tb.Debit += x.TaxAmt;
                        }
                    }
                }
                return true;
            });
        }        
            //cess sale opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.Cess != 0 && x.IsReturn == false)
                .GroupBy(x => x.Cess)
                .All(group => {
                    // Cess runs whatever the TaxType, grouped by each line's Cess rate, with the
                    // same prefix split. Sales and purchase returns adjust OPCESS rows, and sales
                    // returns and purchases adjust IPCESS rows.
                    string accId = "OPCESS" + group.Key.ToString();
                    TBSingle tb;
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                tb.opening -= x.CessAmt;
                            } else if(x._date <= _toDate) {
                                tb.Credit += x.CessAmt;
                            }
                        }
                    }
                    return true;
                });
            //cess purchase opening return
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Return)
            .SelectMany(x => x.Data)
            .Where(x => x.Cess != 0)
            .GroupBy(x => x.Cess)
            .All(group => {
                // Earlier cess on purchase returns raises OPCESS opening, and in-period cess
                // lowers Credit, with no line Mode check.
                string accId = "OPCESS" + group.Key.ToString();
                TBSingle tb;
                _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                if (tb != null) {
                    foreach (var x in group) {
                        if (x._date < _fromDate) {
                            tb.opening += x.CessAmt;
                        } else if (x._date <= _toDate) {
                            tb.Credit += x.CessAmt * -1;
                        }
                    }
                }
                return true;
            });

            //cess sale return opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.Cess != 0 && x.IsReturn)
                .GroupBy(x => x.Cess)
                .All(group => {
                    // Sale returns add CessAmt straight to opening, the same net effect as the
                    // factor form used in the GST return passes.
                    string accId = "IPCESS" + group.Key.ToString();
                    TBSingle tb;
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                tb.opening += x.CessAmt;
                            } else if(x._date <= _toDate) {
                                tb.Debit += x.CessAmt;
                            }
                        }
                    }
                    return true;
                });
            //cess purchase opening
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase)
            .SelectMany(x => x.Data)
            .Where(x => x.Cess != 0)
            .GroupBy(x => x.Cess)
            .All(group => {
                // Purchases add CessAmt to IPCESS opening and Debit in the same way as the GST and
                // VAT purchase passes.
                string accId = "IPCESS" + group.Key.ToString();
                TBSingle tb;
                _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                if(tb != null) {
                    foreach (var x in group) {
                        if(x._date < _fromDate) {
                            tb.opening += x.CessAmt;
                        } else if(x._date <= _toDate) {
                            tb.Debit += x.CessAmt;
                        }
                    }
                }
                return true;
            });
    }    
    #endregion


        
    }
}
