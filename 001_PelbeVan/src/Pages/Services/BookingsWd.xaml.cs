/*
 * Page listing booking orders, created either empty or from an existing booking list. Its search
 * button reloads bookings into the view model through a shared helper, and a toggle button shows
 * or hides the right-hand side panel.
 */
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Services;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Services
{
    /// <summary>
    /// Interaction logic for BookingsWd.xaml
    /// </summary>
    public partial class BookingsWd : Page
    {
        public BookingsWd(BookOrdersList _bookList1)
        {
            // The view model gets the result of ShallowCopy, not the caller's list object itself.
            DataContext = new BookingsWdVM(_bookList1.ShallowCopy());
            InitializeComponent();
        }
        public BookingsWd()
        {
            DataContext = new BookingsWdVM();
            InitializeComponent();
        }
        private async void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing if the DataContext has been replaced by something other than a
            // BookingsWdVM.
            if (DataContext is BookingsWdVM vm) await ZendeRix.cs.PelbeVanInvoiceHelper.LoadBookings(vm);
        }

        private void Bookinggrdmove_Click(object sender, RoutedEventArgs e)
        {
            ShowHideSidePanel();
        }

        public void ShowHideSidePanel()
        {
            // The button's current style doubles as the panel state. RightIconButton means the
            // panel is open, so a click collapses it and switches to the left icon. Any other
            // style opens the panel and switches to the right icon.
            if (Bookinggrdmove.Style == Bookinggrdmove.FindResource("RightIconButton"))
            {
                dockRightPanel.Visibility = Visibility.Collapsed;
                Bookinggrdmove.Style = FindResource("LeftIconButton") as Style;
            }
            else
            {
                dockRightPanel.Visibility = Visibility.Visible;
                Bookinggrdmove.Style = FindResource("RightIconButton") as Style;
            }
        }
    }
}
