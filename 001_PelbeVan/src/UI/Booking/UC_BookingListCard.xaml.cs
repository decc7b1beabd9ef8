/*
 * Code-behind for a booking list card whose constructor only loads its XAML-defined content. It
 * adds no handlers or state of its own.
 */
using Microsoft.Win32;
using ZendeRix.Models;
using ZendeRix.VM.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using static PelbeVan.Sales.Booking.ManageSlots;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UC_BookingListCard.xaml
    /// </summary>
    public partial class UC_BookingListCard : UserControl
    {
        public UC_BookingListCard()
        {
            InitializeComponent();
        }
    }
}
