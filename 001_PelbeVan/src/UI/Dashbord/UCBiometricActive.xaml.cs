using ZendeRix.Models;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord {
    /// <summary>
    /// Interaction logic for UCBiometricActive.xaml
    /// </summary>
    public partial class UCBiometricActive : UserControl {
        public UCBiometricActive() {
            InitializeComponent();
            // Binds directly to the shared PelbevanPref._hrmModel instance.
            this.DataContext = PelbevanPref._hrmModel;
        }
    }
}
