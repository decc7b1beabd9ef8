using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord {
    /// <summary>
    /// Interaction logic for UCBranchCard.xaml
    /// </summary>
    public partial class UCBranchCard : UserControl {
        public UCBranchCard() {
            // No DataContext is set here, so the card inherits its parent's.
            InitializeComponent();
        }
    }
}
