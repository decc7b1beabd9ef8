/*
 * Code-behind for a production entry page that owns a ProductionVM as its DataContext and drives
 * three item searches: the product, its ingredients and its by-products. In each search field,
 * Down moves focus into that field's result list and any other key refreshes the list, either from
 * the full item catalogue or from a PelbeVanItemHelper search. Choosing a row with Enter or a
 * click copies that item into the VM's TempProduction, its PreProdTemp or its ByProdTemp. A UID
 * field loads a product directly on Enter. Pressing Up twice on a list's first row sends focus
 * back to its search field.
 */
using ZendeRix;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PProduction;
using PelbeVan.cs;
using Wpf.Ui.Controls;
using static ZendeRix.Models.ItemsModel;

namespace PelbeVan.Pages.Stock
{
    /// <summary>
    /// Interaction logic for PreProduction2.xaml
    /// </summary>
    public partial class PreProduction2
    {
        /// <summary>
        /// The page creates and owns its view model; every handler below reads or writes
        /// productionVM.TempProduction and the production models nested in it.
        /// </summary>
        private ProductionVM productionVM = new ProductionVM();
        public PreProduction2()
        {
            // Set before InitializeComponent so the view model is already in place when the XAML
            // elements and their bindings are created.
            DataContext = productionVM;
            InitializeComponent();
            // These delegates let the view model move keyboard focus to named controls; the
            // controls are fields filled by InitializeComponent, so invoking a delegate before
            // that call would find them unset.
            productionVM.uidFocus = () => uidx.Focus();
            productionVM.MeasureFocus = () => Measure.Focus();
            productionVM.IngrediantItemFocus = () => IngrediantItem.Focus();
            productionVM.txtPreProdQtyFocus = () => txtPreProdQty.Focus();
            productionVM.txtByPrdSearchFocus = () => txtByPrdSearch.Focus();
            productionVM.txtByPrdQtyFocus = () => txtByPrdQty.Focus();
        }

        /// <summary>
        /// Counts Up presses on the first row. upPressesAtTop is shared by the product and ingredient lists; byProductUpPressesAtTop
        /// serves the by-product list.
        /// </summary>
        private int upPressesAtTop = 0;
        private int byProductUpPressesAtTop = 0;

        /// <summary>
        /// Fills the product result list: empty text shows the whole catalogue, and any other text
        /// goes through PelbeVanItemHelper.SearchItemsMain for goods.
        /// </summary>
        private async Task SearchProdItemAsync(string item)
        {
            try
            {
                IList<ItemsSearchLibrary>? lists;
                // Null or empty input lists every catalogue item, sorted by name and then by
                // variant name; items without a variant sort on a null variant name.
                if (string.IsNullOrEmpty(item))
                {
                    lists = ItemsModel._itemList.ItemSearchList
                        .OrderBy(y => y.Name)
                        .ThenBy(y => y.Variant?.VName)
                        .ToList();
                }
                else
                {
                    lists = await PelbeVanItemHelper.SearchItemsMain(item, ItemsType.goods, false, false, true, true, false, false, true, true);
                }

                // The product popup opens only when the search returned at least one item; a null
                // result closes it.
                productionVM.TempProduction.popSearchProduct = lists is not null && lists.Count > 0;
                PreProductionList.ItemsSource = lists;
            }
            catch (Exception ex)
            {
                // On failure the exception goes to the console and the list and popup keep their
                // previous state.
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Same search as SearchProdItemAsync, but the target list box and the model whose
        /// popSearch flag it sets are passed in, so the ingredient and by-product fields share it.
        /// </summary>
        private async Task SearchItemAsync(string item, ListBox listBox, PreProductionModel temp)
        {
            try
            {
                IList<ItemsSearchLibrary>? lists;
                if (string.IsNullOrEmpty(item))
                {
                    lists = ItemsModel._itemList.ItemSearchList
                        .OrderBy(y => y.Name)
                        .ThenBy(y => y.Variant?.VName)
                        .ToList();
                }
                else
                {
                    lists = await PelbeVanItemHelper.SearchItemsMain(item, ItemsType.goods, false, false, true, true, false, false, true, true);
                }

                listBox.ItemsSource = lists;
                temp.popSearch = lists is not null && lists.Count > 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private static void ApplySearchLibraryToPreProd(ItemsSearchLibrary library, PreProductionModel target)
        {
            PelbeVanItemHelper.ApplyIngredientLibraryToPreProd(library, target);
        }

        /// <summary>
        /// async void because it runs from event handlers; exceptions are caught here and shown in
        /// a message box, since nothing else could observe them.
        /// </summary>
        private async void LoadSelectedProduct()
        {
            try
            {
                if (PreProductionList.SelectedItem is ItemsSearchLibrary _preprod)
                {
                    // The selected item's UID is passed as a string, the same form uidx_KeyUp
                    // passes, to fill TempProduction.
                    await PelbeVanItemHelper.SearchProductionItem(productionVM.TempProduction, _preprod.UID.ToString());

                    // Show the variant name in the product title.
                    if (_preprod.IsVariant && _preprod.Variant is not null && !string.IsNullOrEmpty(_preprod.Variant.VName))
                    {
                        // Runs after the lookup so it overrides whatever name the lookup set; for
                        // example, an item "Bread" with variant "Large" is titled "Bread (Large)".
                        productionVM.TempProduction.prodname = _preprod.Name + " (" + _preprod.Variant.VName + ")";
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }
        }

        private void LoadIngre()
        {
            // The as cast yields null both when nothing is selected and when the selection is not
            // an ItemsSearchLibrary, and both cases reach the error message.
            var data = ingrediantList.SelectedItem as ItemsSearchLibrary;
            if (data == null)
            {
                MessageBox1.ShowE("data was null");
                return;
            }
            var temp = productionVM.TempProduction.ProductMore.production.PreProdTemp;
            ApplySearchLibraryToPreProd(data, temp);
            // The location list is loaded after the item is applied, using the LocationId of the
            // current production.
            temp.LoadLocationList(productionVM.TempProduction.ProductMore.production.LocationId);
        }

        private void PreProductionList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            LoadSelectedProduct();
        }

        private void PreProductionList_KeyUp(object sender, KeyEventArgs e)
        {
            if (PreProductionList.SelectedItem is not null && e.Key == Key.Enter)
            {
                LoadSelectedProduct();
            }
            // Runs separately from the Enter check; the counter moves focus only on its second
            // count while the first row is selected, then starts again from zero.
            if (e.Key == Key.Up && PreProductionList.SelectedIndex == 0)
            {
                upPressesAtTop++;
                if (upPressesAtTop == 2)
                {
                    productName.Focus();
                    upPressesAtTop = 0;
                }
            }
        }

        /// <summary>
        /// Returns true when the text contains any character other than a digit or a dot; for
        /// example "12a" gives true and "3.5" gives false.
        /// </summary>
        private static bool IsTextNumeric(string str)
        {
            var reg = new Regex(@"[^0-9.]");
            return reg.IsMatch(str);
        }

        private void uidx_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed input for which IsTextNumeric returns true is marked handled and never reaches
            // uidx, so only digits and dots get through.
            e.Handled = IsTextNumeric(e.Text);
        }

        private void productName_KeyUp(object sender, KeyEventArgs e)
        {
            // Down moves focus into the list with its first row selected, and the return skips the
            // search for this key.
            if (e.Key == Key.Down)
            {
                PreProductionList.Focus();
                PreProductionList.SelectedIndex = 0;
                e.Handled = true;
                return;
            }
            // Runs on every other key-up, including other arrows, and the task is not awaited.
            SearchProdItemAsync(productName.Text);
        }

        private void ingrediantList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            LoadIngre();
        }

        private void ingrediantList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && ingrediantList.SelectedItem is not null)
            {
                LoadIngre();
            }
            if (e.Key == Key.Up && ingrediantList.SelectedIndex == 0)
            {
                upPressesAtTop++;
                // Shares the counter with PreProductionList_KeyUp, so presses counted on either
                // list add up together.
                if (upPressesAtTop == 2)
                {
                    IngrediantItem.Focus();
                    upPressesAtTop = 0;
                }
            }
        }

        private void IngrediantItem_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                ingrediantList.Focus();
                ingrediantList.SelectedIndex = 0;
                e.Handled = true;
                return;
            }
            // Ingredient results go to ingrediantList, and the popup flag set is PreProdTemp's.
            SearchItemAsync(IngrediantItem.Text, ingrediantList, productionVM.TempProduction.ProductMore.production.PreProdTemp);
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            // Shared key handler whose behaviour is in PelbeVanHelper1.NextTab.
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        /// <summary>
        /// Key-up handler for the by-product search field: Down jumps into ListByPrdSearch, and any
        /// other key searches with ByProdTemp as the popup owner.
        /// </summary>
        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                ListByPrdSearch.Focus();
                ListByPrdSearch.SelectedIndex = 0;
                e.Handled = true;
                return;
            }
            SearchItemAsync(txtByPrdSearch.Text, ListByPrdSearch, productionVM.TempProduction.ProductMore.production.ByProdTemp);
        }

        private void ListByPrdSearch_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (ListByPrdSearch.SelectedItem == null)
                    return;
                if (ListByPrdSearch.SelectedItem is not ItemsSearchLibrary selected)
                    return;

                // Enter copies the selected by-product into ByProdTemp; with no ItemsSearchLibrary
                // selected it returns before the Up check below.
                LoadByProdTemo(selected);
            }
            if (e.Key == Key.Up && ListByPrdSearch.SelectedIndex == 0)
            {
                byProductUpPressesAtTop++;
                if (byProductUpPressesAtTop == 2)
                {
                    txtByPrdSearch.Focus();
                    byProductUpPressesAtTop = 0;
                }
            }
        }

        /// <summary>
        /// Applies the same library-to-model mapping used for ingredients, but into ByProdTemp;
        /// unlike LoadIngre, no location list is loaded.
        /// </summary>
        private void LoadByProdTemo(ItemsSearchLibrary? selected)
        {
            if (selected == null)
            {
                MessageBox1.ShowE("data was null");
                return;
            }

            ApplySearchLibraryToPreProd(selected, productionVM.TempProduction.ProductMore.production.ByProdTemp);
        }

        private void ListByPrdSearch_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ListByPrdSearch.SelectedItem == null)
                return;
            if (ListByPrdSearch.SelectedItem is not ItemsSearchLibrary selected)
                return;

            LoadByProdTemo(selected);
        }

        /// <summary>
        /// Looks up a product by the typed UID on Enter only; empty text does nothing, and lookup
        /// errors are shown in a message box.
        /// </summary>
        private async void uidx_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            if (!string.IsNullOrEmpty(uidx.Text))
            {
                try
                {
                    await PelbeVanItemHelper.SearchProductionItem(productionVM.TempProduction, uidx.Text);
                }
                catch (Exception ex)
                {
                    MessageBox1.ShowE(ex.Message);
                }
            }
        }
    
    /// <summary>
    /// Synchronous search of the in-memory catalogue for the product list, run without calling
    /// SearchItemsMain.
    /// </summary>
    private void searchproditem(string item)
    {
        try
        {
            if (!String.IsNullOrEmpty(item))
            {
                // All matching uses the term as returned by PelbeVanDb.MEs, not the raw text.
                string itname = PelbeVanDb.MEs(item);

                // A match is any item whose name starts with the term, whose UID text contains it,
                // or whose variant name contains it, ignoring case; for example the term "12"
                // matches UID 3121 as well as a name starting with "12".
                var res = ItemsModel._itemList.ItemSearchList.Where(x =>
            (x.Name.ToLower().StartsWith(itname.ToLower())
             || x.UID.ToString().Contains(itname.ToLower()))
             || (x.IsVariant && x.Variant != null && x.Variant.VName.ToLower().Contains(itname.ToLower())))
            .OrderBy(x => x.Name)
            .ThenBy(y => y.Variant?.VName).ToList();
                // The popup opens only when at least one item matched.
                productionVM.TempProduction.popSearchProduct = res != null && res.Count() != 0;
                if (res != null)
                    PreProductionList.ItemsSource = res;
            }
            else
            {
                // Empty input lists the whole sorted catalogue but keeps the popup closed, unlike
                // SearchProdItemAsync, which opens it for any non-empty list.
                PreProductionList.ItemsSource = ItemsModel._itemList.ItemSearchList.OrderBy(y => y.Name).ThenBy(y => y.Variant?.VName).ToList();
                productionVM.TempProduction.popSearchProduct = false;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }

    }

    /// <summary>
    /// Same catalogue filter as searchproditem, writing results into the given list box and the
    /// popup flag of the given model.
    /// </summary>
    private void searchitem(string item, ListBox listBox, PreProductionModel _temp)
    {
        try
        {
            if (!String.IsNullOrEmpty(item))
            {
                string itname = PelbeVanDb.MEs(item);

                var res = ItemsModel._itemList.ItemSearchList.Where(x =>
            (x.Name.ToLower().StartsWith(itname.ToLower())
             || x.UID.ToString().Contains(itname.ToLower()))
             || (x.IsVariant && x.Variant != null && x.Variant.VName.ToLower().Contains(itname.ToLower())))
            .OrderBy(x => x.Name)
            .ThenBy(y => y.Variant?.VName).ToList();
                if (res != null)
                    listBox.ItemsSource = res;
                if (res.Count() != 0)
                {
                    _temp.popSearch = true;
                }
                else
                {
                    _temp.popSearch = false;

                }
            }
            else
            {
                // Empty input restores the full sorted catalogue and closes that model's popup.
                listBox.ItemsSource = ItemsModel._itemList.ItemSearchList.OrderBy(y => y.Name).ThenBy(y => y.Variant?.VName).ToList();
                _temp.popSearch = false;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }

    }
}
}
