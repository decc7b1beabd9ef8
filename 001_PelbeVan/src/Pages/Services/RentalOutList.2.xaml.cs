/*
 * Page whose code does nothing beyond loading its XAML layout.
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
