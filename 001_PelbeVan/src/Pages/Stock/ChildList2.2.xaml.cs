/*
 * Child list page bound to the static ChildListVmStatic.VM. On load it installs a header action
 * control that shares that VM, and it starts loading children when none are counted yet. On unload
 * it removes the control if the control is still shown.
 */
using PelbeVan.UI.Items;
using PelbeVan.ViewModel;
using ZendeRix.VM.Stock;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;

namespace PelbeVan.Pages.Stock
{
    public partial class ChildList2 : Page
    {
        private UC_ChildListHeaderActions? _headerActions;

        public ChildList2()
        {
            DataContext = ChildListVmStatic.VM;
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            SetHeaderContent();

            // Auto-load on page open if data is empty
            if (DataContext is ChildListVM vm && vm.totalChildCount == 0)
            {
                // The load task is discarded, so the page finishes loading without waiting for it;
                // a count still at zero triggers the load again on every later load.
                _ = vm.LoadAllChildrenAsync();
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearHeaderContent();
        }

        private void SetHeaderContent()
        {
            _headerActions = new UC_ChildListHeaderActions()
            {
                DataContext = this.DataContext
            };
            MainStatic.mainVM.RightHeaderContent = _headerActions;
        }

        private void ClearHeaderContent()
        {
            if (MainStatic.mainVM.RightHeaderContent == _headerActions)
            {
                MainStatic.mainVM.RightHeaderContent = null;
            }
        }
    }
}
