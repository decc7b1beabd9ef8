using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCDamageSearchCard.xaml
    /// </summary>
    public partial class UCDamageSearchCard : UserControl
    {
        /// <summary>
        /// Loads the XAML layout; named controls exist only after this call returns.
        /// </summary>
        public UCDamageSearchCard()
        {
            InitializeComponent();
        }
    }
}
