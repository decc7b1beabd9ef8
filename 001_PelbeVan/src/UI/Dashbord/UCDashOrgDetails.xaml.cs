using ZendeRix.Models;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord {
    /// <summary>
    /// Interaction logic for UCDashOrgDetails.xaml
    /// </summary>
    public partial class UCDashOrgDetails : UserControl {
        public UCDashOrgDetails() {
            InitializeComponent();
            // Binds directly to the shared PelbevanPref._runtime instance.
            this.DataContext = PelbevanPref._runtime;
        }
    }
}
