using PelbeVan.Dialogs;
using PelbeVan.ViewModel;
using Microsoft.Win32;
using PdfiumViewer;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.ClearTax;
using ZendeRix.VM.Stock;
using System;
using System.ComponentModel;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;


namespace PelbeVan.UI.Items;

public partial class UC_ItemsMaster : UserControl, IComponentConnector
{
    public ItemsMasterVM VM;

    private int upPressesAtTop;

    public UC_ItemsMaster()
    {
        InitializeComponent();

        base.DataContextChanged += UC_ItemsMaster_DataContextChanged;
    }

    private void UC_ItemsMaster_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Any other DataContext keeps the previous VM and its callbacks.
        if (e.NewValue is ItemsMasterVM vm)
        {
            VM = vm;
            WireVm();
        }
    }

    private void WireVm()
    {
        if (VM is null) return;
        // These callbacks let the VM move focus and set controls without referencing the view.
        // They are reassigned on every DataContext change.
        VM.BarcodeFocus = () => txtBarcode.Focus();
        VM.CustomerGroupFocus = () => CustomerGroup.Focus();
        VM.GPriceFocus = () => GPrice.Focus();
        VM.PreprodItemTxtFocus = () => PreprodItemTxt.ItemNameTxt.Focus();
        VM.txtAddonTitleFocus = () => txtAddonTitle.Focus();
        VM.childQtySelectedIndex = () => childQty.SelectedIndex = 0;

        VM.ShowWarrantyGuaranteeEditorFn = (Action<bool> onComplete) =>
        {
            ShowWarrantyGuaranteeDialog(onComplete);
        };
    }

    private void ShowWarrantyGuaranteeDialog(Action<bool> onComplete)
    {
        // With no WarrantyGuarantee object, this reports false. The Checked handler then reverts
        // the checkbox.
        if (VM?.ItemTemp?.moredetails?.WarrantyGuarantee is null)
        {
            onComplete?.Invoke(false);
            return;
        }

        var popupVm = new PelbeVan.ViewModel.ItemWarrantyGuaranteeDialogVM(
            VM.ItemTemp.moredetails.WarrantyGuarantee,
            VM.SubscriptionPeriods,
            ok =>
            {
                if (ok) VM.NotifyWarrantyGuaranteeChanged();
                onComplete?.Invoke(ok);
            });

        var dlg = new PelbeVan.Dialogs.Items.ItemWarrantyGuaranteeEdit
        {
            DataContext = popupVm
        };

        var host = new PelbeVan.Dialogs.PelbeVanDialogHost(dlg);

        // PopupVm fires CloseDialog → close the host; host.ShowDialog() returns.
        popupVm.CloseDialog = () =>
        {
            // CloseDialog may fire off the UI thread, so the close is marshalled to the host's
            // dispatcher.
            if (host.Dispatcher.CheckAccess()) host.Close();
            else host.Dispatcher.Invoke(() => host.Close());
        };

        // This blocks until CloseDialog closes the host.
        host.ShowDialog();
    }

    private async void txtBarcode_KeyDown(object sender, KeyEventArgs e)
    {
        // This is wired to KeyUp. Focus moves to the name field before the search is awaited, so
        // typing can go on while the lookup runs.
        if (e.Key != Key.Return) return;
        e.Handled = true;
        ItemnameNEW.Focus();
        if (VM is not null) await VM.SearchBarcode();
    }

    private void NumericOnly(object sender, TextCompositionEventArgs e)
    {
        var box = sender as TextBox;

        // Disallow more than one dot, unless the existing dot is selected for replacement.
        if (e.Text == "." && box is not null
            && box.Text.Contains('.')
            && !(box.SelectedText ?? "").Contains('.'))
        {
            e.Handled = true;
            return;
        }

        // IsTextNumeric returns true when the text holds any character other than a digit or a
        // dot, so true here rejects the input. A typed minus sign is always rejected.
        e.Handled = IsTextNumeric(e.Text);
    }

    private static bool IsTextNumeric(string str)
    {
        var objNotNumericPattern = new Regex("[^0-9.]");
        return objNotNumericPattern.IsMatch(str);
    }

    private void ItemnameNEW_KeyUp(object sender, KeyEventArgs e)
    {
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }

    private void location_Copy_KeyUp(object sender, KeyEventArgs e)
    {
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }

    private void NextTab(object sender, KeyEventArgs e)
    {
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }

    private void Tax_KeyUp(object sender, KeyEventArgs e)
    {
        FocusOnEnter(e, txtNick);
    }

    private void Department_KeyUp(object sender, KeyEventArgs e)
    {
        FocusOnEnter(e, cmbMainCategory);
    }

    private void PurchasePrice_KeyUp(object sender, KeyEventArgs e)
    {
        FocusOnEnter(e, PTax);
    }

    private void PurchaseTax_KeyUp(object sender, KeyEventArgs e)
    {
        FocusOnEnter(e, Cost);
    }

    /// <summary>
    /// On plain Enter (no Ctrl modifier — Ctrl+Enter is the save shortcut that must propagate
    /// to the VM-level handler), mark the key event handled, move focus to the next field,
    /// and — if the new focus is a TextBox — move its caret to the end and select its existing
    /// text so subsequent typing replaces it (matching mouse-focus behaviour).
    /// </summary>
    private static void FocusOnEnter(KeyEventArgs e, FrameworkElement target)
    {
        if (e.Key != Key.Return) return;
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) return;

        e.Handled = true;
        target?.Focus();

        // This checks the element that actually holds focus, not target. When target is a ComboBox
        // such as PTax, nothing is selected.
        if (Keyboard.FocusedElement is TextBox state)
        {
            state.CaretIndex = state.Text.Length;
            state.SelectAll();
        }
    }

    private void txt_GotFocus(object sender, RoutedEventArgs e)
    {
        (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;

        (sender as TextBox).SelectAll();
    }

    /// <summary>
    /// First mouse down on an unfocused TextBox: suppress the default click handling and
    /// focus the box directly, so the select-all done by <see cref="txt_GotFocus"/> is kept.
    /// Already-focused TextBoxes are skipped — single-click inside them must keep normal
    /// text-edit caret behaviour.
    /// </summary>
    private void txt_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (tb.IsKeyboardFocusWithin) return; // already focused → normal click behaviour

        e.Handled = true;
        tb.Focus();
    }

    private async void button1_Copy1_Click(object sender, RoutedEventArgs e)
    {
        if (VM is null) return;
        string main = VM.ItemTemp.main;
        string category = VM.ItemTemp.Category;

        // A sub-category needs both parents, so no dialog opens without them.
        if (main == null) return;
        if (category == null) return;

        // The dialog receives the INSERT split into a prefix and a suffix around the new
        // sub-category value. For example, category O'Neil\x is written as O''Neil\\x.
        Window11 addSingleItemM = new Window11("INSERT INTO `subcat` (`category`,`main`,`sub`) VALUES ('" + EscapeSqlLiteral(category) + "','" + EscapeSqlLiteral(main) + "',", ");", "Sub category");
        addSingleItemM.Owner = Window.GetWindow(this);
        addSingleItemM.Title = "Sub Category";
        addSingleItemM.ShowDialog();

        // The steps run in this order: rebuild the sub-category lists, then re-run the department
        // change, then restore the user's selections onto the rebuilt lists.
        VM.TempCategories.isListLoading = false;
        await VM.TempCategories.LoadSubCategories();
    
        VM.TempCategories.OnSelectedDeptChanged();
        VM.RestoreCategorySelections(); // Restore where the user was after external add
    }

    private static string EscapeSqlLiteral(string value)
    {
        return value.Replace("\\", "\\\\").Replace("'", "''");
    }

    private void CopyImageLink_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard.SetText throws COMException when the clipboard is busy.
        if (sender is not FrameworkElement fe || fe.Tag is not string url || string.IsNullOrWhiteSpace(url)) return;

        try
        {
            Clipboard.SetText(url);
            MessageBox2.GetService().ShowI("Image link copied");
        }
        catch (COMException)
        {
            MessageBox2.GetService().ShowN("Could not copy the link — the clipboard is busy. Try again.");
        }
    }

    private void CheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (backorder.IsChecked == true)
        {
            // These "-1" values are assigned in code, not typed, so NumericOnly never sees them.
            // Unchecking sets both fields to "0", so any earlier values are lost.
            reorderlevel.Text = "-1";
            reorderlevel.IsEnabled = false;

            MaxStockTxt.Text = "-1";
            MaxStockTxt.IsEnabled = false;
        }
        else
        {
            reorderlevel.Text = "0";
            reorderlevel.IsEnabled = true;

            MaxStockTxt.Text = "0";
            MaxStockTxt.IsEnabled = true;
        }
    }

    private async void BrcodeNames_DropDownClosed_1(object sender, EventArgs e)
    {
        try
        {
            if (BrcodeNames.SelectedItem == null || VM is null) return;

            if (!string.IsNullOrEmpty(BrcodeNames.SelectedItem.ToString()))
            {
                var selectedItem = (PrintTemplate)BrcodeNames.SelectedItem;

                RawjsonTxt1.Text = selectedItem.path;

                // The barcode item is added before the template JSON is loaded. The print button
                // is hidden only after both succeed. Any failure is shown as a message.
                await PelbeVanItemHelper.AddBarcodeItem(VM.ItemTemp, VM.ItemTemp.uidx, ZendeRixHelper.ConvertToInt(VM.BarcodeQty), "");
                await VM.LoadJson(RawjsonTxt1.Text);
                printbar.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            PelbeVan.cs.MessageBox1.ShowN(ex.Message);
        }
     
    }

    private void PriceGroup_DropDownClosed(object sender, EventArgs e)
    {
        VM?.SelectionChangedPriceGroup();
    }

    private void listHsnSearch_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (listHsnSearch.SelectedItem == null || VM is null) return;

        // canHsnSearch is off only while SelectedHsn is assigned, and it is switched back on right
        // after.
        VM.canHsnSearch = false;
        VM.SelectedHsn = (ZendeRix.Models.ClearTax.HsnModel.Hit)listHsnSearch.SelectedItem;
        VM.canHsnSearch = true;

        txtNick.Focus();

        // Close the HSN result popup and return to the next form field.
        VM.HsnSearchPopupOpen = false;
    }

    private void itemlist_KeyUp(object sender, KeyEventArgs e)
    {
        if (VM is null) return;

        if (e.Key == Key.Enter)
        {
            if (listHsnSearch.SelectedItem == null)
                return;                 

            VM.canHsnSearch = false;
            VM.SelectedHsn = (ZendeRix.Models.ClearTax.HsnModel.Hit)listHsnSearch.SelectedItem;
            VM.canHsnSearch = true;
            
            txtNick.Focus();

            // Close popup and advance to next field — same UX as the mouse-click handler above.
            VM.HsnSearchPopupOpen = false;
        }

        // This is KeyUp, so the list has already moved when it runs. An Up that lands on row 0
        // counts once, and one more Up on row 0 returns to txtHSN. Other keys never reset upPressesAtTop.
        if (e.Key == Key.Up && listHsnSearch.SelectedIndex == 0)
        {
            upPressesAtTop++;
            if (upPressesAtTop == 2)
            {
                txtHSN.Focus();
                upPressesAtTop = 0;
            }
        }
    }

    private void txtHSN_KeyUp(object sender, KeyEventArgs e)
    {
        if (VM is null) return;

        // Enter leaves the HSN field only when the search text is empty.
        if (e.Key == Key.Enter && string.IsNullOrEmpty(VM.HsnSearch))
        {
            txtNick.Focus();
        }

        if (e.Key == Key.Down)
        {
            listHsnSearch.Focus();
            // Down moves into the results with the first row selected. The next Up on that row
            // counts toward returning here.
            listHsnSearch.SelectedIndex = 0;
        }
    }

    // Order-type amounts panel: on Loaded, seed the rows and backfill each row's display name
    // from the organisation's order-type list — visual only, the stored key stays the code.
    private void OrderTypeAmounts_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var item = VM?.ItemTemp;
            if (item is null) return;

            // Rows must exist before their display names can be filled.
            item.EnsureOrderTypeAmountsSeeded();

            var rules = PelbevanPref._orgRules?.POS?.OrderTypeList;
            if (rules is null) return;

            foreach (var row in item.OrderTypeAmounts)
            {
                var match = rules.FirstOrDefault(x =>
                    string.Equals(x.Key, row.OrderType, StringComparison.OrdinalIgnoreCase));
                if (match is not null)
                    row.DisplayName = match.DisplayName;
            }
        }
        catch { }    // never break the form if rules aren't loaded yet
    }

    private void WarrantyGuarantee_Checked(object sender, RoutedEventArgs e)
    {
        if (VM is null || VM.SuppressWarrantyCheckboxEvent) return;

        // Already has data — don't open the dialog on a plain CheckBox re-check.
        if (VM.ItemTemp?.moredetails?.WarrantyGuarantee?.HasData == true) return;

        ShowWarrantyGuaranteeDialog(ok =>
        {
            if (ok) return;   // VM.NotifyWarrantyGuaranteeChanged ran inside the dialog's Save path

            // Cancel / no-data → revert the checkbox.
            if (sender is CheckBox cb)
            {
                // Setting IsChecked here raises Unchecked, which would clear the warranty data
                // through WarrantyGuarantee_Unchecked. The flag makes that handler return early,
                // so a cancelled dialog only reverts the box and keeps the data.
                VM.SuppressWarrantyCheckboxEvent = true;
                cb.IsChecked = false;
                VM.SuppressWarrantyCheckboxEvent = false;
            }
        });
    }

    private void WarrantyGuarantee_Unchecked(object sender, RoutedEventArgs e)
    {
        if (VM is null || VM.SuppressWarrantyCheckboxEvent) return;
        VM.ClearWarrantyGuarantee();
    }


        private static string EscapeSql(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }
}
