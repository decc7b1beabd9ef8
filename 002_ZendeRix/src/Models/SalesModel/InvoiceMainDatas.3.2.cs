/*
 * Holds the bill-mode side of the invoice view model: the bill-type check flags, the current
 * BillMode, the inputs of the return balance, and the choice of print format and printer for each
 * mode. Setting chkBill4 or BillMode leads into OnBillModeChange. SetDefaultJson then reads
 * BillMode to fill PrinterName and BillFormat from the _PelbevanSet settings, using BillJsonList
 * for the candidate format names. Each return-balance input raises a change notice for itself and
 * for the computed txtReturnBalance. Set BillMode before calling SetDefaultJson or
 * SetBillFormatPosOrder, because both branch on its current value.
 */
namespace ZendeRix.Models.SalesModel
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using Newtonsoft.Json;
    using ZendeRix;
    using ZendeRix.Constants;
    using ZendeRix.Models.SettingsModel;
    using static ZendeRix.Models.SettingsModel.MSet;

    public partial class InvoiceMainDatas : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Checking this flag moves BillMode to Bill4. Unchecking the last checked flag falls back
        /// to chkBill1.
        /// </summary>
        public bool chkBill4
        {
            get
            {
                return _chkBill4;
            }
            set
            {
                // Assigning true again while BillMode is some other mode puts BillMode back to
                // Bill4. The exception is editing a posted invoice whose posted mode is not a
                // trading-stream mode: there the posted mode is kept and nothing changes.
                if (_chkBill4 == value)
                {
                    if (value && BillMode != BillMode.Bill4)
                    {
                        if (editing && _editingPostedBillMode.HasValue
                            && !IsTradingBillStreamMode(_editingPostedBillMode.Value))
                        {
                            return;
                        }
                        BillMode = BillMode.Bill4;
                    }
                    return;
                }
                _chkBill4 = value;
                if (_chkBill4)
                {
                    BillMode = BillMode.Bill4;
                    // Runs even when BillMode was already Bill4 and its setter returned without
                    // calling OnBillModeChange itself.
                    OnBillModeChange();
                }
                // Keeps at least one of the four flags set. For example, unchecking chkBill4 while
                // flags 1 to 3 are all false turns chkBill1 back on.
                if (!_chkBill1 && !_chkBill2 && !_chkBill3 && !_chkBill4)
                {
                    chkBill1 = true;
                }
            }
        }

        public bool PayLaterIsEdit
        {
            get
            {
                // Editable for every mode other than PayLater. For PayLater, only when the sales
                // access limit grants EditPayLater.
                if (BillMode != BillMode.PayLater || PelbevanPref._accessLimit.sales.EditPayLater)
                    return true;
                return false;
            }
        }
        public BillMode BillMode
        {
            get
            {
                return _Billmode;
            }
            set
            {
                // Assigning the current mode still re-syncs the trading-bill row chips, so setting
                // the same value can repair chips that no longer match the mode.
                if (_Billmode == value)
                {
                    EnsureTradingBillRowChipsMatchBillMode();
                    return;
                }
                _Billmode = value;
                OnBillModeChange();
            }
        }

        public string PrevReturnAmount
        {
            get { return _PrevReturnAmount; }
            set
            {
                if (_PrevReturnAmount == value) return;
                _PrevReturnAmount = value;
                OnPropertyChanged("PrevReturnAmount");
            }
        }


        public double txtTotalPaid
        {
            get { return _txtTotalPaid; }
            set
            {
                if (_txtTotalPaid == value) return;
                _txtTotalPaid = value;
                OnPropertyChanged("txtTotalPaid");
                // txtReturnBalance is computed from this value and the four other return inputs
                // and has no setter of its own. Each input therefore raises its notice, or bound
                // views would keep showing a stale balance.
                OnPropertyChanged("txtReturnBalance");
            }
        }
        public double txtPrevInvValue
        {
            get { return _txtPrevInvValue; }
            set
            {
                if (_txtPrevInvValue == value) return;
                _txtPrevInvValue = value;
                OnPropertyChanged("txtPrevInvValue");
                OnPropertyChanged("txtReturnBalance");
            }
        }
        public double txtAlreadyReturnAmt
        {
            get { return _txtAlreadyReturnAmt; }
            set
            {
                if (_txtAlreadyReturnAmt == value) return;
                _txtAlreadyReturnAmt = value;
                OnPropertyChanged("txtAlreadyReturnAmt");
                OnPropertyChanged("txtReturnBalance");
            }
        }
        public double txtAlreadyRefundedAmt
        {
            get { return _txtAlreadyRefundedAmt; }
            set
            {
                if (_txtAlreadyRefundedAmt == value) return;
                _txtAlreadyRefundedAmt = value;
                OnPropertyChanged("txtAlreadyRefundedAmt");
                OnPropertyChanged("txtReturnBalance");
            }
        }
        public double txtReturnBal
        {
            get { return _txtReturnBal; }
            set
            {
                if (_txtReturnBal == value) return;
                _txtReturnBal = value;
                OnPropertyChanged("txtReturnBal");
                // Worked example: txtReturnBal 500, txtPrevInvValue 1000, txtTotalPaid 700,
                // txtAlreadyRefundedAmt 200 and txtAlreadyReturnAmt 100 give an outstanding value
                // of 500 and an already-due amount of max(0, 1000 − 500 − 100) = 400.
                // txtReturnBalance is then 500 − 400 = 100, rounded to four decimals.
                OnPropertyChanged("txtReturnBalance");
            }
        }
        /// <summary>
        /// Computed return-balance shown on the Invoice as the user-entered
        /// return amount minus the invoice's genuinely-outstanding balance.
        ///
        ///   OutstandingInvValue = max(0, txtTotalPaid − txtAlreadyRefundedAmt)
        ///                       — cash in from this invoice that was NOT
        ///                       already handed back to the customer via an
        ///                       earlier refund bill.
        ///
        ///   AlreadyDue = max(0, txtPrevInvValue − OutstandingInvValue − txtAlreadyReturnAmt)
        ///              — portion of the invoice sold value that has not
        ///              already been reduced by a previous sales-return
        ///              against the same invoice.
        ///
        ///   result = txtReturnBal − AlreadyDue
        /// </summary>
        public double txtReturnBalance =>
            System.Math.Round(
                txtReturnBal
                - System.Math.Max(
                    0,
                    txtPrevInvValue
                    - System.Math.Max(0, txtTotalPaid - txtAlreadyRefundedAmt)
                    - txtAlreadyReturnAmt),
                4);

        /// <summary>
        /// Maps the current BillMode to the names of its print formats in the settings. The Select
        /// is lazy, so each enumeration reads the settings list again.
        /// </summary>
        public IEnumerable<String> BillJsonList
        {
            get
            {
                if (BillMode == BillMode.Estimate)
                {
                    return _PelbevanSet.EstimateList.Select(x => x.Name);
                }
                else if (BillMode == BillMode.SalesOrder)
                {
                    return _PelbevanSet.OrderFormList.Select(x => x.Name);
                }
                else if (BillMode == BillMode.TradingBillParent || BillMode == BillMode.Exchange)
                {
                    // Trading-bill parent, exchange, POS, pay-later, tab and order modes all draw
                    // from BillList1, as the next two branches show.
                    return _PelbevanSet.BillList1.Select(x => x.Name);
                }
                else if (BillMode == BillMode.PosBill || BillMode == BillMode.PayLater || BillMode == BillMode.TabBill)
                {
                    return _PelbevanSet.BillList1.Select(x => x.Name);
                }
                else if (BillMode == BillMode.PosOrder || BillMode == BillMode.TabOrder || BillMode == BillMode.RunningOrder)
                {
                    return _PelbevanSet.BillList1.Select(x => x.Name);
                }
                else if (BillMode == BillMode.Return)
                {
                    return _PelbevanSet.ReturnFormList.Select(x => x.Name);
                }
                else if (BillMode == BillMode.Bill2)
                {
                    return _PelbevanSet.BillList2.Select(x => x.Name);
                }
                else if (BillMode == BillMode.Bill3)
                {
                    return _PelbevanSet.BillList3.Select(x => x.Name);
                }
                else if (BillMode == BillMode.Bill4)
                {
                    return _PelbevanSet.BillList4.Select(x => x.Name);
                }
                else if (BillMode == BillMode.InterBranch)
                {
                    // A fixed one-item list. When BillPrinter1 is empty, SetDefaultJson's printer
                    // fallback therefore resolves to "InterBranch".
                    return new string[] { "InterBranch" };
                }
                else
                {
                    // Any mode without a branch above, Sales included, gets an empty sequence. The
                    // PrinterName fallback in SetDefaultJson then finds nothing for it.
                    return Enumerable.Empty<String>();
                }
            }
        }

        /// <summary>
        /// Takes the printer from BillPrinter1, falls back to a name from BillJsonList, and then
        /// picks the format.
        /// </summary>
        public void LoadBillFormatPosOrder()
        {
            PrinterName = _PelbevanSet.BillPrinter1;
            if (string.IsNullOrEmpty(PrinterName))
            {
                if (BillJsonList?.Any() ?? false)
                {
                    // Prefers the first name containing "PDF" in any letter case, otherwise the
                    // first name. For example, {"A4 Invoice", "Thermal", "pdf invoice"} yields
                    // "pdf invoice".
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }
            }
            SetBillFormatPosOrder();
        }

        /// <summary>
        /// BillFormat precedence: the BillList1 entry marked IsDefault, then the billform1 setting,
        /// then the first BillList1 entry. With none of these, BillFormat keeps its previous value.
        /// </summary>
        public void SetBillFormatPosOrder()
        {
            if (_PelbevanSet.BillList1.Where(x => x.IsDefault).Any())
            {
                this.BillFormat = _PelbevanSet.BillList1.Where(x => x.IsDefault).First().Name;
            }
            else if (!string.IsNullOrEmpty(_PelbevanSet.billform1))
            {
                this.BillFormat = _PelbevanSet.billform1;
            }
            else if (_PelbevanSet.BillList1.Any())
            {
                this.BillFormat = _PelbevanSet.BillList1.First().Name;
            }

            // An empty format list for the current mode switches to PosBill. That goes through the
            // BillMode setter, so OnBillModeChange runs, and PosBill lists BillList1 names.
            if ((this.BillJsonList?.Count() ?? 0) == 0)
                BillMode = BillMode.PosBill;

            // Runs after any mode switch above, so printer and format defaults follow the final
            // mode.
            SetDefaultJson();
        }

        /// <summary>
        /// Picks the default printer and print format for the current BillMode. Each branch follows
        /// the same order: the mode's printer setting, then a PDF-preferring name from
        /// BillJsonList, then the format precedence of IsDefault entry, named setting, first entry.
        /// Modes without a branch, such as TradingBillParent, leave both values unchanged.
        /// </summary>
        public void SetDefaultJson()
        {
            // Printers are loaded on first need only, while AvailablePrinters is still empty.
            if (!AvailablePrinters.Any())
                LoadPrinters();

            // Raised before the editing return, so bound format lists refresh for posted invoices
            // as well.
            OnPropertyChanged("BillJsonList");

            if (editing) // nag load ang recent json sa posted invoice
                return;

            if (BillMode == BillMode.Estimate)
            {
                PrinterName = _PelbevanSet.EstimatePrinter;
                if (string.IsNullOrEmpty(PrinterName) && BillJsonList.Any())
                {
                    // The PrinterName fallback takes a name from the format list, not from
                    // AvailablePrinters. The same rule repeats in every branch below.
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }
                if (_PelbevanSet.EstimateList.Where(x => x.IsDefault).Any())
                {
                    this.BillFormat = _PelbevanSet.EstimateList.Where(x => x.IsDefault).First().Name;
                }
                else if (!string.IsNullOrEmpty(_PelbevanSet.Estform))
                {
                    this.BillFormat = _PelbevanSet.Estform;
                }
                else if (_PelbevanSet.EstimateList.Any())
                {
                    this.BillFormat = _PelbevanSet.EstimateList.First().Name;
                }
                else
                {
                    // Only this branch and the sales-order branch end with a literal name when the
                    // settings give nothing. The other branches keep the previous BillFormat.
                    this.BillFormat = "Estimate";
                }
            }
            else if (BillMode == BillMode.SalesOrder)
            {
                PrinterName = _PelbevanSet.BillPrinter1;
                if (string.IsNullOrEmpty(PrinterName) && BillJsonList.Any())
                {
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }

                if (_PelbevanSet.OrderFormList.Where(x => x.IsDefault).Any())
                {
                    this.BillFormat = _PelbevanSet.OrderFormList.Where(x => x.IsDefault).First().Name;
                }
                else if (!string.IsNullOrEmpty(_PelbevanSet.Orderform))
                {
                    this.BillFormat = _PelbevanSet.Orderform;
                }
                else if (_PelbevanSet.OrderFormList.Any())
                {
                    this.BillFormat = _PelbevanSet.OrderFormList.First().Name;
                }
                else
                {
                    this.BillFormat = "Order";
                }
            }
            else if (BillMode == BillMode.PosOrder 
                || BillMode == BillMode.TabOrder
                || BillMode == BillMode.RunningOrder)
            {
                // The order modes set only the format. PrinterName keeps whatever it held before.
                this.BillFormat = "Order";
            }
            else if (BillMode == BillMode.Sales
                || BillMode == BillMode.PosBill
                || BillMode == BillMode.PayLater
                || BillMode == BillMode.TabBill
                || BillMode == BillMode.Exchange)
            {
                // Sales, POS, pay-later, tab and exchange bills share BillPrinter1 and BillList1,
                // with billform1 as the named fallback.
                PrinterName = _PelbevanSet.BillPrinter1;
                if (string.IsNullOrEmpty(PrinterName))
                {
                    if (BillJsonList?.Any() ?? false)
                    {
                        PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                    }
                }
                if (_PelbevanSet.BillList1.Where(x => x.IsDefault).Any())
                {
                    this.BillFormat = _PelbevanSet.BillList1.Where(x => x.IsDefault).First().Name;
                }
                else if (!string.IsNullOrEmpty(_PelbevanSet.billform1))
                {
                    this.BillFormat = _PelbevanSet.billform1;
                }
                else if (_PelbevanSet.BillList1.Any())
                {
                    this.BillFormat = _PelbevanSet.BillList1.First().Name;
                }
            }
            else if (BillMode == BillMode.Bill2)
            {
                // Bill2, Bill3 and Bill4 each read their own printer setting, format list and
                // named form.
                PrinterName = _PelbevanSet.BillPrinter2;
                if (string.IsNullOrEmpty(PrinterName) && BillJsonList.Any())
                {
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }
                if (_PelbevanSet.BillList2.Where(x => x.IsDefault).Any())
                {
                    this.BillFormat = _PelbevanSet.BillList2.Where(x => x.IsDefault).First().Name;
                }
                else if (!string.IsNullOrEmpty(_PelbevanSet.billform2))
                {
                    this.BillFormat = _PelbevanSet.billform2;
                }
                else if (_PelbevanSet.BillList2.Any())
                {
                    this.BillFormat = _PelbevanSet.BillList2.First().Name;
                }
            }
            else if (BillMode == BillMode.Bill3)
            {
                PrinterName = _PelbevanSet.BillPrinter3;
                if (string.IsNullOrEmpty(PrinterName) && BillJsonList.Any())
                {
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }
                if (_PelbevanSet.BillList3.Where(x => x.IsDefault).Any())
                {
                    this.BillFormat = _PelbevanSet.BillList3.Where(x => x.IsDefault).First().Name;
                }
                else if (!string.IsNullOrEmpty(_PelbevanSet.billform3))
                {
                    this.BillFormat = _PelbevanSet.billform3;
                }
                else if (_PelbevanSet.BillList3.Any())
                {
                    this.BillFormat = _PelbevanSet.BillList3.First().Name;
                }
            }
            else if (BillMode == BillMode.Bill4)
            {
                PrinterName = _PelbevanSet.BillPrinter4;
                if (string.IsNullOrEmpty(PrinterName) && BillJsonList.Any())
                {
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }
                if (_PelbevanSet.BillList4.Where(x => x.IsDefault).Any())
                {
                    this.BillFormat = _PelbevanSet.BillList4.Where(x => x.IsDefault).First().Name;
                }
                else if (!string.IsNullOrEmpty(_PelbevanSet.billform4))
                {
                    this.BillFormat = _PelbevanSet.billform4;
                }
                else if (_PelbevanSet.BillList4.Any())
                {
                    this.BillFormat = _PelbevanSet.BillList4.First().Name;
                }
            }
            else if (BillMode == BillMode.Return)
            {
                // Returns print on BillPrinter1 but take their format from ReturnFormList and the
                // Returnform setting.
                PrinterName = _PelbevanSet.BillPrinter1;
                if (string.IsNullOrEmpty(PrinterName) && BillJsonList.Any())
                {
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }

                if (_PelbevanSet.ReturnFormList.Where(x => x.IsDefault).Any())
                {
                    this.BillFormat = _PelbevanSet.ReturnFormList.Where(x => x.IsDefault).First().Name;
                }
                else if (!string.IsNullOrEmpty(_PelbevanSet.Returnform))
                {
                    this.BillFormat = _PelbevanSet.Returnform;
                }
                else if (_PelbevanSet.ReturnFormList.Any())
                {
                    this.BillFormat = _PelbevanSet.ReturnFormList.First().Name;
                }
            }
            else if (BillMode == BillMode.InterBranch)
            {
                // If BillPrinter1 is empty, PrinterName becomes "InterBranch", because
                // BillJsonList holds only that name for this mode.
                PrinterName = _PelbevanSet.BillPrinter1;
                if (string.IsNullOrEmpty(PrinterName) && BillJsonList.Any())
                {
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }

                BillFormat = "InterBranch";
            }
        }
    }
}
