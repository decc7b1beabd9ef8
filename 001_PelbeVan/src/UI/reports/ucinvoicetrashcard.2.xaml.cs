using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCInvoiceTrashCard.xaml
    /// </summary>
    public partial class UCInvoiceTrashCard : UserControl
    {
        /// <summary>
        /// Loads the XAML layout; named elements are unavailable until it returns.
        /// </summary>
        public UCInvoiceTrashCard()
        {
            InitializeComponent();
        }
    }
}
