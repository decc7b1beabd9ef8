/*
 * Runs the order payment panel for the shared InvoiceStatic._CurrentInvoice. It fills the
 * advance-account combo when the control loads. The save and print buttons go through
 * SalesOrderSave, which sets booking or sales-order details and checks for a customer before
 * calling saveandprint. Every method reads and writes that shared invoice directly.
 */
using PelbeVan;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Constants;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for UC_OrderPay.xaml
    /// </summary>
    public partial class UC_OrderPay : UserControl
    {
        public UC_OrderPay()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadBankAccounts();
        }

        public async void LoadBankAccounts()
        {
            // Clearing first keeps repeated Loaded events from adding the same accounts twice.
            cmbSalesOrderAdvAcc.Items.Clear();
            // The query returns rows whose Group is 3 or whose id is -2, sorted by AccountName;
            // nothing is added when it returns null or an empty table.
            var dt = await PelbeVanDb.MySQLSelectAda("SELECT * FROM accounts WHERE `Group`=3 OR `id`=-2 ORDER BY `AccountName`", true);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (System.Data.DataRow item in dt.Rows)
                {
                    // The id goes into Tag as a string and the whole DataRow into DataContext, so
                    // each item carries both its name and its row.
                    var Items = new ComboBoxItem() { Content = item["AccountName"].ToString(), Tag = item["id"].ToString(), DataContext = item };
                    cmbSalesOrderAdvAcc.Items.Add(Items);
                }
            }
        }
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {

            // Only unchecking clears sentWhatsapp; checking the box leaves the invoice flag as it
            // was.
            if (Orderwhatsappp.IsChecked == false)
            {
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.sentWhatsapp = false;
            }
        }

        private void Button_Click_20(object sender, RoutedEventArgs e)
        {
            SalesOrderSave();
        }
        public void SalesOrderSave(bool print = false)
        {
            BillMode mode = BillMode.Bill1;
            bool SMS = false;
            // mode starts as Bill1 and changes only for Booking and SalesOrder invoices, and both
            // of those move the invoice and its job card to the orders table.
            if (ZendeRix.cs.InvoiceStatic._CurrentInvoice.BillMode == BillMode.Booking)
            {
                // An existing PrevInvno or PrevTable is kept, so saving a booking again does not
                // replace the first invoice number and table.
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.PrevInvno = !string.IsNullOrEmpty(ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.PrevInvno) ? ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.PrevInvno : ZendeRix.cs.InvoiceStatic._CurrentInvoice.InvoiceNo;
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.PrevTable = !string.IsNullOrEmpty(ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.PrevTable) ? ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.PrevTable : ZendeRix.cs.InvoiceStatic._CurrentInvoice.Table;
                mode = BillMode.Booking; ZendeRix.cs.InvoiceStatic._CurrentInvoice._jobCard.table = ZendeRix.cs.InvoiceStatic._CurrentInvoice.Table = "orders";
            }
            else if (ZendeRix.cs.InvoiceStatic._CurrentInvoice.BillMode == BillMode.SalesOrder)
            {
                if (!SettingsModel._PelbevanSet.MobileOrder)
                {
                    SMS = false;
                }
                mode = BillMode.SalesOrder; ZendeRix.cs.InvoiceStatic._CurrentInvoice._jobCard.table = ZendeRix.cs.InvoiceStatic._CurrentInvoice.Table = "orders";
            }


            if (RemDate.SelectedDate.HasValue)
            {
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.RemDate = RemDate.SelectedDate.Value.ToString("yyyy-MM-dd");
            }
            // A positive advance needs a customer, because saveandprint uses its cosid as the
            // payee; with no advance, saving goes ahead without one.
            if (ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.AdvanceAmount > 0)
            {
                if (!string.IsNullOrEmpty(ZendeRix.cs.InvoiceStatic._CurrentInvoice.Customerx.cosid))
                {
                    saveandprint(mode, print, SMS);
                }
                else
                {
                    MessageBox1.Alert("Please Select a Customer");
                }
            }
            else
            {
                saveandprint(mode, print, SMS);
            }
        }
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            SalesOrderSave(true);
        }
        public async void saveandprint(BillMode inovicetype, bool print = true, bool SMS = false)
        {
            ZendeRix.cs.InvoiceStatic._CurrentInvoice.Shipmentx.roundoff = ZendeRix.cs.InvoiceStatic._CurrentInvoice.roundoff;
            // invPay is disposed and refilled. invTotal is the rounded total plus the advance, so
            // 900 and 100 give 1000, and the advance is added as an Other payment against AdvAcc.
            if (ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.AdvanceAmount > 0)
            {
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.invPay.Dispose();
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.invPay.invTotal = ZendeRix.cs.InvoiceStatic._CurrentInvoice.totalSumRound + ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.AdvanceAmount;
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.invPay.XPart = true;
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.invPay.TAdv = ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.AdvanceAmount;
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.invPay.Payee = ZendeRix.cs.InvoiceStatic._CurrentInvoice.Customerx.cosid;
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.invPay.AddaddPay(new ZendeRix.Models.SalesModel.AdditionalPayment() { amt = ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.AdvanceAmount, OtherID = ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.AdvAcc, ccc = "Other" });
            }
            if (ZendeRix.cs.InvoiceStatic._CurrentInvoice.printBarcode)
            {
                // The lambda always returns true, so All visits every line; a StickerQty of 0 or
                // less becomes 1, so each line gets at least one sticker.
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.Data.All(x =>
                {
                    x.moreDetails.StickerQty = x.moreDetails.StickerQty > 0 ? x.moreDetails.StickerQty : 1;
                    return true;
                });
            }

            // Bookings on the orders table go to saveJobCard, which is not awaited, and hide the
            // order payment panel; all other cases await SaveInvoice with the print and SMS flags.
            if (inovicetype == BillMode.Booking && ZendeRix.cs.InvoiceStatic._CurrentInvoice.Table == "orders")
            {
                ZendeRix.cs.PelbeVanInvoiceHelper.saveJobCard(ZendeRix.cs.InvoiceStatic._CurrentInvoice, print);
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.UI.ShowOrderPayment = false;
            }
            else
            {
                await ZendeRix.cs.PelbeVanInvoiceHelper.SaveInvoice(ZendeRix.cs.InvoiceStatic._CurrentInvoice, print, true, SMS);
            }
        }
    }
}
