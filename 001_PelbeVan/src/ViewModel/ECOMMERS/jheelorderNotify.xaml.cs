/*
 * Shows a small notice window bound to the settings object it is given. Its open-orders action
 * opens the sales order report, clears a shared flag and closes the window, while the close button
 * only closes it.
 */
using MaterialDesignThemes.Wpf;

using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.ECOMMERS
{
    /// <summary>
    /// Interaction logic for jheelorderNotify.xaml
    /// </summary>
    public partial class jheelorderNotify : Window
    {

        public jheelorderNotify(ZendeRix.Models.SettingsModel.MSet _PelbevanSet)
        {
            InitializeComponent();
            DataContext = _PelbevanSet;
        }
        private void moveorderpage(object sender, RoutedEventArgs e)
        {
            PelbeVan.cs.PelbeVanMainHelper.SalesOrderReportFun();
            // The flag is cleared on the static shared settings, which is the same object as this
            // window's DataContext only when the caller passed that instance.
            ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.jheelflag = false;
            this.Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
