/*
 * Code-behind for a page that only loads its XAML content.
 */
using System.Windows.Controls;

namespace PelbeVan.Pages.Services
{
    public partial class BookingCalendarPage : Page
    {
        public BookingCalendarPage()
        {
            InitializeComponent();
        }
    }
}
