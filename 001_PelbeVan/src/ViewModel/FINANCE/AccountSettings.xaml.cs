/*
 * Manages account main groups and their subgroups in two grids. Loading fills both grids from
 * accgroupmain and accgroups, and clicking a main group narrows the subgroup grid to that group.
 * Buttons open dialogs to add groups or to add and edit subgroups, and others delete rows. Each
 * change is followed by a reload of the affected grid, and reloading the subgroup grid brings back
 * every subgroup, which drops any main-group filter. Subgroups with id 176 or lower are refused
 * for edit and delete.
 */
using PelbeVan.Accounts;
using ZendeRix.cs;
using ZendeRix.Constants;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan.ViewModel.FINANCE;
/// <summary>
/// Interaction logic for AccountSettings.xaml
/// </summary>
public partial class AccountSettings : UserControl
{
    public AccountSettings()
    {
        InitializeComponent();
    }

    private void Dg_Accmaingrp_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        string iD;
        try
        {
            // The selected row's id is parsed as an int and turned back into text, so a
            // non-numeric id throws here. A click with no selected row also throws when the null
            // row is read, and both cases end in the message box below.
            iD = int.Parse(((DataRowView)Dg_Accmaingrp.SelectedItem).Row["id"].ToString()).ToString();
            // Only subgroups whose gid equals the clicked main group's id are shown; for example,
            // clicking main group 3 lists the rows with gid 3.
            Dg_Subgroup.DataContext = PelbeVanDb.MySQLSelectAda("select `id`,`Group`,`subGroup`,`Description` from `accgroups` where `gid`= '" + iD + "'; ", "");
        }
        catch (Exception ex)
        {
            PelbeVan.cs.MessageBox1.ShowMD(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Hand, false);
        }
    }

    private void Button_Click_236(object sender, RoutedEventArgs e)
    {
        Accgroup accgroup = new Accgroup();
        PelbeVan.MainWindow owner = Window.GetWindow(this) as PelbeVan.MainWindow;
        accgroup.Owner = owner;
        accgroup.ShowDialog();
    }

    private void Btn_addSubgrp_Click(object sender, RoutedEventArgs e)
    {
        // An empty argument opens the dialog for a new subgroup; Btn_AccStngEdit_Click passes an
        // existing id instead.
        AccSubGroup accSubGroup = new AccSubGroup("");
        PelbeVan.MainWindow owner = Window.GetWindow(this) as PelbeVan.MainWindow;
        accSubGroup.Owner = owner;
        accSubGroup.ShowDialog();
        // ShowDialog blocks until the dialog closes, so both grids are reloaded only after
        // anything saved in it.
        showgridacc();
        showgridsubacc();
    }

    public void showgridacc()
    {
        Dg_Accmaingrp.DataContext = PelbeVanDb.MySQLSelectAda("select * from `accgroupmain` ", "");
    }

    public void showgridsubacc()
    {
        Dg_Subgroup.DataContext = PelbeVanDb.MySQLSelectAda("select `id`,`Group`,`subGroup`,`Description` from `accgroups` ", "");
    }

    private async void Dlt_accgrp_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is deleted unless the user answers Yes; the handler is async so it can await the
        // dialog's result.
        if (await cs.MessageBox1.ShowMD("Are you sure to delete this item??", "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Question, false) == MessageBoxResult.Yes)
        {
            try
            {
                string iD = int.Parse(((DataRowView)Dg_Accmaingrp.SelectedItem).Row["id"].ToString()).ToString();
                PelbeVanDb.MySQLWork("Delete From `accgroupmain`  where `id`='" + iD + "';", "Deleted", "");
                showgridacc();
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowMD(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Hand, false);
            }
        }
    }

    private async void Btn_dltsubgrp_Click(object sender, RoutedEventArgs e)
    {
        if (Dg_Subgroup.SelectedItem != null)
        {
            string ID = ((DataRowView)Dg_Subgroup.SelectedItem).Row["id"].ToString();
            // Only ids above 176 may be deleted: 177 goes on to the confirmation, while 176 gets
            // the access-denied notice.
            if (int.Parse(ID) > 176)
            {
                if (await cs.MessageBox1.ShowMD("Are you sure want delete this?", "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Question, false) == MessageBoxResult.Yes)
                {
                    try
                    {
                        PelbeVanDb.MySQLWork("Delete From `accgroups`   where `id`='" + ID + "';", "Deleted", "");
                        showgridsubacc();
                    }
                    catch (Exception ex)
                    {
                        PelbeVan.cs.MessageBox1.ShowMD(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Hand, false);
                    }
                }
            }
            else
            {
                PelbeVan.cs.MessageBox1.ShowN("You have no permission to delete this subgroup.", "Access denied", 2);
            }
        }
    }

    private void Btn_AccStngEdit_Click(object sender, RoutedEventArgs e)
    {
        if (Dg_Subgroup.SelectedItem != null)
        {
            string text = ((DataRowView)Dg_Subgroup.SelectedItem).Row["id"].ToString();
            if (int.Parse(text) > 176)
            {
                new AccSubGroup(text).ShowDialog();
            }
            else
            {
                PelbeVan.cs.MessageBox1.ShowN("You have no permission to edit this subgroup.", "Access denied", 2);
            }
            // This runs in both branches, so the subgroup grid is reloaded unfiltered even after a
            // refusal.
            showgridsubacc();
        }
    }

    /// <summary>
    /// Fills both grids when the grid loads, before any click can filter the subgroups.
    /// </summary>
    private void Grid_Loaded_1(object sender, RoutedEventArgs e)
    {
        showgridacc();
        showgridsubacc();
    }
}
