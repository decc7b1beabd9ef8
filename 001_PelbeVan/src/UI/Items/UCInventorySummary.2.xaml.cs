/*
 * Summary panel bound to the inventory view model. Its browse button lets the user pick one file,
 * attaches it to the order under the logged-in user's id and saves the entry as a draft.
 */
#region Using Directives

using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;

#endregion

namespace PelbeVan.UI.Items;

public partial class UCInventorySummary : UserControl
{
    InventoryVM inventoryVM;
    public UCInventorySummary(InventoryVM _inventoryVM)
    {
        inventoryVM = _inventoryVM;
        DataContext = inventoryVM;
        InitializeComponent();
    }

    private void btnBrowseAttachment_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new OpenFileDialog();
        // Each filter is a label|pattern pair. All files comes first, so it is the filter selected
        // by default.
        openFileDialog.Filter = "All files|*.*|Image files (*.jpg, *.png, *.gif)|*.jpg;*.png;*.gif|PDF files (*.pdf)|*.pdf";
        if (openFileDialog.ShowDialog() == true)
        {
            string filePath = openFileDialog.FileName;
       inventoryVM.invMore.Orderx.AddFiles(filePath, PelbevanPref._runtime.LoginData.userId);
            inventoryVM.SaveToDraft();
        }
    }
}
