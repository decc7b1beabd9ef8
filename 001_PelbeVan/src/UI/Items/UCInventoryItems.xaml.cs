using ZendeRix.VM.Purchase;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

using Timer = System.Timers.Timer;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCInventoryItems.xaml
    /// </summary>
    public partial class UCInventoryItems : UserControl
    {
        public UCInventoryItems()
        {
            // Builds the empty Grid from UCInventoryItems.xaml; no timer or data is set up here.
            InitializeComponent();
        }
    }
}
