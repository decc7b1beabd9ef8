/*
 * The summary panel is bound to the given InventoryVM and lets the user attach a file to the
 * order. The chosen path is recorded against the logged-in user's id, and the draft is saved at
 * once.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCInventorySummary.xaml
    /// </summary>
    public partial class UCInventorySummary : UserControl
    {
        private readonly InventoryVM inventoryVM;
        public UCInventorySummary(InventoryVM _inventoryVM)
        {
            this.inventoryVM = _inventoryVM;
            this.DataContext = _inventoryVM;
            InitializeComponent();
        }

        private void btnBrowseAttachment_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // FilterIndex defaults to 1, so "All files" is the filter shown when the dialog opens.
            openFileDialog.Filter = "All files|*.*|Image files (*.jpg, *.png, *.gif)|*.jpg;*.png;*.gif|PDF files (*.pdf)|*.pdf";

            // ShowDialog returns false or null when the user cancels, and in that case nothing is
            // added or saved.
            if (openFileDialog.ShowDialog() == true)
            {
                string filePath = openFileDialog.FileName;
                inventoryVM.invMore.Orderx.AddFiles(filePath, PelbevanPref._runtime.LoginData.userId);
                // The draft is saved straight after the file is added, so the attachment is kept
                // without waiting for the bill save.
                inventoryVM.SaveToDraft();
            }
        }
    }
}
