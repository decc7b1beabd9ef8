/*
 * A small window of extra invoice actions, where each button hands an invoice to a
 * PelbeVanInvoiceHelper routine or opens the split-bill dialog. Most handlers act on the shared
 * InvoiceStatic._CurrentInvoice. Only the discount-reset button uses the invoice passed to the
 * constructor. The print, new-invoice, new-customer and discount-reset buttons close the window
 * once the helper returns, while the search, total-discount and split-bill buttons leave it open.
 */
using System.Drawing;
using System.IO;
using System.Net.Cache;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using static PelbeVan.cs.RawPrinterHelper;
using CheckBox = System.Windows.Controls.CheckBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Path = System.IO.Path;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using ComboBox = System.Windows.Controls.ComboBox;
using ListViewItem = System.Windows.Controls.ListViewItem;
using Point = System.Windows.Point;
using WooCommerceNET;
using ZendeRix.Models.SalesModel;
using ZendeRix.Constants;
using NPOI.POIFS.Crypt;

namespace PelbeVan.Sales
{
    /// <summary>
    /// Interaction logic for MoreOptions.xaml
    /// </summary>
    public partial class MoreOptions : Window
    {
        /// <summary>
        /// Invoice given at construction; only New_Copy1_Click reads it, every other handler goes
        /// through InvoiceStatic._CurrentInvoice.
        /// </summary>
        InvoiceMainDatas _InvoiceDtx;


        public MoreOptions(InvoiceMainDatas InvoiceDtx){
         _InvoiceDtx = InvoiceDtx;
            InitializeComponent();
            
        }
        private void printbtn_Copy3_Click(object sender, RoutedEventArgs e)
        {
            // The true flag is passed straight to the helper; the window closes once the call
            // returns.
            ZendeRix.cs.PelbeVanInvoiceHelper.printwhithsaveEstimate(InvoiceStatic._CurrentInvoice,true);
            this.Close();
        }

        private void printbtn_Copy2_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.PelbeVanInvoiceHelper.newinvoice(InvoiceStatic._CurrentInvoice);
            this.Close();
        }
        private void EstimateBtn_Copy_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.PelbeVanInvoiceHelper.cusnew(InvoiceStatic._CurrentInvoice);
            this.Close();
        }

        private void EstimateBtn_Copy1_Click(object sender, RoutedEventArgs e)
        {
            // Only raises a flag on the invoice's UI state, so the search dialog depends on
            // whatever watches dialogSearchItem, and this window stays open.
            InvoiceStatic._CurrentInvoice.UI.dialogSearchItem = true;
        }

        private void creditbtn_Copy_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the print and new-invoice buttons, this leaves the window open after the
            // helper runs.
            ZendeRix.cs.PelbeVanInvoiceHelper.totaldicount(InvoiceStatic._CurrentInvoice);
        }

        private void New_Copy1_Click(object sender, RoutedEventArgs e)
        {
            // Calls UpdateDiscount with 0 and true on the constructor's invoice, not on
            // InvoiceStatic._CurrentInvoice.
            ZendeRix.cs.PelbeVanInvoiceHelper.UpdateDiscount(_InvoiceDtx, 0, true);
            this.Close();
        }

        private void creditbtn_Copy1_Click(object sender, RoutedEventArgs e)
        {
           // ShowDialog blocks until the split-bill window closes, and this window is still open
           // afterwards.
           new SplitBill(InvoiceStatic._CurrentInvoice).ShowDialog();
        }
    }
}
