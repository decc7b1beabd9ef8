using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static ZendeRix.Models.HrmModel;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Picks the delivery boy of an order from the active staff: the staff id goes to
    /// Orderx.DelvryBoy (and, for an online-store order, to the store), and the caller's flag is set
    /// true. Clear removes the assignment; Cancel leaves the order as it was.
    /// </summary>
    public partial class UC_SelectDeliveryBoy : UserControl
    {
        private readonly InvoiceMainDatas _InvoiceDtx;
        private readonly StringContentBoolValueModel _result;

        public UC_SelectDeliveryBoy(InvoiceMainDatas _InvoiceDtx, StringContentBoolValueModel result)
        {
            this._InvoiceDtx = _InvoiceDtx;
            this._result = result;
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            Filter("");
            listStaff.SelectedItem = PelbevanPref._hrmModel.ActiveEmployeeList
                .FirstOrDefault(x => x.id_staff_reg == _InvoiceDtx?.Orderx?.DelvryBoy);
            txtSearch.Focus();
        }

        private void Filter(string text)
        {
            text = (text ?? "").Trim().ToLower();
            listStaff.ItemsSource = PelbevanPref._hrmModel.ActiveEmployeeList
                .Where(x => text == "" || (x.FullName ?? "").ToLower().Contains(text) || (x.Mobile ?? "").Contains(text))
                .OrderBy(x => x.FullName)
                .ToList();
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e) => Filter(txtSearch.Text);

        private void listStaff_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Assign(listStaff.SelectedItem as StaffDb);

        private void btnSelect_Click(object sender, RoutedEventArgs e) => Assign(listStaff.SelectedItem as StaffDb);

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            if (_InvoiceDtx?.Orderx == null) return;
            _InvoiceDtx.Orderx.DelvryBoy = "";
            _result.Value = true;
            Window.GetWindow(this)?.Close();
        }

        private async void Assign(StaffDb staff)
        {
            if (staff == null || _InvoiceDtx?.Orderx == null) return;
            _InvoiceDtx.Orderx.DelvryBoy = staff.id_staff_reg;
            _result.Value = true;
            Window.GetWindow(this)?.Close();
            // Best effort: an order taken from the online store hands the courier to it too.
            await GalnorioOrderStatus.PushDeliveryBoyAssignmentAsync(_InvoiceDtx.Orderx);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }
    }
}
