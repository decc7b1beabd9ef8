/*
 * A WPF window that lets a user try e-invoice operations by hand. On load it binds to a shared
 * e-invoice view model and government GSTIN info, and shows the stored client id and secret. Each
 * button awaits one static method on GSTINeInvoiceHelper, passing text typed into the window. Load
 * Invoice fills _InvoiceDtx and writes it as indented JSON to the view model, and Generate IRN
 * then sends that same object.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using ZendeRix.Models;
using ZendeRix.VM;
using EinvoiceAuth;

namespace PelbeVan.Accounts;

/// <summary>
/// Interaction logic for GstinEInvoice.xaml
/// </summary>
public partial class GstinEInvoice : Window
{
    /// <summary>
    /// Shared by the load and generate handlers, so Generate IRN sends whatever was last loaded, or
    /// a freshly constructed object if nothing was loaded.
    /// </summary>
    public ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx = new ZendeRix.Models.SalesModel.InvoiceMainDatas();
    public GstinEInvoice()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        this.DataContext = GstinEInvoiceModel._eInvoiceVM;
        spnlGov.DataContext = PelbevanPref._govRules.gstinInfo;
        // The credentials are copied into the boxes once, and this class never writes edits back.
        txt_client_id.Text = ZendeRix.VM.EInvoiceVMStatic._EInvoiceVM.client_id;
        txt_client_secret.Text = ZendeRix.VM.EInvoiceVMStatic._EInvoiceVM.client_secret;
    }

    private async void btnAuth_Click(object sender, RoutedEventArgs e)
    {
        await GSTINeInvoiceHelper.Authenticate();
    }

    private async void btnGstDetails_Click(object sender, RoutedEventArgs e)
    {
        await EinvoiceAuth.GSTINeInvoiceHelper.GetGstDetails(txtTestGstNo.Text);
    }

    private async void btnSyncGstDetails_Click(object sender, RoutedEventArgs e)
    {
        await EinvoiceAuth.GSTINeInvoiceHelper.SyncGstDetailsCp(txtTestGstNo.Text);
    }

    private async void btnPing_Click(object sender, RoutedEventArgs e)
    {
        await GSTINeInvoiceHelper.Ping();
    }

    private async void btnLoadInvoice_Click(object sender, RoutedEventArgs e)
    {
        // The number is used exactly as typed, and nothing here checks it for being empty.
        _InvoiceDtx.InvoiceNo = invNo.Text;
        _InvoiceDtx.Table = "sales_items";
        // Unknown: the bill is read whatever its mode.
        _InvoiceDtx.BillMode = ZendeRix.Constants.BillMode.Unknown;
        await _InvoiceDtx.LoadInvoice("", false, false, false);
        // The whole loaded object is serialized so the user can inspect it before generating an
        // IRN.
        GstinEInvoiceModel._eInvoiceVM.Respose = JsonConvert.SerializeObject(_InvoiceDtx, Formatting.Indented);
    }

    private async void btnGenerateIRN_Click(object sender, RoutedEventArgs e)
    {
        await EinvoiceAuth.GSTINeInvoiceHelper.GenerateEinvoice(_InvoiceDtx);
    }

    private async void btnLoadIRN_Click(object sender, RoutedEventArgs e)
    {
        await EinvoiceAuth.GSTINeInvoiceHelper.GetIRNDetails(txtIRN.Text);
    }

    private async void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        // The IRN, reason and remark are passed as typed, with no checks in this handler.
        await EinvoiceAuth.GSTINeInvoiceHelper.CancelIRN(txtCancelIRN.Text,txtCnlRsn.Text,txtCnlRem.Text);
    }
}
