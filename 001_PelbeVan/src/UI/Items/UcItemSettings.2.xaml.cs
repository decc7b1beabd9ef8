/*
 * Item settings control bound to a bulk item edit view model from its creator.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Stock;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UcItemSettings.xaml
    /// </summary>
    public partial class UcItemSettings : UserControl
    {
        BulkItemEditVM bulkItemEditVM;
        public UcItemSettings(BulkItemEditVM _bulkItemEditVM)
        {
            // Assigned before InitializeComponent so bindings resolve as the XAML loads.
            bulkItemEditVM = _bulkItemEditVM; DataContext = bulkItemEditVM;
            InitializeComponent();
        }



    }
}
