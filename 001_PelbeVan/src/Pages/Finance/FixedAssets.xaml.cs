/*
 * Page code-behind that turns a double-click on the register into the view model's edit command.
 */
using ZendeRix.VM.Finance;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Pages.Finance
{
    public partial class FixedAssets : Page
    {
        public FixedAssets()
        {
            InitializeComponent();
        }

        private void Register_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Edits only when a view model, a selected asset and an executable command all exist;
            // otherwise the double-click does nothing.
            if (DataContext is FixedAssetsVM vm && vm.SelectedAsset is not null && vm.EditAssetCommand.CanExecute(null))
                vm.EditAssetCommand.Execute(null);
        }
    }
}
