/*
 * Forwards key presses to the shared tab-navigation helper, and recomputes the current invoice's
 * supply type when a checkbox is checked.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using System.Windows;
using System.Windows.Input;

namespace PelbeVan.UI.MainWindow
{
    public partial class UC_ExportInfo
    {
        public UC_ExportInfo()
        {
            InitializeComponent();
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.PelbeVanInvoiceHelper.SetSupplyType(InvoiceStatic._CurrentInvoice);
        }

    }
}
