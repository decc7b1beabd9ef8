/*
 * Saves the bound order status form as JSON in a pelbevan_pref row with mode 'woo orderStatus'.
 */
using System.Windows;

namespace PelbeVan.Woo
{
    /// <summary>
    /// Interaction logic for OrderStatus.xaml
    /// </summary>
    public partial class OrderStatus : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Static, so every OrderStatus window shares and binds to the same model instance.
        /// </summary>
        static ZendeRix.Models.OrderStatusModel _odrstatus = new ZendeRix.Models.OrderStatusModel();
        public OrderStatus()
        {
            InitializeComponent();

            DataContext = _odrstatus;
        }

        private async void orderstatus_Click(object sender, RoutedEventArgs e)
        {
            string js = Newtonsoft.Json.JsonConvert.SerializeObject(_odrstatus);
            await ZendeRix.cs.PelbeVanDb.MySQLWorkAsync("INSERT INTO `pelbevan_pref` (`mode`, `moredetails`) Values ('woo orderStatus','" + ZendeRix.cs.PelbeVanDb.MEs(js) + "')", "Woo order Status Added Successfully", string.Empty);
            // Cleared after saving because the shared model would otherwise show the old value the
            // next time the window opens.
            _odrstatus.WooorderStatus = "";
            this.Close();
        }
    }
}
