/*
 * Lists service items in a grid, filtered by the category combo and the search box, and lets the
 * user add, edit or disable them. The filters become SQL fragments, with each user value passed
 * through PelbeVanDb.MEs, appended to a fixed query. LoadCat rebuilds the combo as "All" plus one
 * entry per category row and resets it to "All". LoadServiceItems reads the combo text before its
 * first await, so the search button filters by the category chosen before LoadCat resets it.
 * Delete sets v='dis', and the list query leaves out such rows.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.cs;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;
using Button = System.Windows.Controls.Button;

namespace PelbeVan.ViewModel.INVENTORY;

/// <summary>
/// Interaction logic for vmServices.xaml
/// </summary>
public partial class vmServices : UserControl
{
    public vmServices()
    {
        InitializeComponent();
    }

    private void btnServiceSearch_Click(object sender, RoutedEventArgs e)
    {
        LoadServiceItems();
        LoadCat();
    }

    #region Method
    /// <summary>
    ///     Load the services grid with the service items acquired from the MySQLSelect
    /// </summary>
    public async void LoadServiceItems()
    {
        // Starts as a space so that every fragment, each beginning with AND, follows the base
        // WHERE clause; category "Labour" and search "oil" give " And `Category` ='Labour'  AND
        // (`Name` like '%oil%' OR ...)".
        var sh = " ";
        if (cmbServicesCategory.Text != "All")
            sh = sh + " And `Category` ='" + PelbeVanDb.MEs(cmbServicesCategory.Text) + "' ";


        if (!string.IsNullOrEmpty(txtServicesSearch.Text))
            sh = sh + " AND (`Name` like '%" + PelbeVanDb.MEs(txtServicesSearch.Text) + @"%' 
                           OR `code` like '%" + PelbeVanDb.MEs(txtServicesSearch.Text) + @"%' 
                           OR `uid`  like '%" + PelbeVanDb.MEs(txtServicesSearch.Text) + "%') ";


        // porc='service' keeps only services and v!='dis' hides rows disabled by the delete
        // button; Departments joins Category, main and sub with commas.
        var sql = "SELECT UID, Name, `NameAli` as 'Alias HSN', `Quantityin` AS 'Measurement', CONCAT(`Category`,',',`main`,',', `sub`) AS 'Departments', MRP, SellingPrice, CONCAT(`VAT`,'% ',`i`) as 'Tax',Description, Code FROM items WHERE `porc`='service' AND v!='dis' " +
                  sh;

        dgridServices.DataContext = await PelbeVanDb.MySQLSelectAda(sql, true);
    }

    #endregion

    #region Button

    private void btnServiceAdd_Click(object sender, RoutedEventArgs e)
    {
        ZendeRix.cs.PelbeVanItemHelper2.GetService().OpenAddItem(ItemsType.service);
    }

    private void Btn_EditService_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (dgridServices.SelectedItem != null)
            {
                // The UID column of the selected row identifies the item, and the grid is reloaded
                // afterwards.
                ZendeRix.cs.PelbeVanItemHelper2.GetService().OpenEditItem(((DataRowView)dgridServices.SelectedItem).Row["UID"].ToString());
                LoadServiceItems();
            }
        }
        catch (Exception ex)
        {
            MessageBox1.ShowMD(ex.Message);
        }
    }

    private async void Btn_DltServices_Click(object sender, RoutedEventArgs e)
    {
        // With no row selected, reading Row throws and the exception message is shown instead.
        if (await MessageBox1.ShowMD("Are you sure want delete this?", "Confirm Deletion", MessageBoxButton.YesNo) ==
            MessageBoxResult.Yes)
            try
            {
                var invDataRowView = (DataRowView)dgridServices.SelectedItem;
                var itemId = invDataRowView.Row["UID"].ToString();
                // Marks the row disabled rather than removing it, so it drops out of
                // LoadServiceItems' query.
                PelbeVanDb.MySQLWork(
                    "update items set v='dis' where UID='" + PelbeVanDb.MEs(itemId) + "'; " , "Disabled");
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }

        // Runs whether or not the user confirmed.
        LoadServiceItems();
    }

    public async void LoadCat()
    {
        try
        {
            // Any failure while querying or filling the combo shows the same fixed message.
            var categories = await PelbeVanDb.MySQLSelectAda("SELECT * FROM  `category`", true);
            cmbServicesCategory.Items.Clear();
            cmbServicesCategory.Items.Add("All");
            foreach (DataRow j in categories.Rows)
                cmbServicesCategory.Items.Add(j["Category"].ToString());

            // Index 0 is the "All" entry added above, which turns the category filter off.
            cmbServicesCategory.SelectedIndex = 0;
        }
        catch
        {
            MessageBox1.ShowMD("Error in category Load");
        }
    }

    #endregion

    /// <summary>
    /// Only categories load here; the grid stays empty until the search button is pressed.
    /// </summary>
    private void Grid_Loaded(object sender, RoutedEventArgs e)
    {
        LoadCat();
    }
}
