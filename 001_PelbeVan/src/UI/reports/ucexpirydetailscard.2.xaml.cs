using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCExpiryDetailsCard.xaml
    /// </summary>
    public partial class UCExpiryDetailsCard : UserControl
    {
        /// <summary>
        /// Named XAML elements are null until InitializeComponent has run, so call it first.
        /// </summary>
        public UCExpiryDetailsCard()
        {
            InitializeComponent();
        }
    }
}
