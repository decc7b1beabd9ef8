/*
 * Window that binds a Staff_DocumentTypeVM and gives it a close callback. The field initializer
 * runs before the constructor body, so VM already exists when it is set as data context ahead of
 * InitializeComponent.
 */
using ZendeRix.Globals;
using ZendeRix.VM.Hrm;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for Staff_DocumentType.xaml
    /// </summary>
    public partial class Staff_DocumentType : FluentWindow
    {
        public Staff_DocumentType()
        {
            DataContext = VM;
            InitializeComponent();

            VM.closeaction = () =>
            {
                this.Close();
            };
        }

        private Staff_DocumentTypeVM VM = new Staff_DocumentTypeVM();
    }
}
