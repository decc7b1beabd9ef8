/*
 * Hosts the lead-source editor as a user control bound to an AddLeadSourceVM built from the given
 * id; the view model's close callback closes whichever window contains the control.
 */
using ZendeRix.VM.Crm;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.CRM
{
    /// <summary>
    /// Interaction logic for AddLeadSource.xaml
    /// </summary>
    public partial class AddLeadSource : UserControl
    {
        public AddLeadSourceVM VM;
        public AddLeadSource(string id)
        {
            DataContext = VM = new AddLeadSourceVM(id);
            InitializeComponent();
            VM.CustomerWindowClose = () => CloseTheWindow();
        }

        #region Common Function
        private void CloseTheWindow()
        {
            var n = System.Windows.Window.GetWindow(this);
            if (n != null)
                n.Close();
        }
        #endregion
    }
}
