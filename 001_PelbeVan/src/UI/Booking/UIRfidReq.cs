/*
 * Row control for one RFID request. On load it keeps the Tag as the request list and the
 * DataContext as the RFID entry. Its button opens a status-change dialog and copies the result
 * into the list.
 */
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UIRfidReq.xaml
    /// </summary>
    public partial class UIRfidReq : UserControl
    {
        RfidQReqList _RfidList;
        RFIDModelList _rfid;
        public UIRfidReq()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _RfidList = (this.Tag as RfidQReqList);
            _rfid = (this.DataContext as RFIDModelList);
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            PelbeVan.Sales.Booking.rfidReq rfidReq;
            // Acts only when an RFID entry was cached and its id equals the id shown in idd.
            if (_rfid != null && _rfid.id == idd.Text)
            {
                PelbeVan.Sales.Booking.ReqStatusChange reqStatus = new PelbeVan.Sales.Booking.ReqStatusChange(idd.Text, _rfid);
                await MessageBox2.GetService().CustomDialog(reqStatus);
                rfidReq = Application.Current.Windows.OfType<PelbeVan.Sales.Booking.rfidReq>().FirstOrDefault();
                if (rfidReq != null && _RfidList != null)
                {
                    // All stops at the first false; since the lambda always returns true, every
                    // request whose id matches the dialog's rfidID gets the new status.
                    _RfidList.reqList.Where(x => x.id == reqStatus.rfidID.Text).All(x =>
                    {
                        x.status = reqStatus.listStatus.Text;
                        return true;
                    });
                    // Items.Refresh makes the open window's table redraw the changed statuses.
                    rfidReq.listOrdersTable.Items.Refresh();
                }
            }
            else
                PelbeVan.cs.MessageBox1.ShowE("Data was null");

        }
    }
}
