/*
 * Lists package items from the items table in a data grid and lets the user add, edit, search and
 * disable them. LoadPackages queries packages not marked disabled and binds the result as the
 * grid's DataContext. Grid loading, search, add, edit-button and disable each call it, but
 * double-click editing does not. A selected row is identified by its UID column, which goes either
 * to the item helper service for editing or into the update that marks the row disabled.
 */
using PelbeVan.cs;
using PelbeVan.Items;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Constants;
using ZendeRix;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan.ViewModel.SERVICES
{
    /// <summary>
    /// Interaction logic for vmPackageList.xaml
    /// </summary>
    public partial class vmPackageList : UserControl
    {
        public vmPackageList()
        {
            InitializeComponent();
        }

        private void btnPackageAdd_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.PelbeVanItemHelper2.GetService().OpenAddItem(ItemsType.package);
            // Reloads right after the add call returns so a new package shows up.
            LoadPackages();
        }

        private void Btn_EditPackage_Click(object sender, RoutedEventArgs e)
        {
            // Without this check the DataRowView cast would fail when nothing is selected.
            if (dgridPackages.SelectedItem != null)
            {
                ZendeRix.cs.PelbeVanItemHelper2.GetService().OpenEditItem((((DataRowView)dgridPackages.SelectedItem).Row["UID"]).ToString());
                LoadPackages();
            }
        }

        private async void Btn_DltPackage_Click(object sender, RoutedEventArgs e)
        {
            try 
            {
                if(dgridPackages.SelectedItem == null)
                {
                    MessageBox1.ShowN("Select any item to disable", "Category not selected");
                    return;
                }

                var ID = (((DataRowView)dgridPackages.SelectedItem).Row["UID"]).ToString();
                // Only an explicit Yes goes on to disable the item.
                var result = await MessageBox1.ShowMD("Are you sure want to disable the selected item?", $"Item Disable", MessageBoxButton.YesNo, MessageBoxImage.None);
                if (result == MessageBoxResult.Yes)
                {
                    // Doubles backslashes and single quotes so the UID fits inside a quoted SQL
                    // literal, e.g. O'A\1 becomes O''A\\1.
                    var safeID = ID.Replace("\\", "\\\\").Replace("'", "''");
                    // Marks the row with v='dis' instead of deleting it, and LoadPackages then
                    // hides it through its v!='dis' filter.
                    ZendeRix.cs.PelbeVanDb.MySQLWork("update items set v='dis' where UID='" + safeID + "'", "OK", "");
                    LoadPackages();
                }
            }
            catch (Exception Ex)
            {
                // Shows any failure from the cast, the dialog or the update as a message, so it
                // does not escape this async void handler.
                MessageBox1.ShowE(Ex.Message);
            }
        }

        private void btnPackageSearch_Click(object sender, RoutedEventArgs e)
        {
            LoadPackages();
        }

        void LoadPackages()
        {
            // With MySQL CONCAT, a NULL in any part makes the whole combined column NULL.
            // Otherwise VAT 5 and i "GST" give Tax "5% GST".
            var Query = "SELECT UID, Name, `NameAli` as 'Alias HSN', `Quantityin` AS 'Measurement', CONCAT(`Category`,',',`main`,',', `sub`) AS 'Departments', MRP, SellingPrice, CONCAT(`VAT`,'% ',`i`) as 'Tax',Description, Code FROM items WHERE `porc`='package' AND v!='dis' ";
            dgridPackages.DataContext = ZendeRix.cs.PelbeVanDb.MySQLSelectAda(Query, "");
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            LoadPackages();
        }

        private void dgridPackages_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (dgridPackages.SelectedItem == null)
                return;
            // Unlike the edit button, no reload follows here.
            ZendeRix.cs.PelbeVanItemHelper2.GetService().OpenEditItem((((DataRowView)dgridPackages.SelectedItem).Row["UID"]).ToString());
        }
    }
}
