/*
 * An e-way bill panel that works with either an invoice or a transfer as its DataContext. Its
 * label text changes with the context type. The vehicle number box has a suggestion list, and
 * choosing an entry writes it to the shipment of whichever context is current.
 */
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using PelbeVan.cs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.Sales
{
    public partial class UC_EWayBill : UserControl
    {
        /// <summary>
        /// Counts Up presses made while the first vehicle entry is selected; the second one returns
        /// focus to the box.
        /// </summary>
        int upPressesAtTop = 0;
        public UC_EWayBill()
        {
            InitializeComponent();
            DataContextChanged += UC_EWayBill_DataContextChanged;
        }

        private void UC_EWayBill_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any DataContext other than a transfer, including null, gets the invoice wording.
            bool transfer = DataContext is TransferMore;
            txtEwbCriteriaIntro.Text = transfer
                ? ZendeRix.Properties.language.lang.TX_EWayBillCriteriaIntroTransfer
                : ZendeRix.Properties.language.lang.TX_EWayBillCriteriaIntro;
            txtEwbCriteriaParty.Text = transfer
                ? ZendeRix.Properties.language.lang.TX_EWayBillCriteriaLocation
                : ZendeRix.Properties.language.lang.TX_EWayBillCriteriaCustomer;
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        private void EwbHelp_Click(object sender, RoutedEventArgs e)
        {
            EwbHelpPopup.IsOpen = !EwbHelpPopup.IsOpen;
        }

        private void vehicleno_KeyUp(object sender, KeyEventArgs e)
        {
            // Down moves focus into the vehicle list and selects its first entry.
            if (e.Key == Key.Down)
            {
                VehicleList.Focus();
                VehicleList.SelectedIndex = 0;
            }
        }

        private void VehicleList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                SelectVehicle();
            // Enter and Up are checked separately. Example: two Up presses on entry 0 focus the
            // box and reset the count to 0.
            if (e.Key == Key.Up && VehicleList.SelectedIndex == 0)
            {
                upPressesAtTop++;
                if (upPressesAtTop == 2)
                {
                    vehicleno.Focus();
                    upPressesAtTop = 0;
                }
            }
        }

        private void VehicleList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SelectVehicle();
        }

        /// <summary>
        /// Null for any context other than an invoice or a transfer, so selecting a vehicle then
        /// does nothing.
        /// </summary>
        private Shipment CurrentShipment => DataContext switch
        {
            InvoiceMainDatas invoice => invoice.Shipmentx,
            TransferMore transfer => transfer.Shipmentx,
            _ => null
        };

        private void SelectVehicle()
        {
            // Only a non-empty string entry is applied.
            if (VehicleList.SelectedItem is string veh && !string.IsNullOrEmpty(veh))
            {
                var shipment = CurrentShipment;
                if (shipment is null)
                    return;
                // The flag is cleared, the number is written and focus goes back to the box, in
                // that order.
                shipment.ShownVehicleNumber = false;
                shipment.vehicleno = veh;
                vehicleno.Focus();
            }
        }
    }
}
