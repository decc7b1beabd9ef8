/*
 * Page code for the customer report that filters the keystrokes of the text boxes wired to
 * NumericOnly and caps how long their text may grow.
 */
using PelbeVan.cs;
using PelbeVan.UI;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Pages.Crm
{
    /// <summary>
    /// Interaction logic for CustomerReport.xaml
    /// </summary>
    public partial class CustomerReport : Page
    {
        private CustomerReportVM VM;
        public CustomerReport()
        {
            DataContext = VM;
            InitializeComponent();
        }
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Under 15 characters, the validator's result on the typed text decides whether the
            // keystroke is swallowed; at 15 or more, every keystroke is swallowed.
            if((sender as TextBox).Text.Length < 15)
            {
                e.Handled = PelbevanValidate.IsTextNumber(e.Text);
                return;
            }
            e.Handled= true;
        }
    }
}
