/*
 * Shows the slots of one booking day as chips. On Loaded it takes the BookingSlotMain from Tag and
 * the BookingSlotDay from DataContext, so both must be set before the control loads. Clicking a
 * chip loads a copy of that slot, marked for editing, into the main object's temporary editing
 * area. Deleting a chip removes every slot with that id from all days in tempUnits.
 */
using System.Drawing;
using System.IO;
using System.Net.Cache;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using static PelbeVan.cs.RawPrinterHelper;
using CheckBox = System.Windows.Controls.CheckBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Path = System.IO.Path;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using ComboBox = System.Windows.Controls.ComboBox;
using ListViewItem = System.Windows.Controls.ListViewItem;
using Point = System.Windows.Point;
using WooCommerceNET;
using ZendeRix.Models.SalesModel;
using ZendeRix.Constants;
using NPOI.POIFS.Crypt;
using MaterialDesignThemes.Wpf;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UIBookingNextSlots.xaml
    /// </summary>
    public partial class UIBookingNextSlots : UserControl
    {
        /// <summary>
        /// Both stay null until UserControl_Loaded runs, and the chip handlers return early while
        /// either is null.
        /// </summary>
        BookingSlotMain _slot;
        BookingSlotDay _slotDay;
        public UIBookingNextSlots()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _slot = Tag as BookingSlotMain;
            _slotDay = DataContext as BookingSlotDay;

        }

        private void chipSlotSingle_Click(object sender, RoutedEventArgs e)
        {
            Chip? chip = sender as Chip;
            BookingSlotSingle _slotSingle = chip.DataContext as BookingSlotSingle;
            if (_slot == null)
                return;
            if (_slotDay == null)
                return;
            if (_slotSingle == null)
                return;
            _slot.tempUnits.tempDay.day = _slotDay.day;
            // A copy is placed in the editing area rather than the listed slot, and isEdit is set
            // on that copy.
            _slot.tempUnits.tempDay.tempSlot = _slotSingle.ShallowCopy();
            _slot.tempUnits.tempDay.tempSlot.isEdit = true;

        }

        private void chipSlotSingle_DeleteClick(object sender, RoutedEventArgs e)
        {
            Chip? chip = sender as Chip;
            BookingSlotSingle _slotSingle = chip.DataContext as BookingSlotSingle;
            if (_slot == null)
                return;
            if (_slotSingle == null)
                return;
            // Removes slots by id from every day in tempUnits, not only the day this control
            // shows.
            _slot.tempUnits.days.ForEach(a =>
            {
                a.slot.RemoveAll(x => x.id == _slotSingle.id);
            });
            // The slot lists are plain List removals, so the ListBox is refreshed by hand to show
            // the change.
            listSlots.Items.Refresh();
        }

        /// <summary>
        /// Walks up the visual tree one parent at a time and returns the nearest ancestor of type
        /// T, or null once the root is passed.
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            if (parent == null)
                return null;
            if (parent is T typedParent)
                return typedParent;
            return FindVisualParent<T>(parent);
        }

        private void Duplicatebtn_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
