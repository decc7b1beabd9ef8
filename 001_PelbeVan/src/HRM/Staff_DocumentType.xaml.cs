/*
 * Window for staff document types: its view model becomes the data context and gets a callback
 * that closes the window when invoked.
 */
using System.Windows;
using ZendeRix.VM.Hrm;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for Staff_DocumentType.xaml
    /// </summary>
    public partial class Staff_DocumentType : Wpf.Ui.Controls.FluentWindow
    {
        Staff_DocumentTypeVM VM = new Staff_DocumentTypeVM();
        public Staff_DocumentType()
        {
            DataContext = VM;
            InitializeComponent();
            VM.closeaction = () => { this.Close(); };
        }
    }
}
