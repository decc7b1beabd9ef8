/*
 * A ticket desk page that pairs its Loaded and Unloaded handlers. On load it puts a report export
 * control into the main window's right header area and starts the TicketDeskVM auto-refresh. On
 * unload it removes that header content, if it is still its own, and stops the refresh. The
 * remaining handlers drive the staff assignment dropdown. Opening the popup focuses the search
 * box, Down moves into the staff list, and Enter toggles IsSelected on a StaffSelectionProxy. The
 * page sets that proxy flag directly rather than using the ListBox selection.
 */
using System;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using Page = System.Windows.Controls.Page;
using Button = System.Windows.Controls.Button;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ZendeRix;
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Input;

namespace PelbeVan.Pages.Crm
{
    /// <summary>
    /// Interaction logic for vmTicketDesk.xaml
    /// Modern Helpdesk Ticket Management Interface
    /// </summary>
    public partial class vmTicketDesk : Page
    {
        /// <summary>
        /// Holds the panel this page placed in the header, so unloading clears the header only when
        /// it still shows this page's panel and not content set later by another page.
        /// </summary>
        private Panel? _breadcrumbHeaderActions;

        public vmTicketDesk()
        {
            InitializeComponent();
            Loaded += VmTicketDesk_Loaded;
            Unloaded += VmTicketDesk_Unloaded;
        }

        /// <summary>
        /// Auto-refresh starts only when the DataContext is a TicketDeskVM; with any other
        /// DataContext the cast yields null and nothing starts.
        /// </summary>
        private void VmTicketDesk_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbHeaderActions();
            (DataContext as TicketDeskVM)?.StartAutoRefresh();
        }

        private void VmTicketDesk_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbHeaderActions();
            (DataContext as TicketDeskVM)?.StopAutoRefresh();
        }

        private void SetBreadcrumbHeaderActions()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            // The export control receives the page's DataContext both as its own DataContext and
            // through its Data property. The binding uses path "." with an explicit Source, so it
            // stays tied to the object present at this moment even if the page's DataContext
            // changes later.
            var reportExport = new PelbeVan.UI.reports.UC_ReportExport
            {
                ReportType = PelbeVanReports.TicketDeskReport,
                DataContext = DataContext
            };
            reportExport.SetBinding(PelbeVan.UI.reports.UC_ReportExport.DataProperty, new Binding(".")
            {
                Source = DataContext
            });
            panel.Children.Add(reportExport);
            _breadcrumbHeaderActions = panel;
            // This step expects MainStatic.mainVM to exist already, whereas
            // ClearBreadcrumbHeaderActions returns early when it is null.
            PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = panel;
        }

        private void ClearBreadcrumbHeaderActions()
        {
            if (PelbeVan.cs.MainStatic.mainVM == null)
            {
                return;
            }

            // The header is compared to this page's panel by reference, and the field is reset
            // whether or not the header was cleared.
            if (_breadcrumbHeaderActions != null && PelbeVan.cs.MainStatic.mainVM.RightHeaderContent == _breadcrumbHeaderActions)
            {
                PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = null;
            }

            _breadcrumbHeaderActions = null;
        }

        /// <summary>
        /// Focusing the search box when the popup opens lets typing go there without a click first.
        /// </summary>
        private void StaffDropdownPopup_Opened(object sender, EventArgs e)
        {
            AssignedToSearchBox.Focus();
        }

        /// <summary>
        /// Down is marked handled, and focus goes first to the list box and then to the container
        /// of the first proxy whose IsVisible is true. If that item has no generated container,
        /// ContainerFromIndex returns null and the loop tries the next visible item. If none is
        /// found, focus stays on the list box.
        /// </summary>
        private void AssignedToSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                e.Handled = true;
                AssignedStaffListBox.Focus();

                for (int i = 0; i < AssignedStaffListBox.Items.Count; i++)
                {
                    if (AssignedStaffListBox.Items[i] is ZendeRix.VM.Crm.StaffSelectionProxy proxy && proxy.IsVisible)
                    {
                        if (AssignedStaffListBox.ItemContainerGenerator.ContainerFromIndex(i) is ListBoxItem container)
                        {
                            container.Focus();
                            return;
                        }
                    }
                }
            }
            else if (e.Key == Key.Enter)
            {
                // Enter on search box toggles the first visible item
                for (int i = 0; i < AssignedStaffListBox.Items.Count; i++)
                {
                    // When no proxy is visible, Enter is left unhandled and continues its normal
                    // route.
                    if (AssignedStaffListBox.Items[i] is ZendeRix.VM.Crm.StaffSelectionProxy proxy && proxy.IsVisible)
                    {
                        proxy.IsSelected = !proxy.IsSelected;
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Only Enter is intercepted here. Arrow keys and all other keys reach the ListBox
        /// unchanged for its usual item navigation.
        /// </summary>
        private void AssignedStaffListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Find currently focused item and toggle IsSelected directly on the proxy object
                var focusedItem = System.Windows.Input.Keyboard.FocusedElement as ListBoxItem;
                if (focusedItem != null)
                {
                    var proxy = focusedItem.DataContext as ZendeRix.VM.Crm.StaffSelectionProxy;
                    if (proxy != null)
                    {
                        proxy.IsSelected = !proxy.IsSelected;
                        e.Handled = true;
                    }
                }
            }
        }
    }




}
