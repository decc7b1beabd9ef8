/*
 * Credit note entry window that creates a SchemaCreditNoteVM, wires the VM's CloseAction to close
 * the window, and sets the VM as DataContext before InitializeComponent, so bindings find the VM
 * from the start. One constructor starts blank and the other loads an existing record by id.
 */
using PelbeVan.cs;
using PelbeVan.UI.Finance;
using ZendeRix;
using ZendeRix.Db;
using ZendeRix.Helper;
using ZendeRix.VM.Finance;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Finance
{
    /// <summary>
    /// Interaction logic for SchemaCreditNoteEntry.xaml
    /// </summary>
    public partial class SchemaCreditNoteEntry : Wpf.Ui.Controls.FluentWindow
    {
        public ZendeRix.VM.Finance.SchemaCreditNoteVM VM { get; }

        public SchemaCreditNoteEntry()
        {
            VM = new ZendeRix.VM.Finance.SchemaCreditNoteVM();
            VM.CloseAction = () => Close();
            DataContext = VM;
            InitializeComponent();
        }

        public SchemaCreditNoteEntry(string expenseId)
        {
            VM = new ZendeRix.VM.Finance.SchemaCreditNoteVM();
            VM.LoadForEdit(expenseId);
            VM.CloseAction = () => Close();
            DataContext = VM;
            InitializeComponent();
        }
    }
}
