/*
 * Troubleshooting window whose data context is a new view model created after the XAML loads.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Settings;

namespace PelbeVan.Utilities
{
    public partial class TroubleshootPelbeVan : Wpf.Ui.Controls.FluentWindow
    {
        public TroubleshootPelbeVan()
        {
            InitializeComponent();
            DataContext = new TroubleshootSincAVM();
        }
    }
}
