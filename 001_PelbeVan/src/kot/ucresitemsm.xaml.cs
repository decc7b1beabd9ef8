/*
 * Shows one CodeAdv item tile and adds that item to the current invoice when it is clicked. The
 * click converts the tile's CodeAdv into invoice data, clears two UI flags on the invoice, then
 * awaits AddData. Loading looks up the item's picture by its maincode.
 */
using Microsoft.VisualBasic.FileIO;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SystemIO = System.IO;
using Path = System.IO.Path;
using Button = System.Windows.Controls.Button;
using UserControl = System.Windows.Controls.UserControl;
using static System.Collections.Specialized.BitVector32;
using System.Diagnostics.Contracts;
using MaterialDesignThemes.Wpf;
using System.Windows.Controls.Primitives;
using System.Media;
using System.Net.Sockets;
using System.Windows.Markup;
using MessageBox = System.Windows.MessageBox;

namespace PelbeVan.kot
{
    public partial class UCResItemsM : UserControl
    {
        public UCResItemsM()
        {
            InitializeComponent();
        }
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // The conversion, the flag resets and AddData run in this order, each awaited before
            // the next.
            await ZendeRix.cs.PelbeVanInvoiceHelper.ToinvoiceDataChi(InvoiceStatic._CurrentInvoice, this.DataContext as CodeAdv);
            InvoiceStatic._CurrentInvoice.UI.dialogChi = false;
            InvoiceStatic._CurrentInvoice.UI.ChiItem = false;
            await InvoiceStatic._CurrentInvoice.AddData();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // When itemImg returns null, imgItemx is collapsed and imgItem keeps its existing
            // source.
            var image = PelbeVan.cs.PelbeVanHelper1.itemImg((this.DataContext as CodeAdv).maincode.ToString());
            if (image != null)
            {
                imgItem.Source = image;
            }
            else
            {
                imgItemx.Visibility = Visibility.Collapsed;
            }
        }
    }
}
