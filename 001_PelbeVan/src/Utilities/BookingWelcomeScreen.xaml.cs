/*
 * Binds the window to the shared runtime state, marks the booking welcome view model as opened
 * while the window is shown, and fills the booking list from that view model's InvoiceList.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for BookingWelcomeScreen.xaml
    /// </summary>
    public partial class BookingWelcomeScreen : Window
    {
        public BookingWelcomeScreen()
        {
            InitializeComponent();
            DataContext = PelbevanPref._runtime;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            PelbevanPref._runtime.bookingWelcomeVM.isOpened = true;
            PelbevanPref._runtime.bookingWelcomeVM.inputchange();

            listBookingDetails.ItemsSource = PelbevanPref._runtime.bookingWelcomeVM.InvoiceList;
            // Refresh makes the list re-read its items, so it shows the collection as it stands
            // after inputchange.
            listBookingDetails.Items.Refresh();
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            PelbevanPref._runtime.bookingWelcomeVM.isOpened = false;
        }
    }
}
