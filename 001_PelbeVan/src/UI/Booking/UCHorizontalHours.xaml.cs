using System.Windows.Controls;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UCHorizontalHours.xaml
    /// </summary>
    public partial class UCHorizontalHours : UserControl
    {
        /// <summary>
        /// Only loads the XAML; there is no code-behind logic.
        /// </summary>
        public UCHorizontalHours()
        {
            InitializeComponent();
        }
    }
}
