/*
 * Acts on a print template that reaches the control as its DataContext, and each handler returns
 * without doing anything when that DataContext is not a PrintTemplate. Edit opens a modal designer
 * on the template's path, and Delete removes the file once the user confirms. Marketplace stores
 * the template's slot, then navigates to the marketplace page. The add-to-list buttons all go
 * through one shared routine, which puts the template's file name into one of several lists on the
 * shared settings object and then saves those settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using PelbeVan.Pages.More;
using PelbeVan.Utilities;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Sales;
using ZendeRix.VM.Settings;
using MenuItem = Wpf.Ui.Controls.MenuItem;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan.UI.Settings;

/// <summary>
/// Interaction logic for UCPrintTemplate.xaml
/// </summary>
public partial class UCPrintTemplate : UserControl
{
    public UCPrintTemplate()
    {
        InitializeComponent();
    }

    private PrintTemplate? GetTemplate()
        => DataContext as PrintTemplate;

    /// <summary>
    /// Strips the folder and extension, so "Invoice A.xml" gives "Invoice A". Returns an empty
    /// string when there is no template.
    /// </summary>
    private string GetTemplateName()
    {
        var template = GetTemplate();
        return template == null ? "" : Path.GetFileNameWithoutExtension(template.fileName);
    }

    /// <summary>
    /// Barcode templates cannot be added to a list.
    /// </summary>
    private bool CanAddToList()
    {
        var template = GetTemplate();
        if (template == null || string.IsNullOrWhiteSpace(template.fileName)) return false;
        // Leading spaces are ignored and case does not matter, so " barcode_50x25.xml" is refused.
        return !template.fileName.TrimStart().StartsWith("Barcode", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each caller supplies the duplicate test, the add action and the label for its list. The
    /// steps run in a fixed order: the barcode check, a non-empty name, the duplicate test, the
    /// add, the save and finally the message. A duplicate therefore stops the routine before
    /// anything changes or is saved.
    /// </summary>
    private async Task AddToListAsync(Func<string, bool> alreadyInList, Action<string> add, string listLabel)
    {
        if (!CanAddToList()) return;
        var name = GetTemplateName();
        if (string.IsNullOrEmpty(name)) return;
        if (alreadyInList(name))
        {
            MessageBox1.ShowN($"Already in {listLabel}.", "Print template", 2);
            return;
        }
        add(name);
        // Writes the whole settings object so the in-memory addition persists, and the success
        // message waits until the save finishes.
        await PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
        MessageBox1.ShowN($"Added to {listLabel}.", "Print template", 2);
    }

    private void btnEdit_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks this handler until the designer window closes.
        if (GetTemplate() is not { } temp) return;
        var editor = new PrintDesign(temp.path);
        editor.ShowDialog();
    }

    private async void btnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (GetTemplate() is not { } template) return;
        var d = await MessageBox1.ShowMD(
            "Deleted templates cannot be recovered!\nAre you sure want to delete this template?",
            "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (d == MessageBoxResult.Yes)
        {
            // The file is removed only on an explicit Yes, and any other answer leaves it
            // untouched.
            File.Delete(template.path);
            MessageBox1.Show("Deleted!");
        }
    }

    private void btnMarketplace_Click(object sender, RoutedEventArgs e)
    {
        // Templates without a Slot make the button do nothing. Otherwise the slot is stored on the
        // static PendingSlot before the navigation happens.
        if (GetTemplate()?.Slot is not { } slot) return;
        MarketPlaceVM.PendingSlot = slot;

        // Prefers the marketplace entry in the runtime menu. When the runtime, the menu or that
        // entry is missing, it falls back to navigating by title and view-model type.
        var marketplace = PelbevanPref._runtime?.Menu?.Data?.FirstOrDefault(x => x.Uri == MenuUri.MarketPlace);
        if (marketplace is not null)
        {
            PelbeVanMainHelper2.GetService().Navigate(marketplace);
            return;
        }
        PelbeVanMainHelper2.GetService().Navigate("Marketplace", typeof(vmMarketPlace));
    }
    
    /// <summary>
    /// Every handler reads the same shared settings instance.
    /// </summary>
    private static SettingsModel.MSet _gs => SettingsModel._PelbevanSet;

    /// <summary>
    /// Matching compares names exactly with ==, so "Bill" and "bill" are treated as different
    /// entries.
    /// </summary>
    private async void AddToBillList1_Click(object sender, RoutedEventArgs e)
        => await AddToListAsync(n => _gs.BillList1.Any(x => x.Name == n), n => _gs.AddBillList1(n), "Bill List 1");

    private async void AddToBillList2_Click(object sender, RoutedEventArgs e)
        => await AddToListAsync(n => _gs.BillList2.Any(x => x.Name == n), n => _gs.AddBillList2(n), "Bill List 2");

    private async void AddToBillList3_Click(object sender, RoutedEventArgs e)
        => await AddToListAsync(n => _gs.BillList3.Any(x => x.Name == n), n => _gs.AddBillList3(n), "Bill List 3");

    private async void AddToBillList4_Click(object sender, RoutedEventArgs e)
        => await AddToListAsync(n => _gs.BillList4.Any(x => x.Name == n), n => _gs.AddBillList4(n), "Bill List 4");

    private async void AddToEstimateList_Click(object sender, RoutedEventArgs e)
        => await AddToListAsync(n => _gs.EstimateList.Any(x => x.Name == n), n => _gs.AddEstimateList(n), "Estimate List");

    private async void AddToOrderFormList_Click(object sender, RoutedEventArgs e)
        => await AddToListAsync(n => _gs.OrderFormList.Any(x => x.Name == n), n => _gs.AddOrderList(n), "Order Form List");

    private async void AddToReturnFormList_Click(object sender, RoutedEventArgs e)
        => await AddToListAsync(n => _gs.ReturnFormList.Any(x => x.Name == n), n => _gs.AddReturnList(n), "Return Form List");
}
