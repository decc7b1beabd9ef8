/*
 * A customer search dialog for the current invoice. Clicking a customer puts it on the invoice and
 * closes the window. The new and edit buttons open the customer form and then re-select a
 * customer. Cancel clears the customer fields and resets the supply type.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;

namespace PelbeVan.UI.MainWindow;

/// <summary>
/// Interaction logic for UC_Rest_SearchCustomer.xaml
/// </summary>
public partial class UC_Rest_SearchCustomer : UserControl
{
    public UC_Rest_SearchCustomer()
    {
        InitializeComponent();
    }
    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        InvoiceStatic._CurrentInvoice.UI.ShowCustDialog = false;
    }
    /// <summary>
    /// The customer clicked in the list is put on the bill (read in full by its id) before
    /// OnSelectCust runs; then the dialog window closes.
    /// </summary>
    private async void coslist_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is not InvoiceMainDatas inv || coslist.SelectedItem is not Customer cust)
            return;
        await PelbeVanInvoiceHelper.SelectCustomer(inv, cust.cosid);
        await inv.OnSelectCust();
        Window.GetWindow(this)?.Close();
    }
    private void btnNewCust_Click(object sender, RoutedEventArgs e)
    {
        // An empty id opens the form for a new customer, while the edit button passes the current
        // customer's id.
        PelbeVanHelper2.GetService().OpenCustomerAdd("");
        AfterNewCust();
    }
    private void btnEdit_Click(object sender, RoutedEventArgs e)
    {
        PelbeVanHelper2.GetService().OpenCustomerAdd(InvoiceStatic._CurrentInvoice.Customerx.cosid);
        AfterNewCust();
    }
    /// <summary>
    /// Takes the settings' lastcus id when it is not empty, otherwise keeps the current id, then
    /// reloads every customer before selecting so the new or edited record can be found.
    /// </summary>
    public async void AfterNewCust()
    {
        InvoiceStatic._CurrentInvoice.Customerx.cosid = SettingsModel._PelbevanSet.lastcus == "" ? InvoiceStatic._CurrentInvoice.Customerx.cosid : SettingsModel._PelbevanSet.lastcus;
        await PelbeVanInvoiceHelper.LoadAllCustomer();
        PelbeVanInvoiceHelper.SelectCustomer(InvoiceStatic._CurrentInvoice, InvoiceStatic._CurrentInvoice.Customerx.cosid);
        InvoiceStatic._CurrentInvoice.UI.CustomerSearchShow = false;
    }
    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Clears the customer, the search text and the payee, deselects the list, and then calls
        // SetSupplyType with true.
        InvoiceStatic._CurrentInvoice.Customerx.Dispose();
        InvoiceStatic._CurrentInvoice.CustomerSearch = "";
        InvoiceStatic._CurrentInvoice.invPay.Payee = "";
        coslist.SelectedItem = null;
        PelbeVanInvoiceHelper.SetSupplyType(InvoiceStatic._CurrentInvoice, true);
    }
}
