/*
 * Code-behind for one unclosed-bill card bound to an UnpaidBills item. On load it picks the order
 * icon and color from OrderType, and it shows the disable button only when the sales access limit
 * allows it. Confirm raises the static ConfirmUnclosedBill event. Disable asks for confirmation,
 * logs the invoice total, marks the invoice's sales and accounting rows as Disable, then raises
 * ResetUnCloserBill. Both events pass the bill, not the control, as sender.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.Sales
{
    /// <summary>
    /// Interaction logic for UCUnclosedGrid.xaml
    /// </summary>
    public partial class UCUnclosedGrid : UserControl
    {
        /// <summary>
        /// Static, so one subscriber serves every card, and it stays referenced until it
        /// unsubscribes.
        /// </summary>
        public static event EventHandler ConfirmUnclosedBill;
        public static event EventHandler ResetUnCloserBill;
        public UCUnclosedGrid()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // These are exact, case-sensitive matches; any other OrderType gets a white icon and
            // keeps its current Symbol.
            if ((this.DataContext as UnpaidBills).OrderType == "Table Order")
            {
                this.iconOrder.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF0079FF");

                this.iconOrder.Symbol = SymbolRegular.FoodCake24;
            }
            else if ((this.DataContext as UnpaidBills).OrderType == "Home Delivery")
            {
                this.iconOrder.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFE6E800");
                this.iconOrder.Symbol = SymbolRegular.VehicleCar24;
            }
            else if ((this.DataContext as UnpaidBills).OrderType == "Take Away")
            {
                this.iconOrder.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFE86A00");
                this.iconOrder.Symbol = SymbolRegular.Food16;
            }
            else if ((this.DataContext as UnpaidBills).OrderType == "Online Order")
            {
                this.iconOrder.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF21B6F5");
                this.iconOrder.Symbol = SymbolRegular.Globe24;
            }
            else
            {
                this.iconOrder.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFFFF");
            }


            // Shown only when the invDisable flag is exactly true.
            if (PelbevanPref._accessLimit.sales.invDisable == true)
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
            // Marks the click handled so it does not bubble to containers holding the card.
            e.Handled = true;
        }

        private async void btnDisableInv_Click(object sender, RoutedEventArgs e)
        {
            if (await PelbeVan.cs.MessageBox1.ShowMD("Are you sure want Disable this?", "Confirm Disable", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.None, false)  == ZendeRix.Constants.MessageBoxResult.Yes)
            {
                try
                {
                    string ID = (this.DataContext as UnpaidBills).InvoiceNo.ToString();
                    if (ID == "")
                    {
                        MessageBox1.ShowN("No invoice selected", "", 2);
                        return;
                    }
                    // Quotes in the ID are escaped before it is spliced into the SQL literals
                    // below.
                    string safeId = MySql.Data.MySqlClient.MySqlHelper.EscapeString(ID);
                    // The total is summed before the status changes; for invoice 1005 totalling
                    // 250, the log text reads "1005 amount : 250".
                    string total = await PelbeVanDb.MySQLStringAsync("select sum(GTotal) from `sales_items`  where `InvoiceNo`='" + safeId + "'");
                    // One batch: the log row is written first, then the sales_items rows and the
                    // invoice's acctransaction rows are marked Disable.
                    await PelbeVanDb.MySQLWorkAsync("INSERT INTO `poslog` (`work`, `invoice`, `date`) VALUES ('invoice Disable', '" + safeId + " amount : " + total + "', '" + DateTime.Now.ToString("yyyy-MM-dd") + "');update `sales_items` set BillStatus='Disable'  where `InvoiceNo`='" + safeId + "';update  `acctransaction` set `PelbevanRef`='Disable' where `Reference`='" + safeId + "' AND `Type`='Invoice';", "Disabled");
                    // Reached only if the batch returns; an exception skips the event and goes to
                    // Debug.
                    if (ResetUnCloserBill != null)
                    {
                        ResetUnCloserBill(this.DataContext, e);
                    }
                    e.Handled = true;
                }
                catch (Exception p)
                {
                    MessageBox1.Debug(p.Message);
                }
                
            }
        }
    }
}
