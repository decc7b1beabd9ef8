/*
 * Code-behind for a production-entry page that owns its ProductionVM. The user picks the produced
 * item, its ingredients and its by-products from typed searches over
 * ItemsModel._itemList.ItemSearchList. Each search box refilters that list on every key release
 * and fills its own list box, and Down moves focus into that list. Enter or a click on a row
 * copies the chosen item into the view model's TempProduction: through
 * PelbeVanItemHelper.SearchProductionItem for the product, and straight into PreProdTemp or
 * ByProdTemp for the others. The view model moves focus on this page through delegates set in the
 * constructor.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.PProduction;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Pages.Stock;

public partial class PreProduction2 : Page
{
    ProductionVM productionVM = new();
    public PreProduction2()
    {
        // The view model is set as DataContext before InitializeComponent, so bindings created
        // while the XAML loads already find it.
        DataContext = productionVM;
        InitializeComponent();
        // Hands the view model delegates that focus named controls of this page, so it can move
        // keyboard focus without holding the controls.
        productionVM.uidFocus = () =>
        {
            uidx.Focus();
        };
        productionVM.MeasureFocus = () =>
        {
            Measure.Focus();
        };
        productionVM.IngrediantItemFocus = () =>
        {
            IngrediantItem.Focus();
        };
        productionVM.txtPreProdQtyFocus = () =>
        {
            txtPreProdQty.Focus();
        };
        productionVM.txtByPrdSearchFocus = () =>
        {
            txtByPrdSearch.Focus();
        };
        productionVM.txtByPrdQtyFocus = () =>
        {
            txtByPrdQty.Focus();
        };
    }
    /// <summary>
    /// Fills the product list and sets TempProduction.popSearch from the typed text. Any exception
    /// is written to the console and the list is left as it was.
    /// </summary>
    private void searchproditem(string item)
    {
        try
        {
            if (!String.IsNullOrEmpty(item))
            {
                // All matching uses the term as returned by PelbeVanDb.MEs, not the raw text.
                string itname = PelbeVanDb.MEs(item);

                // An item matches when its name starts with the term, its UID text contains it, or
                // its variant name contains it, ignoring case. For example, the term "12" matches
                // UID 3120. Matches are sorted by name, then by variant name.
                var res = ItemsModel._itemList.ItemSearchList.Where(x =>
            (x.Name.ToLower().StartsWith(itname.ToLower())
             || x.UID.ToString().Contains(itname.ToLower()))
             || (x.IsVariant && x.Variant != null && x.Variant.VName.ToLower().Contains(itname.ToLower())))
            .OrderBy(x => x.Name)
            .ThenBy(y => y.Variant?.VName).ToList();
                // popSearch is true only when at least one item matched.
                productionVM.TempProduction.popSearchProduct = res != null && res.Count() != 0;
                if (res != null)
                    PreProductionList.ItemsSource = res;
            }
            else
            {
                // Empty text shows the whole list in sorted order but keeps popSearch false.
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
    /// Same filter and sort as searchproditem, but the results go to the given list box and the
    /// given model's popSearch. This lets the ingredient and by-product searches share it.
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
                listBox.ItemsSource = ItemsModel._itemList.ItemSearchList.OrderBy(y => y.Name).ThenBy(y => y.Variant?.VName).ToList();
                _temp.popSearch = false;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }

    }
    /// <summary>
    /// async void: the caller does not wait for it, and a lookup failure surfaces only in the
    /// message box.
    /// </summary>
    async void LoadSelectedProduct()
    {
        try
        {
            if (PreProductionList.SelectedItem is ItemsSearchLibrary _preprod)
            {
                // Passes the row's UID as text, which is the same lookup uidx_KeyUp runs with
                // typed text.
                await PelbeVanItemHelper.SearchProductionItem(productionVM.TempProduction, _preprod.UID.ToString());
                if (_preprod.IsVariant && _preprod.Variant != null && !string.IsNullOrEmpty(_preprod.Variant.VName))
                {
                    // Runs after the lookup has finished, so a variant row ends with a name such
                    // as "Shirt (Red)" from Name "Shirt" and VName "Red".
                    productionVM.TempProduction.prodname = _preprod.Name + " (" + _preprod.Variant.VName + ")";
                }
            }
        }
        catch (Exception ex) { cs.MessageBox1.ShowE(ex.Message, "", 2); }
    }
    /// <summary>
    /// Copies the chosen ingredient row into PreProdTemp, or shows a message and changes nothing
    /// when no row is selected.
    /// </summary>
    void LoadIngre()
    {
        if (ingrediantList.SelectedItem is not ItemsSearchLibrary _preprod)
        {
            cs.MessageBox1.ShowE("data was null", "", 2); return;
        }
        productionVM.TempProduction.ProductMore.production.PreProdTemp.name = (_preprod.IsVariant && _preprod.Variant != null && !string.IsNullOrEmpty(_preprod.Variant.VName) ? _preprod.Name + " (" + _preprod.Variant.VName + ")" : _preprod.Name);
        productionVM.TempProduction.ProductMore.production.PreProdTemp.uid = _preprod.UID;
        productionVM.TempProduction.ProductMore.production.PreProdTemp.tx = _preprod.Item.VAT;
        // A zero cost falls back to the buying price. For example, cost 0 and BuyingPrice 40 store
        // 40.
        productionVM.TempProduction.ProductMore.production.PreProdTemp.cost = (_preprod.Item.cost == 0 ? _preprod.Item.BuyingPrice : _preprod.Item.cost);
        productionVM.TempProduction.ProductMore.production.PreProdTemp.bp = _preprod.Item.BuyingPrice;
        productionVM.TempProduction.ProductMore.production.PreProdTemp.iqtyin = _preprod.Item.Quantityin;
        productionVM.TempProduction.ProductMore.production.PreProdTemp.sp = _preprod.Item.SellingPrice;
        // Clearing popSearch ends the ingredient search state once a row is chosen.
        productionVM.TempProduction.ProductMore.production.PreProdTemp.popSearch = false;
    }


    private void PreProductionList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        LoadSelectedProduct();
    }
    /// <summary>
    /// Enter loads the selected row only when a row is selected.
    /// </summary>
    private void PreProductionList_KeyUp(object sender, KeyEventArgs e)
    {
        if (PreProductionList.SelectedItem != null && e.Key == Key.Enter)
        {
            LoadSelectedProduct();
        }
        // KeyUp sees the index after the move, so the Up press that lands on row 0 counts once and
        // the next one returns focus. upPressesAtTop is shared with the ingredient list, so a count left in
        // one list carries into the other.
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
    /// Returns true when the text holds any character other than a digit or '.', despite its name.
    /// </summary>
    private static bool IsTextNumeric(string str)
    {
        Regex reg = new Regex("[^0-9.]");
        return reg.IsMatch(str);
    }

    private void uidx_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Marking such input handled stops it from reaching uidx, so uidx accepts only digits and
        // dots.
        e.Handled = IsTextNumeric(e.Text);
    }
    /// <summary>
    /// Each counter goes back to 0 only after it reaches 2 and focus has moved.
    /// </summary>
    int upPressesAtTop = 0, byProductUpPressesAtTop = 0;

    private void productName_KeyUp(object sender, KeyEventArgs e)
    {
        // Down moves focus into the list with the first row selected; the search below does not
        // run for that key.
        if (e.Key == Key.Down)
        {
            PreProductionList.Focus();
            PreProductionList.SelectedIndex = 0;
            e.Handled = true;
            return;
        }
        // Every other key, including Enter and arrows, reruns the product search with the current
        // text.
        searchproditem(productName.Text);
    }

    private void ingrediantList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        LoadIngre();
    }

    private void ingrediantList_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && ingrediantList.SelectedItem != null)
        {
            LoadIngre();
        }
        // Two Up releases at row 0 send focus back to the ingredient search box.
        if (e.Key == Key.Up && ingrediantList.SelectedIndex == 0)
        {
            upPressesAtTop++;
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
        // Results go to the ingredient list and set PreProdTemp.popSearch.
        searchitem(IngrediantItem.Text, ingrediantList, productionVM.TempProduction.ProductMore.production.PreProdTemp);
    }
    /// <summary>
    /// Forwards the key event to the shared tab helper used by the other pages.
    /// </summary>
    private void NextTab(object sender, KeyEventArgs e)
    {
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }
    /// <summary>
    /// Search box for by-products, with the same Down-into-list behavior as the ingredient box.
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
        searchitem(txtByPrdSearch.Text, ListByPrdSearch, productionVM.TempProduction.ProductMore.production.ByProdTemp);
    }

    private void ListByPrdSearch_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (ListByPrdSearch.SelectedItem == null) return;
            // A row that is not an ItemsSearchLibrary is ignored without a message.
            if (ListByPrdSearch.SelectedItem is not ItemsSearchLibrary _preprod) return;
            LoadByProdTemo(_preprod);
        }
        // byProductUpPressesAtTop counts only for the by-product list, with the same two-press rule as upPressesAtTop.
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
    /// Same copy as LoadIngre, with the same zero-cost fallback to BuyingPrice, but into ByProdTemp
    /// and from a row passed in by the caller.
    /// </summary>
    void LoadByProdTemo(ItemsSearchLibrary _preprod)
    {
        if (_preprod == null)
        {
            cs.MessageBox1.ShowE("data was null", "", 2); return;
        }
        productionVM.TempProduction.ProductMore.production.ByProdTemp.name = (_preprod.IsVariant && _preprod.Variant != null && !string.IsNullOrEmpty(_preprod.Variant.VName) ? _preprod.Name + " (" + _preprod.Variant.VName + ")" : _preprod.Name);
        productionVM.TempProduction.ProductMore.production.ByProdTemp.uid = _preprod.UID;
        productionVM.TempProduction.ProductMore.production.ByProdTemp.tx = _preprod.Item.VAT;
        productionVM.TempProduction.ProductMore.production.ByProdTemp.cost = (_preprod.Item.cost == 0 ? _preprod.Item.BuyingPrice : _preprod.Item.cost);
        productionVM.TempProduction.ProductMore.production.ByProdTemp.bp = _preprod.Item.BuyingPrice;
        productionVM.TempProduction.ProductMore.production.ByProdTemp.iqtyin = _preprod.Item.Quantityin;
        productionVM.TempProduction.ProductMore.production.ByProdTemp.sp = _preprod.Item.SellingPrice;
        productionVM.TempProduction.ProductMore.production.ByProdTemp.popSearch = false;
    }
    private void ListByPrdSearch_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ListByPrdSearch.SelectedItem == null) return;
        if (ListByPrdSearch.SelectedItem is not ItemsSearchLibrary _preprod) return;
        LoadByProdTemo(_preprod);
    }

    /// <summary>
    /// Only Enter with non-empty text runs the lookup. The raw text is sent as the UID, and errors
    /// appear in a message box.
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
            catch (Exception ex) { cs.MessageBox1.ShowE(ex.Message, "", 2); }
        }
    }
}
