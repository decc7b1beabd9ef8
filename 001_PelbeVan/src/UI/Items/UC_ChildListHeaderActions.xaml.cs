using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Stock;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Header buttons of the child-item list page (Pages/Stock/ChildList2): the list summary and a
    /// refresh that reloads every child code. DataContext is the page's ChildListVM.
    /// </summary>
    public partial class UC_ChildListHeaderActions : UserControl
    {
        public UC_ChildListHeaderActions()
        {
            InitializeComponent();
        }

        private async void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ChildListVM vm)
                await vm.LoadAllChildrenAsync();
        }
    }
}
