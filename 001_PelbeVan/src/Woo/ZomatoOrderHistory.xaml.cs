using System.Windows;
using System.Windows.Controls;
using static ZendeRix.Models.Zomato;

namespace PelbeVan.Woo
{
    /// <summary>
    /// The Zomato order history the widget loaded (Zomato._ZomHistoryVM.History); Open shows an
    /// order, from where it can be billed.
    /// </summary>
    public partial class ZomatoOrderHistory : Window
    {
        public ZomatoOrderHistory()
        {
            InitializeComponent();
            listHistory.ItemsSource = _ZomHistoryVM.History?.snippets;
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is not ZomOrderHistorySnippet snippet || snippet.id == null) return;
            var win = new ZomatoOrder(snippet.id.ToString()) { Owner = this };
            win.ShowDialog();
            listHistory.Items.Refresh();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
