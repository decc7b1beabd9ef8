/*
 * Code-behind for the StaffLoginDetails page. The constructor builds the XAML-declared controls,
 * and a key handler hands key presses to a shared helper.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using System.Windows.Input;
using ZendeRix;
using ZendeRix.VM.Hrm;
using PelbeVan.Pages.Hrm.StaffRegister;
using PelbeVan.Pages.Hrm;
using PelbeVan.Class.Printer;
using MySql.Data.MySqlClient;
using PelbeVan.Class.hrm;
using System.Net.Mail;
using PdfiumViewer;
using PelbeVan.Pages.CRM;
using System.Net.Http;

namespace PelbeVan.Pages.Hrm
{
    /// <summary>
    /// Interaction logic for StaffLoginDetails.xaml
    /// </summary>
    public partial class StaffLoginDetails : Page
    {
        public StaffLoginDetails()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passes the original sender and key arguments unchanged to PelbeVanHelper1.NextTab, so
        /// the tab-navigation logic lives in that helper.
        /// </summary>
        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
    }
}
