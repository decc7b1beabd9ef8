using ZendeRix.cs;
using System.Linq;
using System.Windows;
using static ZendeRix.Models.Zomato;

namespace PelbeVan.Woo
{
    /// <summary>
    /// The Zomato restaurant(s) of the signed-in partner account (Zomato._ZomRestInfo) and whether
    /// each takes delivery orders now; Refresh reads them again through ZomatoHelper.
    /// </summary>
    public partial class ZomatoShopInfo : Window
    {
        public ZomatoShopInfo()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) => ShowInfo();

        private void ShowInfo()
        {
            var rows = _ZomRestInfo.entities
                .Select((x, i) => new { No = i + 1, Status = x.delivery_status == 0 ? "Online" : "Offline" })
                .ToList();
            grdRestaurants.ItemsSource = rows;
            tbEmpty.Text = rows.Count == 0 ? ZendeRix.Properties.language.lang.Nodatatoshow : "";
        }

        private async void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await ZomatoHelper.RestaurantInfo();
            ShowInfo();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
