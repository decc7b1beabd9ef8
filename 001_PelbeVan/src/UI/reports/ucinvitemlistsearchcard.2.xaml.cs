using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCinvitemlistSearchCard.xaml
    /// </summary>
    public partial class UCinvitemlistSearchCard : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the card from its XAML before any other setup.
        /// </summary>
        public UCinvitemlistSearchCard()
        {
            InitializeComponent();
        }
    }
}
