/*
 * Opens a scheme credit-note window, either for a new entry or, when given an expense id, for
 * editing one. Each constructor creates the SchemaCreditNoteVM, gives it a close callback and
 * binds it before InitializeComponent, so bindings resolve against the VM from the start. The two
 * list clicks forward the selection to the VM's entry object.
 */
using System.Windows;
using PelbeVan.cs;
using MessageBox1 = PelbeVan.cs.MessageBox1;

namespace PelbeVan.Finance
{
    public partial class SchemaCreditNoteEntry : Wpf.Ui.Controls.FluentWindow
    {
        public ZendeRix.VM.Finance.SchemaCreditNoteVM VM { get; }

        public SchemaCreditNoteEntry()
        {
            VM = new ZendeRix.VM.Finance.SchemaCreditNoteVM();
            VM.CloseAction = () => this.Close();
            DataContext = VM;
            InitializeComponent();
        }

        public SchemaCreditNoteEntry(string expenseId)
        {
            VM = new ZendeRix.VM.Finance.SchemaCreditNoteVM(expenseId);
            VM.LoadForEdit(expenseId);
            VM.CloseAction = () => this.Close();
            DataContext = VM;
            InitializeComponent();
        }

        private void customerSearchList_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            VM.ExpMain.ExpenceEntry.OnItemSelected();
        }

        private void accountSearchList_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            VM.ExpMain.ExpenceEntry.OnAccSelected();
        }
    }
}
