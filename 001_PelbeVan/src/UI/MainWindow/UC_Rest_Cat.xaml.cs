/*
 * Handles a category button in the item menu, whose DataContext is an itemCategory captured on
 * load. Clicking the category or one of its subcategory buttons shows the menu, clears the other
 * category selections and fills ItemList properties from the global item list. Every filter
 * matches the category name and leaves out child items.
 */
using static ZendeRix.Models.ItemsModel;
using System.Windows.Controls;
using System.Windows;
using ZendeRix;
using ZendeRix.Models;
using PelbeVan.cs;
using ZendeRix.VM;
using System.Linq;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for UC_Rest_Cat.xaml
    /// </summary>

    public partial class UC_Rest_Cat : UserControl
    {
        /// <summary>
        /// This is an empty category until the load handler replaces it with the DataContext.
        /// </summary>
        itemCategory _cat = new itemCategory();


        public UC_Rest_Cat()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _cat = DataContext as itemCategory;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (ZendeRix.cs.InvoiceStatic._CurrentInvoice != null) { ZendeRix.cs.InvoiceStatic._CurrentInvoice.UI.ShowMenu = true; }
            ZendeRix.Models.ItemsModel._itemCategory.ShowSearch = false;
            ZendeRix.Models.ItemsModel._itemCategory.ShowCatItems();
            // The lambda always returns true, so All visits every category and clears each
            // selection before this category's flag is toggled.
            ZendeRix.Models.ItemsModel._itemCategory.Data.All(x =>
            {
                x.details.isSelected = false;
                return true;
            });
            _cat.details.isSelected = !_cat.details.isSelected;
            // Every subcategory is marked selected and given the items whose main field equals
            // that subcategory's catName.
            _cat.SubCat.All(x =>
            {
                x.isSelected = true;
                return true;
            });
            _cat.SubCat.All(x =>
            {
                x.ItemList = ZendeRix.Models.ItemsModel._itemList.ItemList.Where(a => a.Category == _cat.details.catName && a.main == x.catName && !a.moredetails.isChild).ToList();
                return true;
            });

            if (ZendeRix.cs.InvoiceStatic._CurrentInvoice != null) { ZendeRix.cs.InvoiceStatic._CurrentInvoice.UI.ShowMenu = true; }
            // Top-level items are those with an empty main. When the isSale setting is on, only
            // items with isSale "1" are kept, and at most the first 150 are shown.
            if (SettingsModel._PelbevanSet.isSale)
            {
                _cat.ItemList = ZendeRix.Models.ItemsModel._itemList.ItemList.Where(a => a.isSale == "1" && a.Category == _cat.details.catName && a.main == "" && !a.moredetails.isChild).ToList().Take(150);
            }
            else
            { _cat.ItemList = ZendeRix.Models.ItemsModel._itemList.ItemList.Where(a => a.Category == _cat.details.catName && a.main == "" && !a.moredetails.isChild).ToList().Take(150); }
        }

        private void btnSubCat_Click(object sender, RoutedEventArgs e)
        {
            if (ZendeRix.cs.InvoiceStatic._CurrentInvoice != null) { ZendeRix.cs.InvoiceStatic._CurrentInvoice.UI.ShowMenu = true; }
            ZendeRix.Models.ItemsModel._itemCategory.ShowSearch = false;
            ZendeRix.Models.ItemsModel._itemCategory.ShowCatItems();
            ZendeRix.Models.ItemsModel._itemCategory.Data.All(x =>
            {
                x.details.isSelected = false;
                return true;
            });
            _cat.details.isSelected = !_cat.details.isSelected;
            // Unlike the category button, this clears every subcategory and selects only the
            // clicked one, taken from the button's DataContext. Its item list has no 150 cap.
            _cat.SubCat.All(x =>
            {
                x.isSelected = false;
                return true;
            });
            var _selectedSub = ((sender as Button).DataContext as catDetails);
            _selectedSub.isSelected = true;
            _selectedSub.ItemList = ZendeRix.Models.ItemsModel._itemList.ItemList.Where(a => a.Category == _cat.details.catName && a.main == _selectedSub.catName && !a.moredetails.isChild).ToList();
            if (ZendeRix.cs.InvoiceStatic._CurrentInvoice != null) { ZendeRix.cs.InvoiceStatic._CurrentInvoice.UI.ShowMenu = true; }
        }
    }// End Class
}
