/*
 * Edits three in-memory lists on one page: service departments, their categories and their
 * subcategories. Each list has add, edit and delete handlers. Editing copies the selected row into
 * a working object (_serv, _cat or _sub) that an edit panel is bound to, removes the row, and
 * switches the add button to the UpdateButton style until the next add. Saving serializes all
 * three lists to JSON and inserts one pelbevan_pref row per list, whichever save button is
 * pressed.
 */
#pragma warning disable IDE0060 // Remove unused parameter

using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.Models;
using ZendeRix.cs;
using ZendeRix.Constants;

namespace PelbeVan.Pages.Stock;

/// <summary>
/// Interaction logic for SurviceCatogery.xaml
/// </summary>
public partial class SurviceCatogery : Page
{
    /// <summary>
    /// Department rows live in _lis; _serv is the working object bound to loaddd and filled by the
    /// edit handler.
    /// </summary>
    public ServiceItemList _lis;
    public ServiceDepartment _serv = new ServiceDepartment();

    /// <summary>
    /// Same pairing for categories: _catlis holds the rows, _cat is bound to dds.
    /// </summary>
    public ServiceCatogeryList _catlis;
    public ServiceCatogery _cat= new ServiceCatogery();

    /// <summary>
    /// Same pairing for subcategories: _sublis holds the rows, _sub is bound to subcat.
    /// </summary>
    public ServiceSubCatogeryList _sublis;
    public ServiceSubCatogery _sub = new ServiceSubCatogery();
    #region Department
    public SurviceCatogery()
    {
        InitializeComponent();
        // The lists start empty here, and no grid gets a DataContext, so each grid stays blank
        // until its first add sets one.
        loaddd.DataContext = _serv;
        _lis = new ServiceItemList();
        dds.DataContext = _cat;
        _catlis = new ServiceCatogeryList();
        subcat.DataContext = _sub;
        _sublis = new ServiceSubCatogeryList();
        // loadprinter fills the printer combo; departcat and loadcategory then append the
        // still-empty names of the fresh working objects to the combos.
        loadprinter();
        departcat();
        loadcategory();
    }
    private void btnSuvriceadd_Click(object sender, RoutedEventArgs e)
    {
        serviceadd();

    }
    private void serviceadd()
    {
        if (!string.IsNullOrEmpty(ServiceName.Text))
        {
            if (_serv == null) return;
            // All is used only to visit every row and clear isSelected; the lambda returns true
            // because All stops at the first false.
            _lis.Data.All(x => { x.isSelected = false; return true; });
            // cmbPrinters.SelectedItem can be null when its text was cleared or no printer is
            // installed; loadprinter selects the first installed printer when there is one.
            _lis.Data.Add(new ServiceDepartment
            {
                ID = _lis.NextId,
                ServiceName = ServiceName.Text,
                Alias = Alias.Text,
                Discount= ZendeRixHelper.ConvertToInt(Discount.Text.ToString()),
                printer = cmbPrinters.SelectedItem?.ToString(),
            });
            // The grid's DataContext is reassigned after every add so it shows _lis.Data.
            serviceitemgrd.DataContext = _lis.Data;
            // departcat appends _serv.ServiceName, not the text just entered, to both department
            // combos, and each call appends again.
            departcat();
            ServiceName.Text = "";
            Alias.Text = "";
            Discount.Text = "";
            cmbPrinters.Text = "";
            // Restores the Add style that Button_Click_16 set to UpdateButton when a row was taken
            // out for editing.
            serviceaddbtn.Style = FindResource("AddButton") as Style;
        }
        else
        {
            MessageBox1.ShowMD("Please enter Service Name");
        }
    }
    public void departcat()
    {
        // Items.Add appends with no duplicate check, so the same name can appear many times.
        cmb_catdept.Items.Add(_serv.ServiceName);
        DepartmentCombo.Items.Add(_serv.ServiceName);
        
    }
    private void btnSuvriceedit_Click(object sender, RoutedEventArgs e)
    {
        if (serviceitemgrd.SelectedItem != null)
        {
            // Sets the editing flag and makes _serv the DataContext of the whole page.
            _serv.editing = true;
            _serv.ShallowCopy();
            DataContext = _serv;
        }
        else
        {
            MessageBox1.ShowE("Please select Data");
        }
    }

    private void loadprinter()
    {
        // Clearing first keeps repeated calls from listing a printer twice.
        cmbPrinters.Items.Clear();
        var nameprinter = PelbeVan.cs.PelbeVanHelper1.InstalledPrinterNames();
        foreach (var item in nameprinter)
        {
            cmbPrinters.Items.Add(item);
        }
        cmbPrinters.SelectedIndex = 0;
    }

    private void btnserviceupt_Click(object sender, RoutedEventArgs e)
    {
        savedepartment();

    }
    private async void savedepartment()
    {
        try
        {
                // These settings drop null fields and default values from the JSON, so for example
                // a Discount of 0 is not written.
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore
                };
                // Each list is stored as its own pelbevan_pref row, keyed by mode. The awaits run
                // in sequence, so if one insert throws, the later lists are not written and the
                // catch below shows the error.
                string serializedData = JsonConvert.SerializeObject(_lis);
                // MEs is applied to the JSON before it goes inside the single quotes of the SQL
                // text; each save inserts a new row, and nothing here removes earlier rows with
                // the same mode.
                await PelbeVanDb.MySQLWorkAsync("INSERT INTO pelbevan_pref (`mode`,`moredetails`) VALUES ('Service_Item','" + PelbeVanDb.MEs(serializedData) + "')", "Service Item Added", "");
                // Runs only after the department insert succeeded; _cat and _sub are not disposed
                // here.
                _serv.Dispose();
                string Serialized = JsonConvert.SerializeObject(_catlis);
                await PelbeVanDb.MySQLWorkAsync("INSERT INTO pelbevan_pref (`mode`,`moredetails`) VALUES ('Service_Category','" + PelbeVanDb.MEs(Serialized) + "')", "Service Item Added", "");
                string datSerialized = JsonConvert.SerializeObject(_sublis);
                await PelbeVanDb.MySQLWorkAsync("INSERT INTO pelbevan_pref (`mode`,`moredetails`) VALUES ('Service_SubCategory','" + PelbeVanDb.MEs(datSerialized) + "')", "Service Item Added", "");
        }
        catch (Exception ex)
        {
            // The extra text is appended directly after ex.Message with no separator.
            MessageBox1.ShowN(ex.Message + "please check department");
        }
    }
    #endregion
    #region Category
    private void btncat_Click(object sender, RoutedEventArgs e)
    {

    }
    private void Button_Click_16(object sender, RoutedEventArgs e)
    {
        // The edit flow clears _serv, copies the selected row's fields into it and removes the
        // row. A later add through serviceadd builds a new row from the text boxes with
        // _lis.NextId, not the copied ID.
        if (serviceitemgrd.SelectedItem != null)
        {
            var selectedDepartment = (ServiceDepartment)serviceitemgrd.SelectedItem;
            _serv.Dispose();
            _serv.ID = selectedDepartment.ID;
            _serv.ServiceName  = selectedDepartment.ServiceName;
            _serv.Discount = selectedDepartment.Discount;
            _serv.Alias = selectedDepartment.Alias;
            _serv.printer = selectedDepartment.printer;
            // After this removal the row exists only in _serv until the add button is pressed.
            _lis.Data.Remove((ServiceDepartment)serviceitemgrd.SelectedItem);
            serviceaddbtn.Style = FindResource("UpdateButton") as Style;
        }
        else
        {
            MessageBox1.ShowE("Please select Data");
        }
    }

    private async void Button_Click_22(object sender, RoutedEventArgs e)
    {
        // Nothing is removed on OK with no selected row; on Cancel the "Please select Data" error
        // is shown.
        var result = await MessageBox1.ShowMD("Are you sure you want to delete this item?", "Delete", ZendeRix.Constants.MessageBoxButton.OKCancel);
        if (result == ZendeRix.Constants.MessageBoxResult.OK)
        {
            if (serviceitemgrd.SelectedItem != null)
            {
                _lis.Data.Remove((ServiceDepartment)serviceitemgrd.SelectedItem);
            }
        }
        else
        {
            MessageBox1.ShowE("Please select Data");
        }
    }
    #endregion
    #region Main Category
    private void Btn_addcategory_Click_1(object sender, RoutedEventArgs e)
    {
        if (_cat == null) return;
        if (!string.IsNullOrEmpty(Txt_MainCatEdit.Text))
        {
            // Clears isSelected on every category row, using the same All pattern as serviceadd.
            _catlis.Data.All(x => { x.isSelected = false; return true; });
            // Departmentx is null when no department is selected in cmb_catdept.
            _catlis.Data.Add(new ServiceCatogery
            {
                ID = _catlis.NextId,
                category = Txt_MainCatEdit.Text,
                Departmentx = cmb_catdept.SelectedItem?.ToString(),
            });
            Grid_category.DataContext = _catlis.Data;
            // loadcategory appends _cat.category to MainCatCombo, not the category just added.
            loadcategory();
            cmb_catdept.Text = "";
            Txt_MainCatEdit.Text = "";
            Btn_addcategory.Style = FindResource("AddButton") as Style;
        }
        else
        {
            MessageBox1.ShowN("Please enter category");
        }
    }

    private void Btn_EditCategory_Click(object sender, RoutedEventArgs e)
    {
        // This expects a selected row in Grid_category; with none, a message is shown before the
        // field copy.
        var selectedCategory = (ServiceCatogery)Grid_category.SelectedItem;
        if (selectedCategory == null)
        {
            MessageBox1.ShowE("Please select Data");
            return;
        }
        // The same move-to-edit pattern as Button_Click_16; dds was bound to _cat in the
        // constructor, so no DataContext change is needed.
        _cat.Dispose();
        _cat.ID = selectedCategory.ID;
        _cat.Departmentx = selectedCategory.Departmentx;
        _cat.category = selectedCategory.category;
        _catlis.Data.Remove((ServiceCatogery)Grid_category.SelectedItem);
        Btn_addcategory.Style = FindResource("UpdateButton") as Style;

    }
    private void Btn_dltcatgrylis_Click(object sender, RoutedEventArgs e)
    {
        if (Grid_category.SelectedItem != null)
        {
            // Removal is immediate, with no confirmation prompt unlike Button_Click_22.
            _catlis.Data.Remove((ServiceCatogery)Grid_category.SelectedItem);
        }
        else
        {
            MessageBox1.ShowE("Please select Data");
        }
    }


    public void loadcategory()
    {
        // Appends with no duplicate check, as departcat does.
        MainCatCombo.Items.Add(_cat.category);
    }
    #endregion
    #region Sub Category
    private void Btn_addsubcat_Click(object sender, RoutedEventArgs e)
    {
        if (_sub == null) return;

        // The new SubID is one past the largest existing one. For example, 1 and 4 give 5 and an
        // empty list gives 1, so deleting the highest row lets its id be used again.
        _sublis.Data.All(x => { x.isSelected = false; return true; });
        // MainCatCombo and DepartmentCombo may have no selection. Txt_SubCatEdit is not checked,
        // so an empty subcategory name is accepted.
        _sublis.Data.Add(new ServiceSubCatogery
        {
            SubID = _sublis.Data.Count > 0 ? _sublis.Data.Max(x => x.SubID) + 1 : 1,
            category = MainCatCombo.SelectedItem?.ToString(),
            Departmentsb = DepartmentCombo.SelectedItem?.ToString(),
            Subcat = Txt_SubCatEdit.Text
        });
        Grid_subcategory.DataContext = _sublis.Data;
        // A shallow copy of _sub is appended as well, so each click adds two rows: one built from
        // the controls and one copied from the working object.
        _sublis.Data.Add(_sub.ShallowCopy());
        Grid_subcategory.DataContext = _sublis.Data;
        DepartmentCombo.Text = "";
        MainCatCombo.Text = "";
        Txt_SubCatEdit.Text = "";
        Btn_addsubcat.Style = FindResource("AddButton") as Style;
    }

    private void Btn_updatecategory_Click(object sender, RoutedEventArgs e)
    {
        // This expects a selected row in Grid_subcategory; a null selection makes selectedSubcategory null.
        var selectedSubcategory = (ServiceSubCatogery)Grid_subcategory.SelectedItem;
        if (selectedSubcategory == null)
        {
            MessageBox1.ShowE("Please select Data");
            return;
        }
        // The same move-to-edit pattern, keeping SubID, Subcat, category and Departmentsb in _sub
        // after the row is removed.
        _sub.Dispose();
        _sub.SubID = selectedSubcategory.SubID;
        _sub.Subcat = selectedSubcategory.Subcat;
        _sub.category = selectedSubcategory.category;
        _sub.Departmentsb = selectedSubcategory.Departmentsb;
        _sublis.Data.Remove((ServiceSubCatogery)Grid_subcategory.SelectedItem);
        Btn_addsubcat.Style = FindResource("UpdateButton") as Style;
    }

    private void Btn_dltsubcat_Click(object sender, RoutedEventArgs e)
    {
        if (Grid_subcategory.SelectedItem != null)
        {
            // Removes the selected subcategory at once, without confirmation.
            _sublis.Data.Remove((ServiceSubCatogery)Grid_subcategory.SelectedItem);
        }
        else
        {
            MessageBox1.ShowE("Please select Data");
        }
    }

    private void Grid_Loaded_14(object sender, RoutedEventArgs e)
    {

    }

    private void cmb_catdept_DropDownClosed(object sender, EventArgs e)
    {

    }

    private void cmb_subdept_DropDownClosed(object sender, EventArgs e)
    {

    }

    private void cmb_sub_category_DropDownClosed(object sender, EventArgs e)
    {

    }
    #endregion

    private void NextTab(object sender, KeyEventArgs e)
    {
        // Moves focus through PelbeVanHelper1.NextTab with the original sender and key arguments.
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }

    private void cmbPrinters_KeyUp(object sender, KeyEventArgs e)
    {
        // Pressing Enter in the printer combo adds a department exactly as the add button does.
        if (e.Key == Key.Return)
        {
            serviceadd();
        }
    }

    private void SaveCateg_Click(object sender, RoutedEventArgs e)
    {
        // Saves all three lists, not only categories. The call is not awaited, and savedepartment
        // reports its own errors.
        savedepartment();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
    }

    private void Buttonserviceupd_Click(object sender, RoutedEventArgs e)
    {
    }
}
#pragma warning restore IDE0060 // Remove unused parameter
