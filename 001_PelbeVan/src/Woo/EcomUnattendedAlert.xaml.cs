/*
 * Shows the Zomato or Swiggy orders whose NotInPelbeVan flag is set, in a list bound to an
 * observable collection for that platform. Adding an order removes it from the collection,
 * refreshes the count message and brings the main window forward, and the window closes itself
 * once the count reaches zero. Skip just closes, while Never first passes the platform to
 * SetNeverAsk.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Woo
{
    /// <summary>
    /// Pre-connect alert for Zomato/Swiggy orders that PelbeVan hasn't added yet. Each can be added,
    /// or the alert can be skipped or turned off for the platform.
    /// </summary>
    public partial class EcomUnattendedAlert : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Fixed at construction; it picks which collection UpdateMessage counts.
        /// </summary>
        private readonly ZendeRix.Constants.EcomWebLoads platform;
        /// <summary>
        /// Only one of the two collections is filled, according to platform; the other stays empty.
        /// </summary>
        private readonly ObservableCollection<ZendeRix.Models.Zomato.ZomOrderHistorySnippet> zomatoOrders = new();
        private readonly ObservableCollection<ZendeRix.Models.SwiggyModel.SwiggyHistoryOrder> swiggyOrders = new();

        /// <summary>
        /// Lists only orders flagged NotInPelbeVan for this platform; any platform other than
        /// Zomato takes the Swiggy path.
        /// </summary>
        public EcomUnattendedAlert(ZendeRix.Constants.EcomWebLoads platform, int count)
        {
            this.platform = platform;
            InitializeComponent();

            string name = platform == ZendeRix.Constants.EcomWebLoads.Zomato
                ? ZendeRix.Properties.language.lang.Zomato : ZendeRix.Properties.language.lang.Swiggy;
            // The title is the platform name, a separator and the history label, and is copied
            // into the custom title block tbTitle.
            Title = name + " - " + ZendeRix.Properties.language.lang.History;
            tbTitle.Text = Title;
            if (Application.Current.Resources["SvgToDrawingConverter"] is System.Windows.Data.IValueConverter conv)
            {
                string logo = platform == ZendeRix.Constants.EcomWebLoads.Zomato
                    ? ZendeRix.Properties.SvgLogos.Zomato : ZendeRix.Properties.SvgLogos.Swiggy;
                imgLogo.Source = conv.Convert(logo, typeof(System.Windows.Media.ImageSource), null,
                    System.Globalization.CultureInfo.CurrentCulture) as System.Windows.Media.ImageSource;
            }

            if (platform == ZendeRix.Constants.EcomWebLoads.Zomato)
            {
                // A null History or snippets list yields no rows instead of throwing.
                foreach (var s in ZendeRix.Models.Zomato._ZomHistoryVM.History?.snippets?.Where(s => s.NotInPelbeVan)
                     ?? Enumerable.Empty<ZendeRix.Models.Zomato.ZomOrderHistorySnippet>())
                    zomatoOrders.Add(s);
                listZomato.ItemsSource = zomatoOrders;
                listZomato.Visibility = Visibility.Visible;
            }
            else
            {
                foreach (var o in ZendeRix.Models.SwiggyModel._SwiggyHistoryVM.Orders.Where(o => o.NotInPelbeVan))
                    swiggyOrders.Add(o);
                listSwiggy.ItemsSource = swiggyOrders;
                listSwiggy.Visibility = Visibility.Visible;
            }
            // With no flagged orders the count is 0, so the window closes straight away.
            UpdateMessage();
        }

        private void UpdateMessage()
        {
            int remaining = platform == ZendeRix.Constants.EcomWebLoads.Zomato
                ? zomatoOrders.Count : swiggyOrders.Count;
            tbMessage.Text = $"{remaining} {ZendeRix.Properties.language.lang.NotaddedtoPelbeVanSales}";
            if (remaining == 0) Close();              // nothing left to surface
        }

        private void ZomatoAdd_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from anything but a button bound to a Zomato snippet with a non-null id do
            // nothing.
            if (sender is not Button b || b.DataContext is not ZendeRix.Models.Zomato.ZomOrderHistorySnippet o || o.id == null) return;
            ZendeRix.cs.PelbeVanInvoiceHelper2.GetService().OpenZomatoHistoryOrder(o.id.ToString());
            // The row is removed right after the open call without checking any result, unlike the
            // Swiggy path.
            zomatoOrders.Remove(o);
            UpdateMessage();
            BringPosToFront();
        }

        private async void SwiggyAdd_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.DataContext is not ZendeRix.Models.SwiggyModel.SwiggyHistoryOrder o) return;
            // The row stays listed unless AddHistoryOrderToPelbeVan reports true, so a failed add
            // can be tried again.
            if ((await PelbeVan.Woo.SwiggyOrderHistory.AddHistoryOrderToPelbeVan(o)))
            {
                swiggyOrders.Remove(o);
                UpdateMessage();
                BringPosToFront();
            }
        }

        private void BringPosToFront()
        {
            var pos = Application.Current.MainWindow;
            // Skipped when this alert is itself the main window; a minimised main window is
            // restored before Activate.
            if (pos != null && pos != this)
            {
                if (pos.WindowState == WindowState.Minimized) pos.WindowState = WindowState.Normal;
                pos.Activate();
            }
        }

        private void btnSkip_Click(object sender, RoutedEventArgs e) => Close();

        private void btnNever_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.EcomUnattendedHelper.SetNeverAsk(platform);
            Close();
        }
    }
}
