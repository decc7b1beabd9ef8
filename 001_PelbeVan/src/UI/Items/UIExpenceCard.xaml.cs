using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UIExpenceCard.xaml
    /// </summary>
    public partial class UIExpenceCard : UserControl
    {

        public UIExpenceCard()
        {
            // Loads the XAML markup; this must run before the control is shown.
            InitializeComponent();
        }
    }
}
