/*
 * Shows one unpaid bill, taken from the DataContext, as a card. On load it picks an icon and
 * colour from the bill's order type and shows the disable button only if the user's access limits
 * allow it. The buttons raise static events with the bill as sender, open an invoice preview, or
 * disable the invoice after the user confirms. Disabling logs the invoice amount, marks the sales
 * rows and invoice transactions as disabled, and then raises the reset event.
 */
using MaterialDesignThemes.Wpf;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using UnpaidBills = ZendeRix.Models.SalesModel.UnpaidBills;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for UCUnclosedGrid.xaml
    /// </summary>
    public partial class UCUnclosedGrid : UserControl
    {
        public UCUnclosedGrid()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Static, so one subscriber hears confirmations from every card, and the sender is the
        /// bill rather than the control.
        /// </summary>
        public static event EventHandler ConfirmUnclosedBill;
        /// <summary>
        /// Raised only after a disable completes without an exception, with the bill as sender.
        /// </summary>
        public static event EventHandler ResetUnCloserBill;
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The DataContext must be an UnpaidBills, or the cast yields null and this line
            // throws. Matching is exact and case-sensitive, and any other order type changes only
            // the foreground, leaving Kind as it was.
            switch ((this.DataContext as UnpaidBills).OrderType)
            {
                case "Table Order":
                    this.iconOrder.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF0079FF");
                    this.iconOrder.Kind = PackIconKind.Table;
                    break;
                case "Home Delivery":
                    this.iconOrder.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFE6E800");
                    this.iconOrder.Kind = PackIconKind.TruckFastOutline;
                    break;
                case "Take Away":
                    this.iconOrder.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFE86A00");
                    this.iconOrder.Kind = PackIconKind.ShoppingOutline;
                    break;
                case "Online Order":
                    this.iconOrder.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF21B6F5");
                    this.iconOrder.Kind = PackIconKind.Web;
                    break;
                default:
                    this.iconOrder.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFFFF");
                    break;
            }
            // Checked once at load, so a later change to the access limits does not update a card
            // that is already shown.
            if (PelbevanPref._accessLimit.sales.invDisable)
            {
                this.btnDisableInv.Visibility = Visibility.Visible;
            }
            else
            {
                this.btnDisableInv.Visibility = Visibility.Collapsed;
            }
        }

        private void btnConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (ConfirmUnclosedBill != null)
            {
                ConfirmUnclosedBill(this.DataContext, e);
            }
            // Stops the click from bubbling to parent handlers.
            e.Handled = true;
        }

        private void btnViewInv_Click(object sender, RoutedEventArgs e)
        {
            // A null or empty invoice number opens no preview.
            if (!string.IsNullOrEmpty((this.DataContext as UnpaidBills).InvoiceNo))
                PelbeVanHelper2.GetService().OpenInvPreview((this.DataContext as UnpaidBills).InvoiceNo.MEs(), "", "sales_items");
        }

        private async void btnDisableInv_Click(object sender, RoutedEventArgs e)
        {
            if (await MessageBox1.ShowMD("Are you sure want Disable this?", "Confirm Disable", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Question)==ZendeRix.Constants.MessageBoxResult.Yes)
            {
                try
                {
                    // A null InvoiceNo makes ToString throw, and the catch below reports it.
                    string b = (this.DataContext as UnpaidBills).InvoiceNo.ToString();
                    if (b == "")
                    {
                        MessageBox1.ShowN("No invoice selected");
                        return;
                    }
                    b = b.MEs();
                    // The GTotal sum is read before anything changes, so the log records the
                    // invoice amount.
                    string paidAmt = PelbeVanDb.MySQLString("select sum(GTotal) from `sales_items`  where `InvoiceNo`='" + b + "'");
                    // Sends three statements as one batch: the log entry with today's date, then
                    // the sales rows, then the invoice transactions.
                    PelbeVanDb.MySQLWork("INSERT INTO `poslog` (`work`, `invoice`, `date`) VALUES ('invoice Disable', '" + b + " amount : " + paidAmt + "', '" + DateTime.Now.ToString("yyyy-MM-dd") + "');" +
                        "update `sales_items` set BillStatus='Disable'  where `InvoiceNo`='" + b + "';" +
                        "update  `acctransaction` set `PelbevanRef`='Disable' where `Reference`='" + b + "' AND `Type`='Invoice';", "Disabled");
                    if (ResetUnCloserBill != null)
                    {
                        ResetUnCloserBill(this.DataContext, e);
                    }
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    // On failure only the message is shown, and the reset event is not raised.
                    MessageBox1.Debug(ex.Message, "");
                }
            }
        }
    }
}
