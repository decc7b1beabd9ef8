/*
 * Payment step of an inventory entry. On load it refreshes the selected supplier's balance and
 * prepares the payment model from the view model's totals. It saves through the view model from
 * the Save button, the print button or Ctrl+S. A successful save reloads the supplier list,
 * re-enables supplier search and closes the host window.
 */
#region Using Directives

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ZendeRix.Enums;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;

#endregion

namespace PelbeVan.UI.Items;

public partial class UCInventoryPayment : UserControl
{
    InventoryVM VM;
    /// <summary>
    /// True while a save is being awaited, so a second click or Ctrl+S during that save returns at
    /// once.
    /// </summary>
    private bool _IsSaving = false;
    public UCInventoryPayment(InventoryVM _vm)
    {
        VM = _vm;
        DataContext = VM;
        InitializeComponent();

    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        Focusable = true;
        Focus();
        Handlers();
        if (VM?.SupplierX != null && !string.IsNullOrEmpty(VM.SupplierX.SupplierId))
        await VM.RefreshSupplierBalance();

        if (VM?.invMore?.PayX != null)
        {
            VM.EnsureLoadedWalletCapturedForEdit();
            VM.invMore.PayX.UseSupplierWalletSemantics = VM.SupplierSelected;
            // The payment model gets the order total before CalcTotalBalance, which computes the
            // balance.
            VM.invMore.PayX.invTotal = VM.invMore.Total;
            VM.invMore.PayX.CalcTotalBalance();
            await VM.invMore.PayX.LoadAdditionalPaymentsAsync();
        }
    }
    private void Handlers()
    {
        // Registered with handledEventsToo set to true, so Ctrl+S is seen even when a child
        // control has already handled the key.
        this.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(HandleKeyDownEvent), true);
    }
    private async void HandleKeyDownEvent(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            await SaveInventory(false);
            e.Handled = true;
        }
    }
    private async void btnSave_Click(object sender, RoutedEventArgs e)
    {
        await SaveInventory(false);
    }
    public async Task SaveInventory(bool print)
    {
        if (_IsSaving)
        return;
        _IsSaving = true;
        if (await (DataContext as InventoryVM).SaveInventory(print))
        {
            SupplierModel._SupplierList.LastUpdatedTime = null;
            SupplierModel._SupplierList.LoadSupplier();
            VM.AllowSearchSupplier = true;
            _IsSaving = false;
            CloseTheWindow();
        }
        // Also reached when the save fails, which releases the flag so the user can try again.
        _IsSaving = false;
    }
    private void CloseTheWindow()
    {
        Window window = Window.GetWindow(this);
        if (window != null)
        {
            window.Close();
        }
    }
    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        CloseTheWindow();
    }

    private async void Button_Click_1(object sender, RoutedEventArgs e)
    {
        await SaveInventory(true);
    }
}
