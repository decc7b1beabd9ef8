/*
 * Presents keyboard shortcuts as a filterable, grouped help list. The constructor fills _helpList
 * with fixed entries, wraps them in the default collection view grouped by MenuCard, and selects
 * the first category. ApplyFilter combines the selected category with the search box text. The
 * category and search handlers refresh the view and recount the visible rows into the badge.
 * Ctrl+M, here or through OpenInvoiceReportCommand, navigates to the invoice report.
 */
using ZendeRix.Constants;
using ZendeRix.Models;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using ZendeRix.cs;

namespace PelbeVan.Service
{
    public partial class HelpDesk : FluentWindow
    {
        public ICommand OpenInvoiceReportCommand { get; }

        private void OnOpenInvoiceReport()
        {
            // Navigation goes through the service returned by PelbeVanMainHelper2.GetService(),
            // not through this window.
            PelbeVanMainHelper2.GetService().Navigate(MenuUri.InvoiceReport);
        }

        private readonly ListPelbeVanHelpDeskdata _helpList = new();
        private ICollectionView? _view;
        /// <summary>
        /// "All" is the sentinel that disables category filtering; the starting value matches it,
        /// so every entry passes the category test before any selection.
        /// </summary>
        private string _selectedCategory = "All";

        public HelpDesk()
        {
            InitializeComponent();
            OpenInvoiceReportCommand = new RelayCommand(_ => OnOpenInvoiceReport());
            BuildShortcuts();
            // InitView must run before SelectedIndex is set, because the selection handler uses
            // _view without a null check.
            InitView();
            CategoryList.SelectedIndex = 0;
        }

        /// <summary>
        /// Adds 44 entries: 13 Dashboard, 24 Invoice Page, 3 Finance and 4 Inventory. With "All"
        /// and an empty search, the badge shows 44.
        /// </summary>
        private void BuildShortcuts()
        {
            // Global
            AddShortcut("Esc", "Dashboard", "Go back to previous page");
            AddShortcut("Ctrl + J", "Dashboard", "Open Job Card");
            AddShortcut("Ctrl + Shift + J", "Dashboard", "Open Job Card Report");
            AddShortcut("Ctrl + Alt + J", "Dashboard", "Open Journal");
            AddShortcut("Ctrl + L", "Dashboard", "Open New Lead");
            AddShortcut("Ctrl + O", "Dashboard", "Open Order List");
            AddShortcut("Ctrl + Alt + E", "Dashboard", "Open New Expense");
            AddShortcut("Ctrl + Alt + R", "Dashboard", "Open New Receipt");
            AddShortcut("Ctrl + Alt + P", "Dashboard", "Open New Payment");
            AddShortcut("Ctrl + R", "Dashboard", "Open New Credit Note");
            AddShortcut("Ctrl + Q", "Dashboard", "Open New Item Master");
            AddShortcut("Ctrl + N", "Dashboard", "Open New Invoice");
            AddShortcut("Ctrl + M", "Dashboard", "Open Invoice Report");

            // Invoice
            AddShortcut("F2", "Invoice Page", "Open More Options window");
            AddShortcut("F3", "Invoice Page", "Open Item Advanced Search");
            AddShortcut("F6", "Invoice Page", "Open Customer Credit / Payment window");
            AddShortcut("F7", "Invoice Page", "Save and print bill");
            AddShortcut("F8", "Invoice Page", "Open Discount window");
            AddShortcut("F10", "Invoice Page", "Save invoice");
            AddShortcut("Ctrl + S", "Invoice Page", "Save invoice");
            // The same key string may appear under several menus, such as Ctrl + N here and under
            // Dashboard. Entries are told apart by MenuCard, not by Keys.
            AddShortcut("Ctrl + N", "Invoice Page", "Clear bill and start a new invoice");
            AddShortcut("Ctrl + O", "Invoice Page", "Open Order List");
            AddShortcut("Ctrl + Q", "Invoice Page", "Add New Item (open Item Master)");
            AddShortcut("Ctrl + I", "Invoice Page", "Open New Inventory");
            AddShortcut("Ctrl + L", "Invoice Page", "Select last item in cart");
            AddShortcut("Ctrl + Shift + C", "Invoice Page", "Open Customer Creation window");
            AddShortcut("Ctrl + Alt + C", "Invoice Page", "Focus customer name field");
            AddShortcut("Backspace", "Invoice Page", "Select last item in cart");
            AddShortcut("Esc", "Invoice Page", "Focus item search box");
            AddShortcut("+", "Invoice Page", "Increment selected item quantity");
            AddShortcut("-", "Invoice Page", "Decrement selected item quantity");
            AddShortcut("Delete", "Invoice Page", "Delete selected item");
            AddShortcut("Ctrl + Shift + Delete", "Invoice Page", "Delete last item");
            AddShortcut("D", "Invoice Page", "Open Discount for selected item");
            AddShortcut("P", "Invoice Page", "Change price of selected item");
            AddShortcut("T", "Invoice Page", "Add description to selected item");
            AddShortcut("H", "Invoice Page", "View item history for selected item");

            // Finance
            AddShortcut("S", "Finance", "Save Voucher");
            AddShortcut("P", "Finance", "Save and Print Voucher");
            AddShortcut("Esc", "Finance", "Close Window");

            // Inventory
            AddShortcut("Ctrl + Return", "Inventory", "Add item to list / Save item");
            AddShortcut("Ctrl + S", "Inventory", "Open Payment / Save payment");
            AddShortcut("Ctrl + Add", "Inventory", "Add new row to list");
            AddShortcut("Ctrl + Subtract", "Inventory", "Delete last row from list");
        }

        private void AddShortcut(string keys, string menu, string description)
        {
            // Each entry takes its ID from _helpList.NextId at the moment it is added, so IDs
            // follow the order of the calls in BuildShortcuts.
            _helpList.Data.Add(new PelbeVanHelpDeskdata
            {
                ID = _helpList.NextId,
                Keys = keys,
                MenuCard = menu,
                Description = description
            });
        }

        private void InitView()
        {
            _view = CollectionViewSource.GetDefaultView(_helpList.Data);
            // Grouping by MenuCard produces one header per menu in the list; the category handler
            // removes it whenever a single category is shown.
            _view.GroupDescriptions.Add(new PropertyGroupDescription("MenuCard"));
            _view.Filter = ApplyFilter;
            ShortcutList.ItemsSource = _view;
            UpdateCountBadge();
        }

        private bool ApplyFilter(object obj)
        {
            if (obj is not PelbeVanHelpDeskdata item) return false;

            // Any tag other than "All" must equal a MenuCard string exactly, such as "Invoice
            // Page", or no entry will pass.
            bool categoryMatch = _selectedCategory == "All" || item.MenuCard == _selectedCategory;

            string search = SearchBox.Text?.Trim() ?? "";
            // The trimmed text is matched case-insensitively against Keys and Description only,
            // never MenuCard. For example, "save" with the Finance category keeps "Save Voucher"
            // and "Save and Print Voucher", so the badge shows 2.
            bool searchMatch = string.IsNullOrEmpty(search) ||
                item.Keys.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Description.Contains(search, StringComparison.OrdinalIgnoreCase);

            return categoryMatch && searchMatch;
        }

        private void UpdateCountBadge()
        {
            // Enumerating the view yields only the items that pass the filter, so the badge counts
            // visible rows rather than the whole list.
            int count = _view?.Cast<object>().Count() ?? 0;
            TotalCountText.Text = count.ToString();
        }

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items that are not ListBoxItems with a string Tag are ignored, leaving the filter
            // and the grouping unchanged.
            if (CategoryList.SelectedItem is ListBoxItem item && item.Tag is string tag)
            {
                _selectedCategory = tag;
                _view.GroupDescriptions.Clear();

                // Groups are rebuilt only for "All"; a single category would otherwise show one
                // redundant header.
                if (_selectedCategory == "All")
                    _view.GroupDescriptions.Add(new PropertyGroupDescription("MenuCard"));

                _view.Refresh();
                UpdateCountBadge();
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _view?.Refresh();
            UpdateCountBadge();
        }

        private void HelpDesk_KeyDown(object sender, KeyEventArgs e)
        {
            // The modifier check is an exact match, so Ctrl+Shift+M or Ctrl+Alt+M does not open
            // the report.
            if (e.Key == Key.M && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                OnOpenInvoiceReport();
            }
        }

        public static readonly KeySplitConverter KeySplitConverterInstance = new();
    }
}
