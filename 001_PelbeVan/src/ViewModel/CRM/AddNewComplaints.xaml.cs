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

            DataContext = VM;
        }
    }
}
