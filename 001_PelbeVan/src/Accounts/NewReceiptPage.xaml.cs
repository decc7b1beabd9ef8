/*
 * Opens a finance voucher window: the constructor builds a FinanceVoucherVM from the caller's mode
 * string, passed unchanged as accountMode, and sets it as the data context.
 */
using MySql.Data.MySqlClient;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelbeVan.Accounts
{
    /// <summary>
    /// Interaction logic for NewReceiptPage.xaml
    /// </summary>
    public partial class NewReceiptPage : Window
    {
        private ZendeRix.VM.Finance.FinanceVoucherVM VM;
        public NewReceiptPage(string Mode)
        {
            InitializeComponent();
            VM = new ZendeRix.VM.Finance.FinanceVoucherVM(accountMode: Mode);
            this.DataContext = VM;
        }
    }
}
