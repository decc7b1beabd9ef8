/*
 * Loads the production items grid. On each key release in a bound text box, it asks the production
 * model of the bound ProductionMain to recompute its inputs.
 */
using System.Printing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using Wpf.Ui.Controls;
using System.Windows.Threading;
using PelbeVan.cs;
using static PelbeVan.cs.MessageBox1;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Diagnostics.Eventing.Reader;
using System.Windows.Controls.Primitives;
using ZendeRix.Models;
using PdfiumViewer;
using WooCommerceNET;
using System.Diagnostics.Eventing;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.PProduction;
using WooCommerceNET.WooCommerce.v3;
using static ZendeRix.Models.InvetoryModel.PurchaseVariants;
using QRCoder;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UIgrdProdItems.xaml
    /// </summary>
    public partial class UIgrdProdItems : System.Windows.Controls.UserControl
    {
        public UIgrdProdItems()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Runs on every key release, including navigation keys, so the recompute follows each
        /// keystroke. It assumes the DataContext is a ProductionMain with ProductMore set.
        /// </summary>
        private void TextBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            (DataContext as ProductionMain).ProductMore.production.InputChange();
           
        }
    }

  
}
