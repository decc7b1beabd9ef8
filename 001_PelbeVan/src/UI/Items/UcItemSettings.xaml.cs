/*
 * A settings panel that takes a bulk item edit view model from its creator and uses it as its data
 * context; saving hands off to that view model, then closes the hosting window.
 */
using ZendeRix.VM.Stock;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;
using ZendeRix.VM;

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
            bulkItemEditVM = _bulkItemEditVM;
            this.DataContext = bulkItemEditVM;
            this.InitializeComponent();
        }

        /// <summary>Stores the settings (BulkItemEditVM.SaveSettings) and closes the panel.</summary>
        private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            bulkItemEditVM.SaveSettings();
            // GetWindow gives null when the control is not inside a window, and then nothing is
            // closed.
            Window.GetWindow(this)?.Close();
        }
    }
}
