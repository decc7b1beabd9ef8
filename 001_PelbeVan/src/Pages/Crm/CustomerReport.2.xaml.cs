/*
 * Customer report page whose only logic limits what can be typed into text boxes.
 */
using PelbeVan.cs;
using PelbeVan.CRM;
using PelbeVan.ViewModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Input;

namespace PelbeVan.Pages.Crm
{
    public partial class CustomerReport : Page
    {
        CustomerReportVM VM;
        public CustomerReport()
        {
            DataContext = VM;
            InitializeComponent();
        }
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Once the box holds 15 or more characters every typed input is rejected; below that,
            // PelbevanValidate.IsTextNumber decides whether it is marked handled.
            if((sender as TextBox).Text.Length < 15)
                e.Handled = PelbevanValidate.IsTextNumber(e.Text);
            else
                e.Handled = true;
        }
    }
}
