using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using ClosedXML.Excel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZendeRix.Constants;


namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Builds the ledger rows for a virtual tax account from sales and purchase invoices whose
        /// per-item rate equals IsVirtualValue.
        /// </summary>
        List<TBSingle> ArrangeAccountStatementForVirtual(string AccId)
        {
            var AdditionalDate = new List<TBSingle>();

            // A null result yields an empty list.
            AllAccounts _virtualAcc = AccountsModel._allAccList.GetUsersListVirtualAccountById(AccId);
            // Returns before either list is filtered, so an unknown id leaves tbSales and
            // tbPurchases untouched.
            if (_virtualAcc is null)
                return AdditionalDate;

            var TaxType = string.Empty;
            var divisible = 1.00;
            if (!_virtualAcc.IsVirtualInput)
            {
                // Filters tbSales and tbPurchases in place, so anything reading these lists after
                // this call sees only the kept rows. A non-input account keeps ordinary sales and
                // purchase returns. An input account keeps sales returns and ordinary purchases.
                tbSales.SalesData.RemoveAll(x => x.IsReturn);
                tbPurchases.PurchaseData.RemoveAll(x => !x.IsReturn);
            }
            else
            {
                tbSales.SalesData.RemoveAll(x => !x.IsReturn);
                tbPurchases.PurchaseData.RemoveAll(x => x.IsReturn);
            }

            // Only the first matching flag applies. If no flag is set, TaxType stays empty, no
            // rows are added, and the return filtering above has still happened.
            if (_virtualAcc.IsVirtualCGST)
            {
                // TaxAmt is halved for CGST and for SGST, so each posts half. A TaxAmt of 180
                // gives 90 to each. IGST and VAT post the full amount.
                divisible = 2.00;
                TaxType = "CGST";
                foreach (var item in tbSales.SalesData)
                {
                    item.Data.RemoveAll(d => d.CGST != _virtualAcc.IsVirtualValue);
                }
                foreach (var item in tbPurchases.PurchaseData)
                {
                    item.Data.RemoveAll(d => d.CGST != _virtualAcc.IsVirtualValue);
                }
            }
            else if (_virtualAcc.IsVirtualSGST)
            {
                divisible = 2.00;
                TaxType = "SGST";
                foreach (var item in tbSales.SalesData)
                {
                    item.Data.RemoveAll(d => d.SGST != _virtualAcc.IsVirtualValue);
                }
                foreach (var item in tbPurchases.PurchaseData)
                {
                    item.Data.RemoveAll(d => d.SGST != _virtualAcc.IsVirtualValue);
                }
            }
            else if (_virtualAcc.IsVirtualIGST)
            {
                TaxType = "IGST";
                foreach (var item in tbSales.SalesData)
                {
                    item.Data.RemoveAll(d => d.IGST != _virtualAcc.IsVirtualValue);
                }
                foreach (var item in tbPurchases.PurchaseData)
                {
                    item.Data.RemoveAll(d => d.IGST != _virtualAcc.IsVirtualValue);
                }
            }
            else if (_virtualAcc.IsVirtualCess)
            {
                TaxType = "CESS";
                foreach (var item in tbSales.SalesData)
                {
                    item.Data.RemoveAll(d => d.Cess != _virtualAcc.IsVirtualValue);
                }
                foreach (var item in tbPurchases.PurchaseData)
                {
                    item.Data.RemoveAll(d => d.Cess != _virtualAcc.IsVirtualValue);
                }
            }
            else if (_virtualAcc.IsVirtualVAT)
            {
                TaxType = "VAT";
                foreach (var item in tbSales.SalesData)
                {
                    item.Data.RemoveAll(d => d.TaxPer != _virtualAcc.IsVirtualValue);
                }
                foreach (var item in tbPurchases.PurchaseData)
                {
                    item.Data.RemoveAll(d => d.TaxPer != _virtualAcc.IsVirtualValue);
                }
            }

            if (_virtualAcc.IsVirtualCGST || _virtualAcc.IsVirtualSGST || _virtualAcc.IsVirtualIGST || _virtualAcc.IsVirtualVAT)
            {
                // Invoices with zero TaxAmt add no row. Dates before fromDate go to opening and
                // dates inside the range go to Debit or Credit. Dates after toDate add zero
                // everywhere.
                AdditionalDate.AddRange(tbSales.SalesData.Where(x => x.TaxAmt != 0).Select(x => new TBSingle()
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvoiceNo,
                    mode = x.InvoiceType,
                    Additional = x.Additional,
                    table = "sales_items",
                    Name =  x.IsReturn ? $"Input " + TaxType : $"Output " + TaxType,
                    GroupingKey = $"{x._date:yyyyMMdd}:Invoice:{x.InvoiceNo}",
                    opening = x._date < fromDate ? x.TaxAmt * (x.IsReturn ? 1 : -1) / divisible : 0.0,
                    Debit = ((x._date >= fromDate && x._date <= toDate) && x.IsReturn) ? x.TaxAmt / divisible : 0.0,
                    Credit = ((x._date >= fromDate && x._date <= toDate) && !x.IsReturn) ? x.TaxAmt / divisible : 0.0
                }));
            }
            else if (_virtualAcc.IsVirtualCess)
            {
                // Cess amounts are never divided.
                AdditionalDate.AddRange(tbSales.SalesData.Where(x => x.CessAmt != 0).Select(x => new TBSingle()
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvoiceNo,
                    mode = x.InvoiceType,
                    Additional = x.Additional,
                    table = "sales_items",
                    Name = x.IsReturn ? $"Input CESS" : $"Output CESS",
                    GroupingKey = $"{x._date:yyyyMMdd}:Invoice:{x.InvoiceNo}",
                    opening = x._date < fromDate ? x.CessAmt * (x.IsReturn ? 1 : -1) : 0.0,
                    Debit = ((x._date >= fromDate && x._date <= toDate) && x.IsReturn) ? x.CessAmt : 0.0,
                    Credit = ((x._date >= fromDate && x._date <= toDate) && !x.IsReturn) ? x.CessAmt : 0.0
                }));
            }

            if (_virtualAcc.IsVirtualCGST || _virtualAcc.IsVirtualSGST || _virtualAcc.IsVirtualIGST || _virtualAcc.IsVirtualVAT)
            {
                AdditionalDate.AddRange(tbPurchases.PurchaseData.Where(x => x.TaxAmt != 0).Select(x => new TBSingle()
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvId,
                    mode = x.InvType.ToString(),
                    table = "inventory",
                    Name = x.IsReturn ? $"Output " + TaxType : $"Input " + TaxType,
                    GroupingKey = $"{x._date:yyyyMMdd}:Purchase:{x.InvId}",
                    opening = x._date < fromDate ? x.TaxAmt / divisible : 0.0,
                    Debit = ((x._date >= fromDate && x._date <= toDate) && !x.IsReturn) ? x.TaxAmt / divisible : 0.0,
                    Credit = ((x._date >= fromDate && x._date <= toDate) && x.IsReturn) ? x.TaxAmt * -1 / divisible : 0.0
                }));
            }
            else if (_virtualAcc.IsVirtualCess)
            {
                AdditionalDate.AddRange(tbPurchases.PurchaseData.Where(x => x.TotalCess != 0).Select(x => new TBSingle()
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvId,
                    mode = x.InvType.ToString(),
                    table = "inventory",
                    Name = x.IsReturn ? $"Output Cess" : $"Input Cess",
                    GroupingKey = $"{x._date:yyyyMMdd}:Purchase:{x.InvId}",
                    opening = x._date < fromDate ? x.TotalCess : 0.0,
                    Debit = ((x._date >= fromDate && x._date <= toDate) && !x.IsReturn) ? x.TotalCess : 0.0,
                    Credit = ((x._date >= fromDate && x._date <= toDate) && x.IsReturn) ? x.TotalCess * -1 : 0.0
                }));
            }

            return AdditionalDate;
        }

        /// <summary>
        /// Adds one trial balance row per account from its opening amount, then an Opening Stock
        /// row, and rebuilds the id index.
        /// </summary>
        void AllAccountsToTrialBalance(DateTime _fromDate, DateTime _toDate)
        {
            var listCopy = AccountsModel._allAccList.SnapshotUsersList();
            // With no accounts, WholeTrialBal gets no rows, not even the Opening Stock row, and
            // _tbIndex keeps its previous contents.
            if (listCopy.Count == 0)
                return;

            foreach (var acc in listCopy)
            {
                WholeTrialBal.Add(new TBSingle()
                {
                    AccID = acc.id,
                    Name = acc.Name ?? "",
                    Address = acc.Address,
                    Mob = acc.MobNo,
                    opening = acc.OpeningDate < _fromDate ? acc.OpeningAmt : 0.00,
                    Debit = ((acc.OpeningDate >= _fromDate && acc.OpeningDate <= _toDate) && acc.OpeningAmt > 0.00) ? acc.OpeningAmt : 0.00,
                    Credit = ((acc.OpeningDate >= _fromDate && acc.OpeningDate <= _toDate) && acc.OpeningAmt < 0.00) ? acc.OpeningAmt * -1 : 0.00,
                    _date = acc.OpeningDate,
                    MainGroupID = acc.GroupID,
                    SubGroupID = acc.SubGroupID,
                    MainHead = acc.MainHead
                });
            }

            // The Opening Stock row is added after the accounts, so it is indexed under "OP_1".
            WholeTrialBal.Add(new TBSingle()
            {
                AccID = "OP_1",
                Name = "Opening Stock",
                MainGroupID = "17",
                SubGroupID = "176",
                opening = 0.00
            });


            // Later rows with the same AccID overwrite earlier ones. Rows with a null or empty
            // AccID are left out of the index.
            _tbIndex = new Dictionary<string, TBSingle>(WholeTrialBal.Count, StringComparer.Ordinal);
            foreach (var r in WholeTrialBal)
                if (!string.IsNullOrEmpty(r.AccID)) _tbIndex[r.AccID] = r;
        }

        /// <summary>
        /// Direct expenses cover groups 17 and 16, with 17 listed first. WithTaxCard picks rows
        /// with a non-zero opening and copies only opening. DebitCreditOnly picks rows with
        /// movement and copies only Debit and Credit. Any other type leaves at most the stock row.
        /// </summary>
        void ProfitLossDirectExpense(ProfitLossType profitLossType, bool OpeningStock)
        {
            PLDirectExpense.Clear();
            if (OpeningStock)
            {
                // A positive stock total goes to Debit, and a negative total goes to Credit as its
                // magnitude.
                double total = TrialBalStockOpening.Sum(x => x.BuyingTotal);
                PLDirectExpense.Add(new TBSingle
                {
                    AccID = "OpenStock_999",
                    Name = "Opening Stock",
                    opening = 0,
                    Credit = (total < 0) ? (total * -1) : 0,
                    Debit = (total > 0) ? total : 0
                });
            }

            if (profitLossType == ProfitLossType.WithTaxCard)
            {
                PLDirectExpense.AddRange(WholeTrialBal.Where(x => (x.gid == 17 || x.gid == 16) && x.opening != 0).OrderByDescending(x => x.gid).Select(x => new TBSingle()
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    opening = x.opening
                }).ToList());
            }
            else if (profitLossType == ProfitLossType.DebitCreditOnly)
            {
                PLDirectExpense.AddRange(WholeTrialBal.Where(x => (x.gid == 17 || x.gid == 16) && (x.Debit != 0 || x.Credit != 0)).OrderByDescending(x => x.gid).Select(x => new TBSingle
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    Debit = x.Debit,
                    Credit = x.Credit
                }).ToList());
            }
        }

        /// <summary>
        /// Direct income covers groups 13 and 11, ordered by sid. The stock row is always appended
        /// last.
        /// </summary>
        void ProfitLossDirectIncome(ProfitLossType profitLossType, bool ClosingStock)
        {
            PLDirectIncome.Clear();
            if (profitLossType == ProfitLossType.WithTaxCard)
            {
                // Assigns a new list instead of adding to the cleared one, so anything still
                // holding the previous PLDirectIncome reference does not see these rows.
                PLDirectIncome = WholeTrialBal.Where(x => (x.gid == 13 || x.gid == 11) && x.opening != 0).OrderBy(x => x.sid).Select(x => new TBSingle()
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    opening = x.opening
                }).ToList();
            }
            else if (profitLossType == ProfitLossType.DebitCreditOnly)
            {
                PLDirectIncome = WholeTrialBal.Where(x => (x.gid == 13 || x.gid == 11) && (x.Debit != 0 || x.Credit != 0)).OrderBy(x => x.sid).Select(x => new TBSingle
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    Debit = x.Debit,
                    Credit = x.Credit
                }).ToList();
            }

            if (ClosingStock)
            {
                double total = TrialBalStockClosing.Sum(x => x.BuyingTotal);
                PLDirectIncome.Add(new TBSingle
                {
                    AccID = "CloseStock_999",
                    Name = "Closing Stock",
                    opening = 0,
                    Credit = (total < 0) ? (total * -1) : 0,
                    Debit = (total > 0) ? total : 0
                });
            }
            else
            {
                double total = TrialBalStockOpening.Sum(x => x.BuyingTotal);
                PLDirectIncome.Add(new TBSingle
                {
                    AccID = "CloseStock_999",
                    Name = "Closing Stock",
                    opening = 0,
                    Credit = (total < 0) ? (total * -1) : 0,
                    Debit = (total > 0) ? total : 0
                });
            }
        }

        /// <summary>
        /// Reads GrossLoss and GrossProfitOrLossValue, so both must be set before this runs.
        /// </summary>
        void ProfitLossIndirectExpense(ProfitLossType profitLossType)
        {
            PLIndirectExpense.Clear();
            // The gross row has an empty AccID. A positive value is a Debit and a negative value
            // is a Credit of its magnitude.
            if (GrossLoss != 0)
            {
                PLIndirectExpense.Add(new TBSingle
                {
                    AccID = "",
                    Name = GrossProfitOrLossTitle,
                    opening = 0,
                    Debit = (GrossProfitOrLossValue > 0) ? GrossProfitOrLossValue : 0,
                    Credit = (GrossProfitOrLossValue < 0) ? (GrossProfitOrLossValue * -1) : 0
                });
            }

            if (profitLossType == ProfitLossType.WithTaxCard)
            {
                // Indirect expenses are groups 14 and 15, kept in trial balance order.
                PLIndirectExpense.AddRange(WholeTrialBal.Where(x => (x.gid == 14 || x.gid == 15) && x.opening != 0).Select(x => new TBSingle()
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    opening = x.opening
                }).ToList());
            }
            else if (profitLossType == ProfitLossType.DebitCreditOnly)
            {
                PLIndirectExpense.AddRange(WholeTrialBal.Where(x => (x.gid == 14 || x.gid == 15) && (x.Debit != 0 || x.Credit != 0)).Select(x => new TBSingle
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    Debit = x.Debit,
                    Credit = x.Credit
                }).ToList());
            }
        }

        /// <summary>
        /// Reads GrossProfit and GrossProfitOrLossValue, so both must be set before this runs.
        /// Indirect income is group 12 only.
        /// </summary>
        void ProfitLossIndirectIncome(ProfitLossType profitLossType)
        {
            PLIndirectIncome.Clear();
            // Uses the same sign split as the gross row on the expense side.
            if (GrossProfit != 0)
            {
                PLIndirectIncome.Add(new TBSingle
                {
                    AccID = "",
                    Name = GrossProfitOrLossTitle,
                    opening = 0,
                    Debit = (GrossProfitOrLossValue > 0) ? GrossProfitOrLossValue : 0,
                    Credit = (GrossProfitOrLossValue < 0) ? (GrossProfitOrLossValue * -1) : 0
                });
            }

            if (profitLossType == ProfitLossType.WithTaxCard)
            {
                PLIndirectIncome.AddRange(WholeTrialBal.Where(x => x.gid == 12 && x.opening != 0).Select(x => new TBSingle()
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    opening = x.opening
                }).ToList());
            }
            else if (profitLossType == ProfitLossType.DebitCreditOnly)
            {
                PLIndirectIncome.AddRange(WholeTrialBal.Where(x => x.gid == 12 && (x.Debit != 0 || x.Credit != 0)).Select(x => new TBSingle
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    Debit = x.Debit,
                    Credit = x.Credit
                }).ToList());
            }
        }
    }
}
