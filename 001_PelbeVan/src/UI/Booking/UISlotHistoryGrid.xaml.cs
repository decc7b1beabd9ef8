/*
 * Each button click switches the wpMore panel between visible and collapsed.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UISlotHistoryGrid.xaml
    /// </summary>
    public partial class UISlotHistoryGrid : UserControl
    {
        public UISlotHistoryGrid()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            wpMore.Visibility = wpMore.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
