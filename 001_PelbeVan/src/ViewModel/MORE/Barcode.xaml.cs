/*
 * Builds a list of barcode labels for stock items and sends it to the configured barcode printer.
 * Items are found by typing in a search box, filtering by supplier, or scanning a uid or code.
 * AddBarcodeItem resolves each code against the `items` table and then the `codeadv` table, fills
 * a label from the item's scan-library entry, and appends it to the shared
 * BarcodeModel._barcodeList. PrintBarcode2Tse expands that list into one copy per label quantity,
 * prints it through PrintBulid2 using a JSON layout file, and then offers to clear the list.
 * Packing date, expiry date and weight options on the control change the labels as they are added.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.cs;
using System.Windows.Threading;
using PelbeVan.cs;
using System.ComponentModel.Design;
using ZendeRix.Constants;
using static ZendeRix.Models.BarcodeModel;
using ZendeRix.Models;
using PelbeVan.Utilities;
using System.Collections.Generic;
using System.Linq;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;

namespace PelbeVan.ViewModel.MORE
{
    /// <summary>
    /// Interaction logic for Barcode.xaml
    /// </summary>
    public partial class Barcode : UserControl
    {
        public Barcode()
        {
            InitializeComponent();
            // The control binds to the shared settings instance, so its printer and print-method
            // bindings read the same object that PrintBarcode2Tse consults.
            DataContext = SettingsModel._PelbevanSet;
            // LoadSupplier is async void, so the constructor returns before the supplier list is
            // filled; the drop-down stays empty until the query completes.
            LoadSupplier();
        }

        private void BarcodeSearchBtn_Click(object sender, RoutedEventArgs e)
        {
            BarcodSearch(itemserchbar.Text);
        }

        private void auto_Copy_Checked(object sender, RoutedEventArgs e)
        {
            // The weight box is enabled only while this box is checked. Unchecking empties it, and
            // AddBarcodeItem also needs this box checked before it applies a weight.
            if (auto_Copy.IsChecked == true)
            {
                barqty_Copy.IsEnabled = true;
            }
            else
            {
                barqty_Copy.IsEnabled = false;
                barqty_Copy.Text = "";
            }
        }

        private void btnBarcodePrintPreview_Click(object sender, RoutedEventArgs e)
        {
            new PrintPreview("Report", "", "", "", null, null, null, null, null, null, null, null, 1).ShowDialog();
        }

        public async void LoadSupplier()
        {
            try
            {
                // The query orders suppliers by name, and "All" is inserted ahead of them, so
                // index 0 always means "no supplier filter" to ssupl_DropDownClosed.
                DataTable dt = await PelbeVanDb.MySQLSelectAda("SELECT * FROM `supplier` order by `Supplier` asc; ", true);
                ssupl.Items.Clear();
                ssupl.Items.Add("All");
                foreach (DataRow dr in dt.Rows)
                {
                    ssupl.Items.Add(dr["Supplier"].ToString());
                }
                ssupl.SelectedIndex = 0;
            }
            catch
            {
                MessageBox1.ShowMD("Error in Supplier Load");
            }
        }

        private void Button_Click_60(object sender, RoutedEventArgs e)
        {
            if (itemlistbar.SelectedItem is DataRowView row)
            {
                // Qty 0 makes AddBarcodeItem read the count from barqty, and the weight comes from
                // the weight box for the item selected in the list.
                AddBarcodeItem(row.Row["uid"].ToString(), 0, barqty_Copy.Text);
            }
        }

        private void chkBarcodePackingDate_Click(object sender, RoutedEventArgs e)
        {
            if (chkBarcodePackingDate.IsChecked == true)
            {
                dtBarcodePackingDate.IsEnabled = true;
                // Checking the box preselects today. AddBarcodeItem stamps a packed date only
                // while the box is checked and a date is chosen.
                dtBarcodePackingDate.SelectedDate = DateTime.Today;
            }
            else
            {
                dtBarcodePackingDate.IsEnabled = false;
                dtBarcodePackingDate.SelectedDate = null;
            }
        }

        private void BarcodSearch(string item, bool chckd = false)
        {
            // The search text is passed through MEs before it is put into the query.
            item = PelbeVanDb.MEs(item);
            BarcodeSingle _barData = new BarcodeSingle();
            // The result joins two sources. Non-'dis' items match by name or supplier substring,
            // or by exact uid or code, and always get BDL 1. `codeadv` rows match by name prefix
            // or exact code, and BDL carries their `qty`.
            itemlistbar.DataContext = PelbeVanDb.MySQLSelectAda(@"SELECT `uid`,`Name`,`SellingPrice` as 'price',MRP,`code`,'1' as 'BDL' FROM items where (`name` like '%" + item + @"%' or `supplier` like '%" + item + @"%' or `uid`='" + item + @"' or `code`='" + item + @"') AND `v` != 'dis'
union all select `Code` as 'uid',`Name` as 'name',`price`,MRP,`Code` as 'code',`qty` as 'BDL' from `codeadv` where `Name` like '" + item + @"%' or  `Code`= '" + item + @"';", "");
        }

        private void btnSelectAllItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DataTable dt = new DataTable();
                foreach (DataRow dr in dt.Rows)
                {
                    CheckBox chk = new CheckBox();
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "", 2);
            }
        }

        private void ssupl_DropDownClosed(object sender, EventArgs e)
        {
            // At index 0 ("All") the prefix is empty, so `like '%'` lists items from every
            // supplier; otherwise only suppliers starting with the chosen name are shown.
            itemlistbar.DataContext = PelbeVanDb.MySQLSelectAda("SELECT `uid`,`Name`,`MRP`,`code` FROM items where  `supplier` like '" + PelbeVanDb.MEs(ssupl.SelectedIndex == 0 ? "" : ssupl.Text) + "%';", "");
        }

        private void Button_Click_87(object sender, RoutedEventArgs e)
        {
            // Focus returns to the search box so the next scan can be entered straight away.
            PrintBarcode2Tse();
            itemserchbar.Focus();
        }

        /// <summary>
        /// The scan-library entry of a code: the item's own entry (Main) for an item uid, the
        /// child code's entry (Child) for a codeadv code; null when the library does not hold it.
        /// </summary>
        private static ItemsModel.ItemsSearchLibrary BarcodeLibrary(string ucode, ZendeRix.Constants.ItemType type)
        {
            // The null-conditional chain returns null when the item list or its search list has
            // not been loaded, which AddBarcodeItem treats as "not found".
            return ItemsModel._itemList?.ItemSearchList?.FirstOrDefault(x => type == ZendeRix.Constants.ItemType.Child
                ? x.IsChild && x.Child?.Code == ucode
                : x.IsMain && x.UID == ucode);
        }

        public void AddBarcodeItem(string uid, int Qty = 0, string weight = "", InvetoryModel.ItemVariant variants = null)
        {
            try
            {
                ZendeRix.Constants.ItemType type = ZendeRix.Constants.ItemType.Main;
                if (Qty == 0)
                {
                    // A non-numeric or out-of-range barqty throws here, and the catch at the end
                    // shows the error message instead of adding a label.
                    Qty = Convert.ToInt16(barqty.Text);
                }
                BarcodeSingle _barData = new BarcodeSingle();
                // The lookup checks item uid or item code first. Only when that returns an empty
                // string does it fall back to the `codeadv` table, and only a hit there switches
                // the type to Child.
                string ucode = PelbeVanDb.MySQLString("select uid from items where uid='" + PelbeVanDb.MEs(uid) + @"' or code='" + PelbeVanDb.MEs(uid) + @"' AND `v` != 'dis' ");
                if (ucode == "")
                {
                    ucode = PelbeVanDb.MySQLString("select `Code` from `codeadv` where `Code` ='" + PelbeVanDb.MEs(uid) + @"' ");
                    if (!string.IsNullOrEmpty(ucode))
                    {
                        type = ZendeRix.Constants.ItemType.Child;
                    }
                }
                if (ucode == "")
                {
                    MessageBox1.ShowN("Item not found");
                    return;
                }
                // The label is filled from the item's scan-library entry: its own entry for an item
                // uid, the child code's entry for a combo (codeadv) code.
                var itemLibrary = BarcodeLibrary(ucode, type);
                if (itemLibrary == null)
                {
                    MessageBox1.ShowN("Item not found");
                    return;
                }

                // Variant labels take their price and code from each variant. This branch returns
                // before the date and weight steps, so those options never reach variant labels.
                if (variants != null)
                {
                    foreach (var variant in variants.Variants)
                    {
                        // If no codes in CodeList, process once with the main code
                        if (variant.CodeList.Count == 0)
                        {
                            BarcodeSingle _barDataVariant = new BarcodeSingle();
                            PelbeVanItemHelper.AddToBarcodeData(_barDataVariant, itemLibrary, variant.Qty);
                            _barDataVariant.VariantType = variant.Type;
                            _barDataVariant.VariantName = variant.Name;
                            _barDataVariant.SP = variant.Price;
                            _barDataVariant.code = variant.Code; // Use the standard Code property
                            _barDataVariant.id = variant.Code; // Use Code for barcode ID
                            // ShallowCopy keeps later edits to the local object out of the entry
                            // already stored in the list.
                            BarcodeModel._barcodeList.Data.Add(_barDataVariant.ShallowCopy());
                        }
                        else
                        {
                            // Process each code in the CodeList
                            foreach (var code in variant.CodeList)
                            {
                                BarcodeSingle _barDataVariant = new BarcodeSingle();
                                PelbeVanItemHelper.AddToBarcodeData(_barDataVariant, itemLibrary, variant.Qty);
                                _barDataVariant.VariantType = variant.Type;
                                _barDataVariant.VariantName = variant.Name;
                                _barDataVariant.SP = variant.Price;
                                _barDataVariant.code = code.Code; // Use the standard Code property
                                _barDataVariant.id = code.Code; // Use Code for barcode ID
                                BarcodeModel._barcodeList.Data.Add(_barDataVariant.ShallowCopy());
                            }
                        }
                    }
                    
                    barcodelist.ItemsSource = BarcodeModel._barcodeList.Data;
                    return;
                }
                // The quantity read from barqty is passed here and later drives how many copies
                // PrintBarcode2Tse prints.
                PelbeVanItemHelper.AddToBarcodeData(_barData, itemLibrary, (double)Qty);
              
                if (chkBarcodePackingDate.IsChecked == true)
                {
                    if (dtBarcodePackingDate.SelectedDate.HasValue)
                    {
                        // Dates are stored as dd-MM-yyyy text, so a 5 March selection becomes
                        // "05-03-2025"-style text on the label.
                        _barData.packedDate = dtBarcodePackingDate.SelectedDate.Value.ToString("dd-MM-yyyy");
                    }
                }
                if (chkBarcodeExpDate.IsChecked == true)
                {
                    if (dtBarcodeExpDate.SelectedDate.HasValue)
                    {
                        _barData.ExpDate = dtBarcodeExpDate.SelectedDate.Value.ToString("dd-MM-yyyy");
                    }
                }
                if (auto_Copy.IsChecked == true && !string.IsNullOrEmpty(weight))
                {
                    _barData.weight = weight;
                    var weightKg = ZendeRixHelper.ToDouble(_barData.weight);
                    // Scaling by 1000 turns kilograms into grams, rounded to whole grams. For
                    // example, 1.25 gives 1250, and 0.5 gives 500.
                    var w = Math.Round(weightKg * 1000).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                    // These steps left-pad the gram count to five digits. For example, 0.5 kg
                    // gives "500", which is length 3 and becomes "00500". 1.25 kg gives "1250",
                    // which becomes "01250". Counts of five or more digits stay as they are.
                    if (w.Length == 2)
                    {
                        w = "000" + w;
                    }
                    if (w.Length == 1)
                    {
                        w = "0000" + w;
                    }
                    if (w.Length == 3)
                    {
                        w = "00" + w;
                    }
                    if (w.Length == 4)
                    {
                        w = "0" + w;
                    }
                    var mrp = _barData.SP;
                    var omrp = _barData.MRP;
                    // Both prices are scaled by the weight in kilograms. For example, SP 200 at
                    // 0.5 kg becomes 100, and MRP 240 becomes 120.
                    _barData.SP = Math.Round(mrp * weightKg, 2);
                    _barData.MRP = Math.Round(ZendeRixHelper.ToDouble(omrp) * weightKg, 2);
                    // The weighed barcode id is "$", then the item id, then the five-digit grams.
                    // Item 1008 at 1.25 kg gives "$100801250".
                    _barData.id = "$" + _barData.id + w;
                }
                BarcodeModel._barcodeList.Data.Add(_barData.ShallowCopy());
                barcodelist.ItemsSource = BarcodeModel._barcodeList.Data;
                // The counter shows the number of distinct label entries, not the total copies to
                // be printed.
                countbr.Text = BarcodeModel._barcodeList.Data.Count.ToString();
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowE(ex.Message, "", 2);
            }
        }

        public void PrintBarcode2Tse()
        {
            try
            {
                // The layout file name is built from the cdbcode box, relative to the working
                // directory. A missing file throws before anything is printed, and the catch
                // reports it.
                string jsonContent = File.ReadAllText("print/Barcode-" + cdbcode.Text + ".json");
                BarcodeList bl = new BarcodeList();
                foreach (var p in BarcodeModel._barcodeList.Data)
                {
                    // Each entry is repeated once per unit of its quantity, so an entry with Qty 3
                    // produces three identical rows and an entry with Qty 0 produces none.
                    for (int i = 1; i <= p.Qty; i++)
                    {
                        bl.Data.Add(p.ShallowCopy());
                    }
                }
                // The PrnPrint setting takes priority and sends the expanded list itself.
                // Otherwise the JSON layout, the printer name and the list as a table go either to
                // the document printer ("document") or to the default label route.
                if (SettingsModel._PelbevanSet.PrnPrint)
                {
                    PrintBulid2.GetService().PrnPrint(bl);
                }
                else
                {
                    if (SettingsModel._PelbevanSet.PrintMethod == "document")
                    {
                        PrintBulid2.GetService().PrintBarcodeDocAll(jsonContent, SettingsModel._PelbevanSet.BarcodePrinter, bl.Data.ToDataTablex1());
                    }
                    else
                    {
                        PrintBulid2.GetService().PrintBaracodeAll(jsonContent, SettingsModel._PelbevanSet.BarcodePrinter, bl.Data.ToDataTablex1());
                    }
                }
                // Clearing still asks for confirmation, so the user can keep the list and print it
                // again.
                BarcodeListClear();
                bl.Dispose();
            }
            catch (Exception e)
            {
                MessageBox1.ShowMD(e.Message, "barcode");
            }
        }

        private void Button_Click_61(object sender, RoutedEventArgs e)
        {
            BarcodeListClear();
        }

        private async void BarcodeListClear()
        {
            // BarcodeListClear is async void, so callers continue without waiting for the answer.
            // The list is emptied only on OK.
            MessageBoxResult _res = await MessageBox1.ShowMD("Are sure Want Clear all Items.\n\nProceed?", "Clear", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (_res == MessageBoxResult.OK)
            {
                BarcodeModel._barcodeList.Data.Clear();
                // The count is read from the list control after the shared collection has been
                // cleared.
                countbr.Text = barcodelist.Items.Count.ToString();
                barcodelist.ItemsSource = BarcodeModel._barcodeList.Data;
            }
        }

        private void TextBox_TextChanged_4(object sender, TextChangedEventArgs e)
        {
            // The search reruns on every keystroke, so the item list follows the text as it is
            // typed or scanned.
            BarcodSearch(itemserchbar.Text);
        }

        private void itemserchbar_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // With the auto option on, Enter treats the typed text as a uid or code and adds
                // it straight to the labels. The text is then selected so the next scan overwrites
                // it.
                if (auto.IsChecked == true)
                {
                    AddBarcodeItem(itemserchbar.Text);
                    itemserchbar.CaretIndex = itemserchbar.Text.Length;
                    itemserchbar.SelectAll();
                }
            }
        }

        private void txt_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
            (sender as TextBox).SelectAll();
        }

        private async void Button_Click_38(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the first selected row is removed, and only after the user confirms.
                MessageBoxResult _res = await MessageBox1.ShowMD("About to delete the current row.\n\nProceed?", "Delete", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (_res == MessageBoxResult.OK)
                {
                    if (barcodelist.SelectedItems != null)
                    {
                        var row = barcodelist.SelectedItems[0] as BarcodeSingle;
                        BarcodeModel._barcodeList.Data.Remove(row);
                    }
                }

                // A cancelled delete marks the click as handled; an OK leaves it unhandled.
                e.Handled = _res == MessageBoxResult.Cancel ? true : false;
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // A fixed raw printer-language script is sent directly to the configured barcode
            // printer, bypassing the JSON layouts. It lays out two labels side by side, each with
            // text fields and a Code 39 barcode, and prints one set.
            RawPrinterHelper.SendStringToPrinter(ZendeRix.Models.SettingsModel._PelbevanSet.BarcodePrinter, @"SIZE 75.0 mm, 25.5 mm
GAP 0 mm, 0 mm
DIRECTION 0,0
REFERENCE 0,0
OFFSET 0 mm
SET PEEL OFF
SET CUTTER OFF
SET PARTIAL_CUTTER OFF
SET TEAR ON
CLS
TEXT 180,200,""0"",180,9,9,""[M] STORE""
TEXT 180,165,""0"",180,6,8,""Item Name""
TEXT 180,140,""0"",180,8,8,""MRP:""
TEXT 130,140,""0"",180,8,8,""1000.00""
TEXT 30,40,""0"",90,6,8,""CODEXXXX""
TEXT 175,55,""0"",90,7,8,""1008""
BARCODE 150, 90, ""39"", 42, 0, 180, 1, 3, ""12345""
TEXT 580,200,""0"",180,9,9,""[M] STORE""
TEXT 580,165,""0"",180,6,8,""Item Name""
TEXT 580,140,""0"",180,8,8,""MRP:""
TEXT 530,140,""0"",180,8,8,""1000.00""
TEXT 430,40,""0"",90,6,8,""CODEXXXX""
TEXT 580,55,""0"",90,7,8,""1009""
BARCODE 550,90,""39"",42,0,180,1,3,""12345""
PRINT 1,1
");
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void chkBarcodeExpDate_Click(object sender, RoutedEventArgs e)
        {
            if (chkBarcodeExpDate.IsChecked == true)
            {
                dtBarcodeExpDate.IsEnabled = true;
                // Works like the packing-date option: checking preselects today, and unchecking
                // clears the date so no expiry is stamped.
                dtBarcodeExpDate.SelectedDate = DateTime.Today;
            }
            else
            {
                dtBarcodeExpDate.IsEnabled = false;
                dtBarcodeExpDate.SelectedDate = null;
            }
        }
    }
}
