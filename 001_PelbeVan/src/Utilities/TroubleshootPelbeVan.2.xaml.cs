/*
 * Window that loads its markup and binds all of it to a new TroubleshootSincAVM instance, with no
 * handlers of its own.
 */
using ZendeRix.VM.Settings;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for TroubleshootPelbeVan.xaml
    /// </summary>
    public partial class TroubleshootPelbeVan : FluentWindow
    {
        public TroubleshootPelbeVan()
        {
            InitializeComponent();
            DataContext = new TroubleshootSincAVM();
        }
    }
}
