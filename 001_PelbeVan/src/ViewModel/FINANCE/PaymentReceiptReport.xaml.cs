/*
 * Backs a payment and receipt report screen: a PaymentReceiptVM created with the control is its
 * data context, and the buttons hand searching, printing and Excel export to that view model or to
 * helper classes. The receipt and payment grids are kept in step for font size and for opening
 * account statements. A statement request writes header texts and the account ID into a shared
 * settings object, then calls tabhide with the tab name "CustomerTab".
 */
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.LargeQueryModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Notification.Wpf;
using ZendeRix.VM.Finance;

namespace PelbeVan.ViewModel.FINANCE
{
    /// <summary>
    /// Interaction logic for PaymentReceiptReport.xaml
    /// </summary>
    public partial class PaymentReceiptReport : UserControl
    {
        /// <summary>
        /// Created when the field is initialised, so the bindings and every handler below work on
        /// the same instance.
        /// </summary>
        private PaymentReceiptVM VM = new();
        public PaymentReceiptReport()
        {
            InitializeComponent();
            DataContext = VM;
        }

        private void btnPayRecSearch_Click(object sender, RoutedEventArgs e)
        {
            VM.PaymentReceiptSearch();
        }

        public void viewAccStatement(DataGrid dataGrid)
        {
            // Returning here keeps the cast below from running on a null selection.
            if (dataGrid.SelectedItem == null)
            {
                MessageBox1.ShowN("Please Select Row", "Payment & Receipt");
                return;
            }
            string accID = "";

            // Only the two report grids are handled; for any other grid accID stays empty and
            // nothing happens. The cast assumes their rows are ProfitOrLoss items.
            if (dataGrid == dgridPayRecReceipt | dataGrid == dgridPayRecPayment)
            {
                accID = ((ProfitOrLoss)dataGrid.SelectedItem).ID;
            }

            if (!string.IsNullOrEmpty(accID))
            {
                // An ID such as "12_3" splits into two parts and only shows a notice, with the ID
                // as caption; "123" goes on to load the statement.
                if (accID.Split('_')!.Length > 1)
                {
                    MessageBox1.ShowN("Currently not available", accID);
                    return;
                }
                loadonecustemer(accID);
            }
        }

        public void loadonecustemer(string id)
        {
            CustomerTabx("Account", " Statement", "Invoice/Inventory", id);
        }

        public void CustomerTabx(string head, string head1, string more, string id)
        {
            // These four values overwrite whatever the shared report settings held before.
            ZendeRix.Models.SettingsModel._PelbevanSet._CusReport.HeadT = head;
            ZendeRix.Models.SettingsModel._PelbevanSet._CusReport.HeadT1 = head1;
            ZendeRix.Models.SettingsModel._PelbevanSet._CusReport.MoreT = more;
            ZendeRix.Models.SettingsModel._PelbevanSet._CusReport.uid = id;
            tabhide(0, "CustomerTab");
        }

        public void tabhide(int tb, string Tabname = "", string fun = "", string param = "")
        {
            try
            {
                Style style1 = new Style();
                style1.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "");
            }
            if (!string.IsNullOrEmpty(fun))
            {
                try
                {
                    // GetMethod looks up a public method of this control by name; if none matches,
                    // Invoke fails and the catch below reports it.
                    MethodInfo theMethod = GetType().GetMethod(fun);
                    Object[]? args = null;

                    // Spaces are removed, so " " becomes empty and the method is called with no
                    // arguments; otherwise it gets one string argument.
                    param = param.Replace(" ", "");
                    if (!string.IsNullOrEmpty(param))
                    {
                        args = [param];
                    }

                    theMethod.Invoke(this, args);
                }
                catch (Exception e)
                {
                    MessageBox1.ShowE("Load Function: " + e.Message, fun + " " + Tabname);
                }
            }
        }

        private void btnPayRecReportPrint_Click(object sender, RoutedEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.tabletoprinttable1("PAYMENT & RECEIPT REPORT", VM.SubHead, VM.dtReceipt, VM.dtPayment,
                null, null,grdPRReceipt,grdPRPayment);
        }

        private void btnPaymentReceipt_Click(object sender, RoutedEventArgs e)
        {
            var sheets = new List<ExcelModel>
            {
                new ExcelModel { Head = "Receipt", table = VM.dtReceipt },
                new ExcelModel { Head = "Payment", table = VM.dtPayment }
            };
            // N3 keeps three decimals, so 1234.5 becomes "1,234.500" under a culture that uses
            // those separators; the totals go to the helper as one JSON string.
            var totals = new List<ExelTotal>
            {
                new ExelTotal { key = "Total Receipt", value = VM.ReceiptTotal.ToString("N3") },
                new ExelTotal { key = "Total Payment", value = VM.PaymentTotal.ToString("N3") }
            };
            PelbeVanExcelHelper.ToExcelNew(sheets, VM.SubHead, Newtonsoft.Json.JsonConvert.SerializeObject(totals));
        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // Both grids follow the receipt grid's size, and shrinking stops at 2: from 3 one
            // click gives 2, and later clicks do nothing.
            if (dgridPayRecReceipt.FontSize> 2)
            {
                dgridPayRecReceipt.FontSize = dgridPayRecReceipt.FontSize - 1;
                dgridPayRecPayment.FontSize = dgridPayRecPayment.FontSize - 1;
            }
        }
        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            // Growing has no upper limit.
            dgridPayRecReceipt.FontSize = dgridPayRecReceipt.FontSize + 1;
            dgridPayRecPayment.FontSize = dgridPayRecPayment.FontSize + 1;
        }

    }
}
