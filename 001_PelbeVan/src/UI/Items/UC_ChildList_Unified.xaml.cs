using System.Windows.Controls;
using System.Windows.Data;
using ZendeRix.VM.Stock;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// The child-item list of Pages/Stock/ChildList2: every child code with its parent, over the
    /// page's ChildListVM, narrowed by the search text (parent, child name, code or alias).
    /// </summary>
    public partial class UC_ChildList_Unified : UserControl
    {
        public UC_ChildList_Unified()
        {
            InitializeComponent();
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var q = txtSearch.Text.Trim();
            var view = CollectionViewSource.GetDefaultView(grdChildren.ItemsSource);
            if (view == null) return;
            view.Filter = q.Length == 0 ? null : o => o is ChildListVM.ChildRow r &&
                (Has(r.ParentName, q) || Has(r.Child?.Name, q) || Has(r.Child?.Code, q) || Has(r.Child?.Alias, q));
        }

        private static bool Has(string? text, string q) =>
            text != null && text.Contains(q, System.StringComparison.OrdinalIgnoreCase);
    }
}
