/*
 * Window that binds to the value returned by the passed complaint's ShallowCopy. That value is
 * held in a static field, so each new window replaces the one value that all instances share.
 */
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;
using System.Printing;
using System.Windows.Xps;
using ZendeRix.cs;
using PelbeVan.cs;
using ZendeRix.VM.Crm;

namespace PelbeVan.CRM
{
    public partial class CompaintStatusHistory : Wpf.Ui.Controls.FluentWindow
    {       
        static vmCustomerComplaints _complaint = new vmCustomerComplaints();

        public CompaintStatusHistory(vmCustomerComplaints complaint)
        {
            InitializeComponent();

            _complaint= complaint.ShallowCopy();

            DataContext = _complaint;
        }                   
    }
}
