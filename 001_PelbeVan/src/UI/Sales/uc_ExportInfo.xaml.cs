/*
 * An export-details panel whose only handler passes its key events to the shared NextTab helper.
 */
using PelbeVan.cs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.Sales
{
    public partial class UC_ExportInfo : UserControl
    {
        public UC_ExportInfo()
        {
            InitializeComponent();
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
    }
}
