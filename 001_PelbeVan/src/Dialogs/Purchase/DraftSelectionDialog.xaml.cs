using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.ViewModel;

namespace PelbeVan.Dialogs.Purchase
{
    /// <summary>
    /// Lists the purchase drafts (DataContext = DraftSelectionDialogVM); a double click continues
    /// the clicked draft.
    /// </summary>
    public partial class DraftSelectionDialog : UserControl
    {
        public DraftSelectionDialog()
        {
            InitializeComponent();
        }

        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is DraftSelectionDialogVM vm && vm.SelectedDraft != null)
                vm.OpenDraftCommand.Execute(vm.SelectedDraft);
        }
    }
}
