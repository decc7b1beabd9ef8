/*
 * Lets the user pick, clear, add or edit the customer on the shared current invoice
 * (InvoiceStatic._CurrentInvoice), and redeem that customer's loyalty points. Picking from the
 * list by Enter or mouse goes through SelectCust. SelectCust sets CustomerSelected, applies
 * customer-group pricing when it is on, loads the reward-point settings and moves focus to the
 * item search box of the parent MW_Trading. The add and edit dialogs finish in AfterNewCust, which
 * reloads all customers and selects the one given by lastcus, or else the current one.
 */
using MaterialDesignThemes.Wpf;
using PelbeVan.CRM;
using PelbeVan.cs;
using PelbeVan.Inventoryx;
using PelbeVan.Sales;
using PelbeVan.ViewModel.SALES.Sale;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ZendeRix.Models.SalesModel;

using Constants = ZendeRix.Constants;

namespace PelbeVan.UI.MainWindow
{
    public partial class UC_CustomerCard : UserControl
    {
        public UC_CustomerCard()
        {
            InitializeComponent();
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // Blanking lastcus means a later AfterNewCust keeps the invoice's own cosid instead of
            // a previously remembered customer.
            SettingsModel._PelbevanSet.lastcus = "";
            ZendeRix.cs.PelbeVanInvoiceHelper.ClearCustomer(InvoiceStatic._CurrentInvoice);
            InvoiceStatic._CurrentInvoice.CustomerSearch = "";
            InvoiceStatic._CurrentInvoice.Shipmentx.Interstate = false;
            // The payment object is disposed and then set back to cash as the default.
            InvoiceStatic._CurrentInvoice.invPay.DisposeX();
            InvoiceStatic._CurrentInvoice.invPay.XCash = true;
            coslist.SelectedItem = null;

            // Price groups are rebuilt from the item's multiPrice entries only when there are
            // some. Otherwise priceGroupList is left as it is.
            if (InvoiceStatic._CurrentInvoice._InvoiceData.item_More.multiPrice.Count > 0)
            {
                InvoiceStatic._CurrentInvoice._InvoiceData.priceGroupList.Clear();
                foreach (var mp in InvoiceStatic._CurrentInvoice._InvoiceData.item_More.multiPrice)
                {
                    // Only entries with no price group and a positive price are kept. For example,
                    // ("", 10), ("A", 12) and ("", 0) leave only the first.
                    if (mp.PriceGroup == "" && mp.GPrice > 0)
                    {
                        InvoiceStatic._CurrentInvoice._InvoiceData.AddPriceGroup(mp);
                    }
                }
            }
            // Supply type is recalculated after Interstate has been cleared above, so the reset
            // takes effect.
            ZendeRix.cs.PelbeVanInvoiceHelper.SetSupplyType(InvoiceStatic._CurrentInvoice);
        }

        private void Button_Click_161(object sender, RoutedEventArgs e)
        {
            // MySQLString returns text, so the count is compared with the string "0". The row with
            // id -7 is created once, the first time it is missing.
            if (PelbeVanDb.MySQLString("SELECT count(*) AS 'count' FROM `accounts` WHERE id = '-7'") == "0")
            {
                PelbeVanDb.MySQLWork("INSERT INTO `accounts` (`id`, `AccountName`, `Alias`, `Group`, `subGroup`, `Address`, `Address1`, `BankDetails`, `taxble`, `TaxRegNo`, `OpDate`, `Opening`, `status`, `moredetails`) VALUES \r\n('-7', 'Loyalty Point', '', '14', '121', '', '', 'null', '0', '', '0001-01-01', '0', '', 'null')", "", "");//for loyalty point
            }

            new CusRedeem(InvoiceStatic._CurrentInvoice.Customerx.cosid).ShowDialog();
            // After the modal redeem dialog closes, the list selection is re-applied. SelectCust
            // returns at once if nothing is selected.
            SelectCust();        
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            var service = PelbeVanHelper2.GetService();
            service.OpenCustomerAdd(InvoiceStatic._CurrentInvoice.Customerx.cosid);
            AfterNewCust();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // In InterBranch mode the counterpart is a location, so the location dialog opens
            // instead of the customer dialog.
            if (InvoiceStatic._CurrentInvoice.BillMode == Constants.BillMode.InterBranch)
            {
                OpenLocationAdd();
            }
            else
            {
                var service = PelbeVanHelper2.GetService();
                service.OpenCustomerAdd("");
            }
            AfterNewCust();
        }
        public async void OpenLocationAdd()
        {
            // The dialog is modal, so the location list is reloaded only after it closes. The
            // view's DataContext must be an InvoiceMainDatas for the reload call.
            new StockTransferLocation(new LocationModel(), Constants.LocationWindowType.Location).ShowDialog();
            await ItemsModel._locationList.LocationList();
            InvoiceMainDatas Datas = DataContext as InvoiceMainDatas;
            Datas.ReloadLocationList();

        }

        public async void AfterNewCust()
        {
            // A non-empty lastcus wins. For example, lastcus "C12" makes cosid "C12", while an
            // empty lastcus keeps the existing cosid.
            InvoiceStatic._CurrentInvoice.Customerx.cosid = SettingsModel._PelbevanSet.lastcus == "" ? InvoiceStatic._CurrentInvoice.Customerx.cosid : SettingsModel._PelbevanSet.lastcus;
            await ZendeRix.cs.PelbeVanInvoiceHelper.LoadAllCustomer();
            ZendeRix.cs.PelbeVanInvoiceHelper.SelectCustomer(InvoiceStatic._CurrentInvoice, InvoiceStatic._CurrentInvoice.Customerx.cosid);
            InvoiceStatic._CurrentInvoice.UI.CustomerSearchShow = false;
        }

        private void btnHistory_Click(object sender, RoutedEventArgs e)
        {
            new SaleHistory(InvoiceStatic._CurrentInvoice).ShowDialog();
        }

        private void cosname1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter takes the first match of the filtered customers, and does nothing when the
                // filter is null or empty.
                if (InvoiceStatic._CurrentInvoice.CustomerFilterList != null && InvoiceStatic._CurrentInvoice.CustomerFilterList.Count() > 0)
                {
                    InvoiceStatic._CurrentInvoice.CustomerSelected = InvoiceStatic._CurrentInvoice.CustomerFilterList.First();
                }
            }
        }
        public void LoadRewardData()
        {
            var rewardpoints = PelbeVanDb.MySQLString("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'RewardPoints'; ");
            // If the stored text is not valid JSON, the previously loaded _SalesPoint is kept, and
            // IsRedeem follows its isActive.
            if (ZendeRix.cs.ZendeRixHelper.IsValidJson(rewardpoints))
            {
                PelbevanPref._SalesPoint = Newtonsoft.Json.JsonConvert.DeserializeObject<SalesPoint>(rewardpoints);
            }
            InvoiceStatic._CurrentInvoice.Customerx.IsRedeem = PelbevanPref._SalesPoint.isActive;
        }
        private void cosname1_KeyUp(object sender, KeyEventArgs e)
        {
            // Down moves from the search text into the list and selects the first row, so Enter
            // can then choose it.
            if (e.Key == Key.Down)
            {
                coslist.Focus();
                coslist.SelectedIndex = 0;
            }
        }
        private async void SelectCust()
        {
            if (coslist.SelectedItem == null)
            {
                return;
            }

            InvoiceStatic._CurrentInvoice.CustomerSelected = coslist.SelectedItem as Customer;
            // Group pricing runs only when the setting is on, the customer has a group and the
            // item has multiple prices.
            if (SettingsModel._PelbevanSet.GroupPrice && !String.IsNullOrEmpty(InvoiceStatic._CurrentInvoice.Customerx.group) && InvoiceStatic._CurrentInvoice._InvoiceData.item_More.multiPrice.Count > 0)
            {
                await ZendeRix.cs.PelbeVanInvoiceHelper.priceselectfun(InvoiceStatic._CurrentInvoice);
            }
            LoadRewardData();
            var mw_trading = PelbeVan.cs.PelbeVanHelper1.FindParentUserControl<MW_Trading>(this);
            // Focus moves to item search only when this control is hosted inside an MW_Trading.
            if(mw_trading != null)
            {
                mw_trading.ucItemSearch.uidtxt.Focus();
            }
          

        }

        private void coslist_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SelectCust();
            }
            if (e.Key == Key.Up)
            {
                // Up on the first row hands focus back to the search box.
                if (coslist.SelectedIndex == 0)
                {
                    cosname1.Focus();
                }
            }
        }

        private void coslist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SelectCust();
        }
    }
}
