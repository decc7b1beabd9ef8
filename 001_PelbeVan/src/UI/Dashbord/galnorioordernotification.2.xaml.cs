/*
 * Code-behind for a user control that only loads its layout from XAML and adds no behaviour of its
 * own.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for UserGalnorioOrder.xaml
    /// </summary>
    public partial class GalnorioOrderNotification : System.Windows.Controls.UserControl
    {
        public GalnorioOrderNotification()
        {
            InitializeComponent();
        }
    }
}
