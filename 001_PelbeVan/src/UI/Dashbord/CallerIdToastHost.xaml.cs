/*
 * Shows caller ID toasts and UPI SMS toasts in two lists, each bound to a shared static toast
 * collection.
 */
using ZendeRix.VM.Restaurant;
using System.Windows.Controls;
using ZendeRix.VM.Sales;

namespace PelbeVan.UI.Dashbord {
    public partial class CallerIdToastHost : UserControl {
        public CallerIdToastHost() {
            InitializeComponent();
            ToastList.ItemsSource = CallerIdNotifierVM.Toasts;
            UpiList.ItemsSource = UpiSmsNotifierVM.Toasts;
        }
    }
}
