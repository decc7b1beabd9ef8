using System.Windows;

namespace PelbeVan.Woo
{
    /// <summary>
    /// Matches the lines of a Zomato order to catalogue items before they are billed, as
    /// SwiggyOrderVerify does for Swiggy: the caller sets DataContext to the order's cart (items
    /// with name, quantity and the picked item's UID in SincAID; PelbeVanItems the choices). OK
    /// returns true; closing any other way returns false and the caller stops.
    /// </summary>
    public partial class ZomatoItemVerify : Window
    {
        public ZomatoItemVerify()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
