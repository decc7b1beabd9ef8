using PelbeVan.cs;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.CRM
{
    /// <summary>
    /// Interaction logic for AddNewComplaints.xaml
    /// </summary>
    public partial class AddNewComplaints : UserControl
    {
        vmCustomerComplaintsMain VM;

        public AddNewComplaints(vmCustomerComplaintsMain _complaint)
        {
            InitializeComponent();
            // Works on a shallow copy, so Initialize and later edits do not replace the caller's
            // view model object itself.
            VM = _complaint.ShallowCopy();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // DataContext is set only after Initialize completes, so bindings first see loaded
            // data.
            await VM.Initialize();
            // The customer and shop boxes bind the picked items, so they are picked from the saved ids.
            await VM.LoadCustomerById(VM.ComplaintsModel.cusid);
            await VM.LoadShopById(VM.ComplaintsModel.ShopId);

            DataContext = VM;
        }

        private async void Btn_Save_Click(object sender, RoutedEventArgs e)
        {
            // Complaint text and staff are required, as in the complaint register.
            if (string.IsNullOrEmpty(VM.ComplaintsModel.complaints))
            {
                MessageBox1.ShowI("Please Fill Complaints", "");
                Txt_Complaint.Focus();
                return;
            }
            if (string.IsNullOrEmpty(VM.ComplaintsModel.staffid))
            {
                MessageBox1.ShowI("Please Fill Staff Details", "");
                Cmb_StaffDetails.Focus();
                return;
            }
            if (await ZendeRix.cs.PelbevanCRMHelper2.SaveComplaintRegister(VM.ComplaintsModel))
                ZendeRix.cs.PelbeVanHelper2.GetService().CloseNewComplaintWindow();
        }
    }
}
