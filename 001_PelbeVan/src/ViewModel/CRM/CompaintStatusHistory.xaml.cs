/*
 * Shows a window whose DataContext is the complaint passed to the constructor. The complaint is
 * stored as its ShallowCopy result and bound to the window when the grid loads.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix;
using ZendeRix.Models;
using ZendeRix.Constants;
using System.Drawing.Printing;

namespace PelbeVan.ViewModel.CRM
{
    /// <summary>
    /// Interaction logic for CompaintStatusHistory.xaml
    /// </summary>
    public partial class CompaintStatusHistory : Window
    {
        static vmCustomerComplaints _complaint = new vmCustomerComplaints();
        public CompaintStatusHistory(vmCustomerComplaints complaint)
        {
            InitializeComponent();
            // The copy replaces the static field, so every open window reads whichever complaint
            // was assigned to it last.
            _complaint = complaint.ShallowCopy();

        }


        private void Grid_LoadedStaff(object sender, RoutedEventArgs e)
        {
            this.DataContext = _complaint;
        }


    }
}
