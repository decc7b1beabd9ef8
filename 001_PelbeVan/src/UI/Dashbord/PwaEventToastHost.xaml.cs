/*
 * Shows a list bound to the shared static collection of app event toasts.
 */
using ZendeRix.VM.Restaurant;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord {
    public partial class PwaEventToastHost : UserControl {
        public PwaEventToastHost() {
            InitializeComponent();
            ToastList.ItemsSource = PwaEventNotifierVM.Toasts;
        }
    }
}
