using System.Windows.Controls;

namespace PelbeVan.Dialogs.Items
{
    /// <summary>
    /// The warranty/guarantee editor of the item master (DataContext =
    /// PelbeVan.ViewModel.ItemWarrantyGuaranteeDialogVM), shown in PelbeVanDialogHost.
    /// </summary>
    public partial class ItemWarrantyGuaranteeEdit : UserControl
    {
        public ItemWarrantyGuaranteeEdit()
        {
            InitializeComponent();
        }
    }
}
