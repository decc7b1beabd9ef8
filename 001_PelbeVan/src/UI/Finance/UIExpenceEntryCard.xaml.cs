using System.Windows.Controls;

namespace PelbeVan.UI.Finance
{
    /// <summary>
    /// Interaction logic for UIExpenceEntryCard.xaml
    /// </summary>
    public partial class UIExpenceEntryCard : UserControl
    {
        /// <summary>
        /// Markup-only control. The constructor just loads its XAML.
        /// </summary>
        public UIExpenceEntryCard()
        {
            InitializeComponent();
        }
    }
}
