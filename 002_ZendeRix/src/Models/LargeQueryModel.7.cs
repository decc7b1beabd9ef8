/*
 * Turns loaded ledger data into TBSingle rows for a trial balance and a profit and loss statement.
 * One path builds a tax-only statement for a virtual tax account from the shared sales, purchase
 * and expense data, using the fromDate and toDate fields as the period. Another path appends an
 * opening-balance row per account plus an Opening Stock row to WholeTrialBal and indexes them by
 * AccID. The profit and loss methods then read WholeTrialBal by group id into separate section
 * lists, so AllAccountsToTrialBalance has to fill it before they run.
 * ArrangeAccountStatementForVirtual edits tbSales and tbPurchases in place, so removed items stay
 * gone for later readers.
 */
using System;
using System.Linq;

namespace ZendeRix.Models
{
	public partial class LargeQueryModel : System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// Builds the statement rows for one virtual tax account. The result holds sales rows, then
		/// purchase rows, then expense rows, each in its source order. Rows dated after toDate are
		/// still added, with zero amounts.
		/// </summary>
		private System.Collections.Generic.List<ZendeRix.Models.LargeQueryModel.TBSingle> ArrangeAccountStatementForVirtual(string AccId) {
			System.Collections.Generic.List<ZendeRix.Models.LargeQueryModel.TBSingle> list = new System.Collections.Generic.List<ZendeRix.Models.LargeQueryModel.TBSingle>();
			// An unknown id yields an empty list, and the shared sales and purchase data are left
			// untouched.
			ZendeRix.Models.AllAccounts allAccounts = ZendeRix.Models.AccountsModel._allAccList.GetUsersListVirtualAccountById(AccId);
			if (allAccounts == null) {
				return list;
			}
			string taxType = string.Empty;
			// Divides whole-invoice tax amounts when only half of them belongs to this account; it
			// stays 1 for IGST, Cess and VAT.
			double divisible = 1.0;
			// Only one side survives. A non-input account empties the purchases and keeps sales,
			// and an input account does the opposite.
			if (!allAccounts.IsVirtualInput) {
				this.tbPurchases.PurchaseData.Clear ();
			} else {
				this.tbSales.SalesData.Clear ();
			}
			// The flags are tested in order and only the first true one applies. Each branch uses
			// RemoveAll to keep only the line items whose rate for that tax equals IsVirtualValue.
			if (allAccounts.IsVirtualCGST) {
				// CGST and SGST each take half of the invoice's combined tax.
				divisible = 2;
				taxType = "CGST";
				foreach (ZendeRix.Models.LargeQueryModel.TBSalesList.TBSalesInvoice salesInvoice in this.tbSales.SalesData) {
					salesInvoice.Data.RemoveAll ((ZendeRix.Models.LargeQueryModel.TBSalesList.TBSalesInvoice.TBSaleItem d) => {
						return d.CGST != allAccounts.IsVirtualValue;
					});
				}
				foreach (ZendeRix.Models.LargeQueryModel.TBPurchaseList.TBPurchaseInvoice pInvoice in this.tbPurchases.PurchaseData) {
					pInvoice.Data.RemoveAll ((ZendeRix.Models.LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem d) => {
						return d.CGST != allAccounts.IsVirtualValue;
					});
				}
			}

			else if (allAccounts.IsVirtualSGST) {
				divisible = 2;
				taxType = "SGST";
				foreach (ZendeRix.Models.LargeQueryModel.TBSalesList.TBSalesInvoice sInvoice in this.tbSales.SalesData) {
					sInvoice.Data.RemoveAll ((ZendeRix.Models.LargeQueryModel.TBSalesList.TBSalesInvoice.TBSaleItem d) => {
						return d.SGST != allAccounts.IsVirtualValue;
					});
				}
				foreach (ZendeRix.Models.LargeQueryModel.TBPurchaseList.TBPurchaseInvoice pInvoice in this.tbPurchases.PurchaseData) {
					pInvoice.Data.RemoveAll ((ZendeRix.Models.LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem d) => {
						return d.SGST != allAccounts.IsVirtualValue;
					});
				}
			}

			else if (allAccounts.IsVirtualIGST) {
				// IGST is the full tax, so divisible stays 1.
				taxType = "IGST";
				foreach (ZendeRix.Models.LargeQueryModel.TBSalesList.TBSalesInvoice sInvoice in this.tbSales.SalesData) {
					sInvoice.Data.RemoveAll ((ZendeRix.Models.LargeQueryModel.TBSalesList.TBSalesInvoice.TBSaleItem d) => {
						return d.IGST != allAccounts.IsVirtualValue;
					});
				}
				foreach (ZendeRix.Models.LargeQueryModel.TBPurchaseList.TBPurchaseInvoice pInvoice in this.tbPurchases.PurchaseData) {
					pInvoice.Data.RemoveAll ((ZendeRix.Models.LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem d) => {
						return d.IGST != allAccounts.IsVirtualValue;
					});
				}
			}

			else if (allAccounts.IsVirtualCess) {
				taxType = "CESS";
				foreach (ZendeRix.Models.LargeQueryModel.TBSalesList.TBSalesInvoice sInvoice in this.tbSales.SalesData) {
					sInvoice.Data.RemoveAll ((ZendeRix.Models.LargeQueryModel.TBSalesList.TBSalesInvoice.TBSaleItem d) => {
						return d.Cess != allAccounts.IsVirtualValue;
					});
				}
				foreach (ZendeRix.Models.LargeQueryModel.TBPurchaseList.TBPurchaseInvoice pInvoice in this.tbPurchases.PurchaseData) {
					pInvoice.Data.RemoveAll ((ZendeRix.Models.LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem d) => {
						return d.Cess != allAccounts.IsVirtualValue;
					});
				}
			}

			else if (allAccounts.IsVirtualVAT) {
				// VAT matches on the item's general TaxPer rate rather than on a dedicated column.
				taxType = "VAT";
				foreach (ZendeRix.Models.LargeQueryModel.TBSalesList.TBSalesInvoice sInvoice in this.tbSales.SalesData) {
					sInvoice.Data.RemoveAll ((ZendeRix.Models.LargeQueryModel.TBSalesList.TBSalesInvoice.TBSaleItem d) => {
						return d.TaxPer != allAccounts.IsVirtualValue;
					});
				}
				foreach (ZendeRix.Models.LargeQueryModel.TBPurchaseList.TBPurchaseInvoice pInvoice in this.tbPurchases.PurchaseData) {
					pInvoice.Data.RemoveAll ((ZendeRix.Models.LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem d) => {
						return d.TaxPer != allAccounts.IsVirtualValue;
					});
				}
			}

			// Sales tax is a liability. Sales sit on the credit side and returns on the debit
			// side, and before the period the opening is negative for sales and positive for
			// returns. For a CGST account and a sale with TaxAmt 36 inside the period, Credit is
			// 36/2 = 18; the same sale dated before fromDate gives opening -18.
			if (allAccounts.IsVirtualCGST || allAccounts.IsVirtualSGST || allAccounts.IsVirtualIGST || allAccounts.IsVirtualVAT) {
				list.AddRange (from x in this.tbSales.SalesData
					where x.TaxAmt != 0.0
					select new ZendeRix.Models.LargeQueryModel.TBSingle {
						_date = x._date,
						CreatedAt = x.CreatedAt,
						refNo = x.InvoiceNo,
						mode = x.InvoiceType,
						Additional = x.Additional,
						table = "sales_items",
						Name = (x.IsReturn ? ("Sales return " + taxType) : ("Output " + taxType)),
						GroupingKey = x._date.ToString ("yyyyMMdd") + ":Invoice:" + x.InvoiceNo,
						opening = ((x._date < fromDate) ? (x.TaxAmt * (x.IsReturn ? 1.0 : (-1.0)) / divisible) : 0.0),
						Debit = ((x._date >= fromDate && x._date <= toDate && x.IsReturn) ? (x.TaxAmt / divisible) : 0.0),
						Credit = ((x._date >= fromDate && x._date <= toDate && !x.IsReturn) ? (x.TaxAmt / divisible) : 0.0)
					});
			} else if (allAccounts.IsVirtualCess) {
				// Cess rows use CessAmt without the divisor and are otherwise signed the same way
				// as the tax rows.
				list.AddRange (from x in this.tbSales.SalesData
					where x.CessAmt != 0.0
					select new ZendeRix.Models.LargeQueryModel.TBSingle {
						_date = x._date,
						CreatedAt = x.CreatedAt,
						refNo = x.InvoiceNo,
						mode = x.InvoiceType,
						Additional = x.Additional,
						table = "sales_items",
						Name = (x.IsReturn ? "Sales return CESS" : "Output CESS"),
						GroupingKey = x._date.ToString ("yyyyMMdd") + ":Invoice:" + x.InvoiceNo,
						opening = ((x._date < fromDate) ? (x.CessAmt * (x.IsReturn ? 1.0 : (-1.0))) : 0.0),
						Debit = ((x._date >= fromDate && x._date <= toDate && x.IsReturn) ? x.CessAmt : 0.0),
						Credit = ((x._date >= fromDate && x._date <= toDate && !x.IsReturn) ? x.CessAmt : 0.0)
					});
			}
			if (allAccounts.IsVirtualCGST || allAccounts.IsVirtualSGST || allAccounts.IsVirtualIGST || allAccounts.IsVirtualVAT) {
				// Purchase tax is input credit, so purchases go to Debit. Returns go to Credit as
				// the negated TaxAmt. The opening is TaxAmt/divisible whatever the return flag is.
				list.AddRange (from x in this.tbPurchases.PurchaseData
					where x.TaxAmt != 0.0
					select new ZendeRix.Models.LargeQueryModel.TBSingle {
						_date = x._date,
						CreatedAt = x.CreatedAt,
						refNo = x.InvId,
						mode = x.InvType.ToString (),
						table = "inventory",
						Name = (x.IsReturn ? ("Purchase return " + taxType) : ("Input " + taxType)),
						GroupingKey = x._date.ToString ("yyyyMMdd") + ":Purchase:" + x.InvId,
						opening = ((x._date < fromDate) ? (x.TaxAmt / divisible) : 0.0),
						Debit = ((x._date >= fromDate && x._date <= toDate && !x.IsReturn) ? (x.TaxAmt / divisible) : 0.0),
						Credit = ((x._date >= fromDate && x._date <= toDate && x.IsReturn) ? (x.TaxAmt * (-1.0) / divisible) : 0.0)
					});
			} else if (allAccounts.IsVirtualCess) {
				// Same layout as the purchase tax rows, using TotalCess with no divisor.
				list.AddRange (from x in this.tbPurchases.PurchaseData
					where x.TotalCess != 0.0
					select new ZendeRix.Models.LargeQueryModel.TBSingle {
						_date = x._date,
						CreatedAt = x.CreatedAt,
						refNo = x.InvId,
						mode = x.InvType.ToString (),
						table = "inventory",
						Name = (x.IsReturn ? "Purchase return Cess" : "Input Cess"),
						GroupingKey = x._date.ToString ("yyyyMMdd") + ":Purchase:" + x.InvId,
						opening = ((x._date < fromDate) ? x.TotalCess : 0.0),
						Debit = ((x._date >= fromDate && x._date <= toDate && !x.IsReturn) ? x.TotalCess : 0.0),
						Credit = ((x._date >= fromDate && x._date <= toDate && x.IsReturn) ? (x.TotalCess * (-1.0)) : 0.0)
					});
			}
			if (allAccounts.IsVirtualCGST || allAccounts.IsVirtualSGST || allAccounts.IsVirtualIGST || allAccounts.IsVirtualVAT) {
				// Expenses are not cleared by the input flag, and Cess accounts get no expense
				// rows. Rates are matched with a 0.001 tolerance. CGST and SGST need an
				// intra-state expense whose Tax halved equals the value, IGST needs an inter-state
				// one at the full rate, and VAT ignores the state flag.
				System.Collections.Generic.IEnumerable<ZendeRix.Models.LargeQueryModel.TBExpenseList.TBExpenseEntry> expenses = from x in this.tbExpense.ExpenseData
					where (x.TaxAmt != 0.0) && ((allAccounts.IsVirtualCGST && !x.IsInterState && Math.Abs (x.Tax / 2.0 - allAccounts.IsVirtualValue) < 0.001) || (allAccounts.IsVirtualSGST && !x.IsInterState && Math.Abs (x.Tax / 2.0 - allAccounts.IsVirtualValue) < 0.001) || (allAccounts.IsVirtualIGST && x.IsInterState && Math.Abs (x.Tax - allAccounts.IsVirtualValue) < 0.001) || (allAccounts.IsVirtualVAT && Math.Abs (x.Tax - allAccounts.IsVirtualValue) < 0.001))
					select x;
				// For CGST or SGST the amount is half the tax, rounded to 2 decimals, so TaxAmt
				// 180 at Tax 18 matches value 9 and gives 90. The mode column shows whether the
				// entry was a schema credit note, a credit note or a plain expense.
				list.AddRange (from x in expenses
					let rowAmount = (allAccounts.IsVirtualCGST || allAccounts.IsVirtualSGST) ? Math.Round (x.TaxAmt / 2.0, 2) : x.TaxAmt
					let narration = x.IsSchemaCreditNote ? "Schema Credit Note" : (x.IsCreditNote ? "Credit Note" : "Expense")
					select new ZendeRix.Models.LargeQueryModel.TBSingle {
						// Expense tax always lands on Debit with Credit fixed at zero. LinkTo
						// points back to the expense by its id.
						_date = x._date,
						CreatedAt = x.CreatedAt,
						refNo = x.ExpId,
						mode = narration,
						Additional = x.Narration,
						table = "expence",
						Name = "Input " + taxType,
						GroupingKey = x._date.ToString ("yyyyMMdd") + ":Expense:" + x.ExpId,
						opening = ((x._date < fromDate) ? rowAmount : 0.0),
						Debit = ((x._date >= fromDate && x._date <= toDate) ? rowAmount : 0.0),
						Credit = 0.0,
						LinkTo = new ZendeRix.Models.LargeQueryModel.TBLinkTo {
							Ref = x.ExpId,
							Table = "expence"
						}
					});
			}
			return list;
		}

		/// <summary>
		/// Decides whether an account's opening belongs to the opening column. With a real
		/// fromDate, it compares calendar days, so an opening at any time on the fromDate's own day
		/// counts.
		/// </summary>
		private static bool IsOpeningOn (System.DateTime openingDate, System.DateTime fromDate) {
			// With fromDate at MinValue, no DateTime is earlier, so this always returns false.
			if (!(fromDate != System.DateTime.MinValue)) {
				return openingDate < fromDate;
			}
			return openingDate.Date <= fromDate.Date;
		}

		/// <summary>
		/// Appends rows to WholeTrialBal without clearing it first, then rebuilds _tbIndex over
		/// everything WholeTrialBal now holds.
		/// </summary>
		private void AllAccountsToTrialBalance (System.DateTime _fromDate, System.DateTime _toDate) {
			System.Collections.Generic.List<ZendeRix.Models.AllAccounts> usersList = ZendeRix.Models.AccountsModel._allAccList.SnapshotUsersList ();
			// With no accounts, neither the Opening Stock row nor a new _tbIndex is produced, so
			// any previous index stays in place.
			if (usersList.Count == 0) {
				return;
			}
			foreach (ZendeRix.Models.AllAccounts allAccounts in usersList) {
				// flag puts the amount into opening. flag2 covers openings after fromDate up to
				// toDate, compared as full DateTime values, which show as period movement instead.
				// An opening after toDate yields a row with all three amounts at zero.
				bool flag = ZendeRix.Models.LargeQueryModel.IsOpeningOn (allAccounts.OpeningDate, _fromDate);
				bool flag2 = !flag && allAccounts.OpeningDate <= _toDate;
				double num = this.CompanyOpening (allAccounts);
				// A period opening is split by sign. 500 becomes Debit 500, and -500 becomes
				// Credit 500.
				this.WholeTrialBal.Add (new ZendeRix.Models.LargeQueryModel.TBSingle {
					AccID = allAccounts.id,
					Name = (allAccounts.Name ?? ""),
					Address = allAccounts.Address,
					Mob = allAccounts.MobNo,
					opening = (flag ? num : 0.0),
					Debit = ((flag2 && num > 0.0) ? num : 0.0),
					Credit = ((flag2 && num < 0.0) ? (num * (-1.0)) : 0.0),
					_date = allAccounts.OpeningDate,
					MainGroupID = allAccounts.GroupID,
					SubGroupID = allAccounts.SubGroupID,
					MainHead = allAccounts.MainHead
				});
			}
			// A fixed Opening Stock row with zero opening is appended after the accounts, under
			// groups 17 and 176.
			this.WholeTrialBal.Add (new ZendeRix.Models.LargeQueryModel.TBSingle {
				AccID = "OP_1",
				Name = "Opening Stock",
				MainGroupID = "17",
				SubGroupID = "176",
				opening = 0.0
			});
			// The index uses ordinal, case-sensitive keys and skips rows with a null or empty
			// AccID. With duplicate ids the later row overwrites the earlier one.
			this._tbIndex = new System.Collections.Generic.Dictionary<string, ZendeRix.Models.LargeQueryModel.TBSingle> (this.WholeTrialBal.Count, System.StringComparer.Ordinal);
			foreach (ZendeRix.Models.LargeQueryModel.TBSingle wholeTrialBal in this.WholeTrialBal) {
				if (!string.IsNullOrEmpty (wholeTrialBal.AccID)) {
					this._tbIndex [wholeTrialBal.AccID] = wholeTrialBal;
				}
			}
		}

		/// <summary>
		/// Rebuilds the direct-expense section from scratch. Profit and loss types other than the
		/// two handled here leave it holding only the optional stock row.
		/// </summary>
		private void ProfitLossDirectExpense (ZendeRix.Constants.ProfitLossType profitLossType, bool OpeningStock) {
			this.PLDirectExpense.Clear ();
			if (OpeningStock) {
				// Positive stock value goes to Debit and negative value to Credit as a positive
				// number, so a total of -200 becomes Credit 200.
				double num = this.TrialBalStockOpening.Sum ((ZendeRix.Models.LargeQueryModel.StockSingle x) => x.BuyingTotal);
				this.PLDirectExpense.Add (new ZendeRix.Models.LargeQueryModel.TBSingle {
					AccID = "OpenStock_999",
					Name = "Opening Stock",
					opening = 0.0,
					Credit = ((num < 0.0) ? (num * (-1.0)) : 0.0),
					Debit = ((num > 0.0) ? num : 0.0)
				});
			}
			if (profitLossType == ZendeRix.Constants.ProfitLossType.CustomFromLedger) {
				// Takes ledger rows in groups 17 and 16 that have a non-zero opening, with group
				// 17 first, and copies only the opening amount.
				this.PLDirectExpense.AddRange ((from x in this.WholeTrialBal
					where (x.gid == 17.0 || x.gid == 16.0) && x.opening != 0.0
					orderby x.gid descending
					select new ZendeRix.Models.LargeQueryModel.TBSingle {
						AccID = x.AccID,
						MainGroupID = x.MainGroupID,
						Name = x.Name,
						_date = x._date,
						SubGroupID = x.SubGroupID,
						opening = x.opening
					}).ToList ());
			} else if (profitLossType == ZendeRix.Constants.ProfitLossType.DebitCreditOnly) {
				// Takes ledger rows in groups 17 and 16 with any movement and copies Debit and
				// Credit but not opening.
				this.PLDirectExpense.AddRange ((from x in this.WholeTrialBal
					where (x.gid == 17.0 || x.gid == 16.0) && (x.Debit != 0.0 || x.Credit != 0.0)
					orderby x.gid descending
					select new ZendeRix.Models.LargeQueryModel.TBSingle {
						AccID = x.AccID,
						MainGroupID = x.MainGroupID,
						Name = x.Name,
						_date = x._date,
						SubGroupID = x.SubGroupID,
						Debit = x.Debit,
						Credit = x.Credit
					}).ToList ());
			}
		}

		/// <summary>
		/// Builds the direct-income section from groups 13 and 11, ordered by sid, and then appends
		/// one closing-stock row last.
		/// </summary>
		private void ProfitLossDirectIncome (ZendeRix.Constants.ProfitLossType profitLossType, bool ClosingStock) {
			this.PLDirectIncome.Clear ();
			if (profitLossType == ZendeRix.Constants.ProfitLossType.CustomFromLedger) {
				// Replaces the list object instead of filling the cleared one. Code holding the
				// old reference keeps seeing an empty list.
				this.PLDirectIncome = (from x in this.WholeTrialBal
					where (x.gid == 13.0 || x.gid == 11.0) && x.opening != 0.0
					orderby x.sid
					select new ZendeRix.Models.LargeQueryModel.TBSingle {
						AccID = x.AccID,
						MainGroupID = x.MainGroupID,
						Name = x.Name,
						_date = x._date,
						SubGroupID = x.SubGroupID,
						opening = x.opening
					}).ToList ();
			} else if (profitLossType == ZendeRix.Constants.ProfitLossType.DebitCreditOnly) {
				// Holds the rows with period movement, copying Debit and Credit but not opening.
				this.PLDirectIncome = (from x in this.WholeTrialBal
					where (x.gid == 13.0 || x.gid == 11.0) && (x.Debit != 0.0 || x.Credit != 0.0)
					orderby x.sid
					select new ZendeRix.Models.LargeQueryModel.TBSingle {
						AccID = x.AccID,
						MainGroupID = x.MainGroupID,
						Name = x.Name,
						_date = x._date,
						SubGroupID = x.SubGroupID,
						Debit = x.Debit,
						Credit = x.Credit
					}).ToList ();
			}
			// The closing-stock row always has AccID CloseStock_999 and is split by sign like the
			// opening-stock row.
			if (ClosingStock) {
				double num = this.TrialBalStockClosing.Sum ((ZendeRix.Models.LargeQueryModel.StockSingle x) => x.BuyingTotal);
				this.PLDirectIncome.Add (new ZendeRix.Models.LargeQueryModel.TBSingle {
					AccID = "CloseStock_999",
					Name = "Closing Stock",
					opening = 0.0,
					Credit = ((num < 0.0) ? (num * (-1.0)) : 0.0),
					Debit = ((num > 0.0) ? num : 0.0)
				});
			} else {
				// Without closing stock, the row still reads Closing Stock but its value is the
				// sum of the opening stock.
				double num2 = this.TrialBalStockOpening.Sum ((ZendeRix.Models.LargeQueryModel.StockSingle x) => x.BuyingTotal);
				this.PLDirectIncome.Add (new ZendeRix.Models.LargeQueryModel.TBSingle {
					AccID = "CloseStock_999",
					Name = "Closing Stock",
					opening = 0.0,
					Credit = ((num2 < 0.0) ? (num2 * (-1.0)) : 0.0),
					Debit = ((num2 > 0.0) ? num2 : 0.0)
				});
			}
		}

		/// <summary>
		/// Builds the indirect-expense section. It reads GrossLoss, GrossProfitOrLossTitle and
		/// GrossProfitOrLossValue, which this method does not compute.
		/// </summary>
		private void ProfitLossIndirectExpense (ZendeRix.Constants.ProfitLossType profitLossType) {
			this.PLIndirectExpense.Clear ();
			// The gross row is added only when GrossLoss is non-zero, but its amount comes from
			// GrossProfitOrLossValue, split by sign. It always comes before the ledger rows.
			if (this.GrossLoss != 0.0) {
				this.PLIndirectExpense.Add (new ZendeRix.Models.LargeQueryModel.TBSingle {
					AccID = "",
					Name = this.GrossProfitOrLossTitle,
					opening = 0.0,
					Debit = ((this.GrossProfitOrLossValue > 0.0) ? this.GrossProfitOrLossValue : 0.0),
					Credit = ((this.GrossProfitOrLossValue < 0.0) ? (this.GrossProfitOrLossValue * (-1.0)) : 0.0)
				});
			}
			// Groups 14 and 15 keep their WholeTrialBal order because no sorting is applied.
			if (profitLossType == ZendeRix.Constants.ProfitLossType.CustomFromLedger) {
				this.PLIndirectExpense.AddRange ((from x in this.WholeTrialBal
					where (x.gid == 14.0 || x.gid == 15.0) && x.opening != 0.0
					select new ZendeRix.Models.LargeQueryModel.TBSingle {
						AccID = x.AccID,
						MainGroupID = x.MainGroupID,
						Name = x.Name,
						_date = x._date,
						SubGroupID = x.SubGroupID,
						opening = x.opening
					}).ToList ());
			} else if (profitLossType == ZendeRix.Constants.ProfitLossType.DebitCreditOnly) {
				// Holds the rows with period movement, copying Debit and Credit without opening.
				this.PLIndirectExpense.AddRange ((from x in this.WholeTrialBal
					where (x.gid == 14.0 || x.gid == 15.0) && (x.Debit != 0.0 || x.Credit != 0.0)
					select new ZendeRix.Models.LargeQueryModel.TBSingle {
						AccID = x.AccID,
						MainGroupID = x.MainGroupID,
						Name = x.Name,
						_date = x._date,
						SubGroupID = x.SubGroupID,
						Debit = x.Debit,
						Credit = x.Credit
					}).ToList ());
			}
		}
	}
}
