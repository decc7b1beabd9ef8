/*
 * Handles the shipment section of the current invoice. Enter and Tab move between fields through a
 * shared helper, and toggling checkboxes recomputes the supply type. A vehicle-number suggestion
 * list can be reached from the text box with Down and left with Up. Choosing a row by Enter or
 * click copies it into Shipmentx.vehicleno and clears ShownVehicleNumber.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.Models.SalesModel;

namespace PelbeVan.UI.MainWindow
{
    public partial class UC_EWayBill : UserControl
    {
        public UC_EWayBill()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Counts Up presses made while the first vehicle row is selected. It is reset only when
        /// focus goes back to the text box.
        /// </summary>
        int upPressesAtTop = 0;

        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        private void CheckBox_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            ZendeRix.cs.PelbeVanInvoiceHelper.SetSupplyType(InvoiceStatic._CurrentInvoice);
        }

        private void vehicleno_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                VehicleList.Focus();
                VehicleList.SelectedIndex = 0;
            }
        }

        private void VehicleList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (VehicleList.SelectedItem != null)
                {
                    InvoiceStatic._CurrentInvoice.Shipmentx.vehicleno = VehicleList.SelectedItem as string;
                    InvoiceStatic._CurrentInvoice.Shipmentx.ShownVehicleNumber = false;

                }
            }
            if (e.Key == Key.Up)
            {
                if (VehicleList.SelectedIndex == 0)
                {
                    // Focus returns to the vehicle text box on the second Up press at the top row,
                    // not the first. The count then starts again from zero.
                    upPressesAtTop++;
                    if(upPressesAtTop == 2)
                    {
                        vehicleno.Focus();
                        upPressesAtTop = 0;
                    }
                }
            }
        }

        private void VehicleList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (VehicleList.SelectedItem != null)
            {
                InvoiceStatic._CurrentInvoice.Shipmentx.vehicleno = VehicleList.SelectedItem as string;
                InvoiceStatic._CurrentInvoice.Shipmentx.ShownVehicleNumber = false;
            }
        }

    }
}
