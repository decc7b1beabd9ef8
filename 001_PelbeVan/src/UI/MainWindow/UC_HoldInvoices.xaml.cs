/*
 * Shows the held invoices and lets the user resume or cancel one. Resuming asks for confirmation
 * when the cart has lines, then copies the held invoice into the current invoice. It then restores
 * edit details and removes the held entry from InvoiceStatic._invoiceList. Cancelling asks for
 * confirmation and removes the entry.
 */
using MaterialDesignThemes.Wpf;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using System.Linq.Expressions;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Controls.Primitives;
using System.Diagnostics.Eventing.Reader;

using Constants = ZendeRix.Constants;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for UC_HoldInvoices.xaml
    /// </summary>
    public partial class UC_HoldInvoices : UserControl
    {
        public UC_HoldInvoices()
        {
            InitializeComponent();
            // Each card's button gets its InvoiceMainDatas from this list through its DataContext.
            cardMain.DataContext = InvoiceStatic._invoiceList;
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            InvoiceMainDatas _selectedHoldInv = (sender as Button).DataContext as InvoiceMainDatas;
            InvoiceMainDatas _InvoiceDtx = InvoiceStatic._CurrentInvoice;
            // The window type is captured before copying, so the tab layout is refreshed only when
            // the resumed invoice has a different TabX.
            Constants.SalesWindowType _oldType = _InvoiceDtx.TabX;

            // Confirmation is asked only when the current cart has lines. Answering No leaves both
            // the cart and the hold list untouched.
            if (_InvoiceDtx.Data.Count > 0)
            {
                if (await MessageBox1.ShowMD("Your cart is not empty. You may lose carted items. Are you sure you want to continue?", "Confirm", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None) == Constants.MessageBoxResult.No)
                {
                    return;
                }
            }

            _InvoiceDtx.CopyFromSource(_selectedHoldInv);
            if (_oldType != _InvoiceDtx.TabX)
            {
                var service = PelbeVanInvoiceHelper2.GetService();
                service.tabhide(_InvoiceDtx);
            }
            // When resuming an edit, the earlier invoice number and date are restored. Invoices
            // from sales_items disable both job buttons, and orders disable only jobEstimatebtn.
            if (_InvoiceDtx.editing)
            {
                _InvoiceDtx.InvoiceNo = _InvoiceDtx.Orderx.PrevInvno;
                _InvoiceDtx.Date = _InvoiceDtx.Orderx.PrevDate;
                if (_InvoiceDtx.Table == Constants.Table.sales_items.ToString())
                {
                    _InvoiceDtx.UI.jobEstimatebtn = _InvoiceDtx.UI.btnJCSave = false;
                }
                else if (_InvoiceDtx.Table == Constants.Table.orders.ToString())
                {
                    _InvoiceDtx.UI.jobEstimatebtn = false;
                }
            }
            // The held entry is removed only after a successful copy, so declining the prompt
            // keeps it listed.
            InvoiceStatic.Remove_invoiceList(_selectedHoldInv);
            DataContext = _InvoiceDtx;
        }

        private async void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (await MessageBox1.ShowMD("Are you sure you want to cancel the hold invoice?", "Confirm", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None) == Constants.MessageBoxResult.No)
            {
                return;
            }
            InvoiceStatic.Remove_invoiceList((sender as Button).DataContext as InvoiceMainDatas);
        }
    }
}
