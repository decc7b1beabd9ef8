using System.Windows.Controls;

namespace PelbeVan.UI.WorkFlow
{
    /// <summary>
    /// Interaction logic for daycard.xaml
    /// </summary>
    public partial class DayCard : UserControl
    {
        /// <summary>
        /// Shows only the content defined in the XAML, with no logic behind it.
        /// </summary>
        public DayCard()
        {
            InitializeComponent();
        }
    }
}
