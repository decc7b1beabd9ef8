/*
 * Hosts the notifications view model as its own data context and starts its async initialization
 * only on the first Loaded event. Every Loaded also turns off vertical scrolling on each ancestor
 * ScrollViewer.
 */
using ZendeRix.cs;
using ZendeRix.Properties.language;
using ZendeRix.VM.Common;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.More
{
    public partial class NotificationsPage : Page
    {
        private readonly NotificationsPageVM VM = new NotificationsPageVM();
        private bool _loadedOnce;

        public NotificationsPage()
        {
            // The data context is set before InitializeComponent, so XAML bindings resolve against
            // the view model from the start.
            DataContext = VM;
            InitializeComponent();
            Loaded += OnLoaded;
        }

        public static void Open()
        {
            var svc = PelbeVanMainHelper2.GetService();
            svc.Navigate(lang.TX_Notifications, typeof(NotificationsPage), null);
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Disable vertical scrolling on every parent ScrollViewer.
            for (DependencyObject d = System.Windows.Media.VisualTreeHelper.GetParent(this); d != null; d = System.Windows.Media.VisualTreeHelper.GetParent(d))
            {
                if (d is ScrollViewer sv)
                {
                    sv.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                }
            }

            // Loaded can fire again each time the page is shown, so this guard limits InitAsync to
            // one call, while the scroll change above still runs every time.
            if (_loadedOnce) return;
            _loadedOnce = true;
            VM.InitAsync();
        }
    }
}
