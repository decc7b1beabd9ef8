/*
 * Page code-behind that only loads the content defined in XAML.
 */
using System.Windows.Controls;

namespace PelbeVan.Pages.Services
{
    public partial class RentalOutList : Page
    {
        public RentalOutList()
        {
            InitializeComponent();
        }
    }
}
