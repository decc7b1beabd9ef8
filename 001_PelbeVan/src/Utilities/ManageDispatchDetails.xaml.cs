/*
 * A window shows a ManageDispatchDetailsVM and lets the view model close it through CloseFn. Both
 * constructors set DataContext before InitializeComponent.
 */
using MySqlConnector;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Wpf.Ui.Controls;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for ManageDispatchDetails.xaml
    /// </summary>
    public partial class ManageDispatchDetails : FluentWindow
    {
        private ManageDispatchDetailsVM VM = new ManageDispatchDetailsVM();

        public ManageDispatchDetails()
        {
            DataContext = VM;
            InitializeComponent();
            VM.CloseFn = () =>
            {
                this.Close();
            };
        }
        public ManageDispatchDetails(OrgRules org, bool SaveToDB)
        {
            // Replaces the default view model from the field initializer with one built from the
            // given rules and the SaveToDB flag.
            VM = new ManageDispatchDetailsVM(org, SaveToDB);
            DataContext = VM;
            InitializeComponent();
            VM.CloseFn = () =>
            {
                this.Close();
            };
        }
    }
}
