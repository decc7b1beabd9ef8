/*
 * Starts editing a booking unit: on load it takes the shared BookingSlotMain from Tag and its unit
 * from DataContext. The edit button then puts a copy of that unit into the shared tempUnits,
 * flagged isEdit.
 */
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UCUnitsManage.xaml
    /// </summary>
    public partial class UCUnitsManage : UserControl
    {
        BookingSlotMain _main;
        BookingUnits _unit;
        public UCUnitsManage()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _main = Tag as BookingSlotMain;
            _unit = DataContext as BookingUnits;
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing if Loaded found a wrong-typed Tag or DataContext.
            if (_main == null)
                return;

            if (_unit == null) return;

            _main.tempUnits = _unit.ShallowCopy();
            _main.tempUnits.isEdit = true;



        }
    }
}
