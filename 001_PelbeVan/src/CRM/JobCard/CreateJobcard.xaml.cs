 /*
  * Edits a job card type definition: its list of fields, each field's option list (flat or
  * nested), and its list of items. All of these are held in one object, which is bound as the
  * window's DataContext and saved whole as JSON in a pelbevan_pref row with mode 'jobcard'.
  * Picking a type in formtype loads that row's JSON and swaps in a new bound object; save deletes
  * and re-inserts the row. Fields and items share one edit pattern: the edit handler copies a row
  * into a working object and flags the original with isEditting, and the next Add replaces the
  * flagged row. Cancel, or a finished Add, clears every flag.
  */
 using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using Constants = ZendeRix.Constants;
using JCItemsModel = ZendeRix.Models.jobcardtyp.JobCardItem;


namespace PelbeVan.CRM.JobCard
{
    /// <summary>
    /// Interaction logic for CreateJobCard.xaml
    /// </summary>
    public partial class CreateJobCard : Window
    {
        /// <summary>
        /// The single object the whole form binds to and that btnSave_Click serializes.
        /// formtype_SelectionChanged replaces it with a new instance, so any code holding the old
        /// reference stops seeing the form's data.
        /// </summary>
        private jobcardtyp _jbctype = new jobcardtyp();
        /// <summary>
        /// Id of the pelbevan_pref row for the selected type. It is set only in
        /// formtype_SelectionChanged and is used by btnSave_Click to target the row it rewrites.
        /// </summary>
        string pref_id = "";
        /// <summary>
        /// DataContext is set before LoadStats, so LoadStats reads jobcardtype from the freshly
        /// created object.
        /// </summary>
        public CreateJobCard()
        {
            InitializeComponent();
            this.DataContext = _jbctype;
            LoadStats();
            ViewdataTable();
        }

        /// <summary>
        /// Forces both grids to re-read their items, so in-place changes (such as the quantity
        /// merge in btnItemAdd_Click) appear on screen.
        /// </summary>
        private void ViewdataTable()
        {
            dgridJobCard.Items.Refresh();
            dgridItems.Items.Refresh();
        }

        /// <summary>
        /// Rebuilds the type picker from the database. The combo is cleared first, so re-running
        /// after the jobhead dialog does not duplicate entries. Each item keeps its whole DataRow,
        /// which formtype_SelectionChanged later reads for the row's id and JSON.
        /// </summary>
        private void LoadStats()
        {
            formtype.Items.Clear();
            DataTable table = PelbeVanDb.MySQLSelectAda($"SELECT id , moredetails->>'$.jobcardtype' as 'Jobcardtype', moredetails  FROM pelbevan_pref where mode ='jobcard';", "");
            // A null table leaves the picker empty, because it was already cleared above.
            if (table == null) { return; }
            foreach (DataRow Row in table.Rows)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = Row["Jobcardtype"].ToString();
                item.Tag = Row["Jobcardtype"].ToString();
                item.DataContext = Row;
                formtype.Items.Add(item);
            }

            if (!string.IsNullOrEmpty(_jbctype.jobcardtype))
            {
                // The handler is detached while the current type is reselected. Otherwise
                // formtype_SelectionChanged would run and deserialize the stored row over the
                // unsaved, in-memory object.
                formtype.SelectionChanged -= formtype_SelectionChanged;
                formtype.SelectedValue = _jbctype.jobcardtype;
                formtype.SelectionChanged += formtype_SelectionChanged;
            }
        }


        private void JobCardadd_Click(object sender, RoutedEventArgs e)
        {
            if (_jbctype.jobcardtype == "")
            {
                MessageBox1.Alert("Select any job card type first!", "", Constants.MessageType.Info);
                formtype.Focus();
                return;
            }

            if (_jbctype.JCField.Head == "")
            {
                MessageBox1.Alert("Heading should not be blank!", "", Constants.MessageType.Info);
                Head.Focus();
                return;
            }

            if (_jbctype.JCField.UiType == "")
            {
                MessageBox1.Alert("Select any UI Type", "", Constants.MessageType.Info);
                UiType.Focus();
                return;
            }
           



            // Any field flagged by JobCardEdit_Click is dropped here, so an edit replaces the
            // original instead of adding a second copy. The edited field is then added again after
            // the removal rather than kept in its old place.
            _jbctype.Data.Remove(x => x.isEditting);

            // A copy is stored rather than JCField itself, because JCField is the reusable working
            // object and is disposed two lines later.
            _jbctype.Data.Add(_jbctype.JCField.DeepCopy());
            // All is used only as a loop: the lambda always returns true, so every element is
            // visited and its flag cleared.
            _jbctype.Data.All(x =>
            {
                x.isEditting = false;
                return true;
            });
            _jbctype.JCField.Dispose();
            btnSumbit.Style = FindResource("AddButton") as Style;
            // InitCollapse hides the option panels and also reloads the three print template
            // lists.
            InitCollapse();
            ViewdataTable();
        }

        /// <summary>
        /// Loads a copy of the selected field into JCField and flags the original in Data.
        /// JobCardadd_Click then swaps that flagged original out for the edited copy.
        /// </summary>
        private void JobCardEdit_Click(object sender, RoutedEventArgs e)
        {
            if (dgridJobCard.SelectedItem == null) { MessageBox1.ShowN("Select a job card to Edit", "Edit", 2); return; }
            JobCardField selectedField = dgridJobCard.SelectedItem as JobCardField;
            _jbctype.Data.All(x => { x.isEditting = false; return true; });

            _jbctype.JCField = selectedField.DeepCopy();
            _jbctype.Data.Where(x => x == selectedField).SingleOrDefault().isEditting = true;

            btnSumbit.Style = FindResource("UpdateButton") as Style;
            // The options panel is reopened only when the field already has options. The UiType
            // text chooses whether the nested or the flat panel is shown.
            if (_jbctype.JCField.Listitems.Count() > 0)
            {
                if(_jbctype.JCField.UiType.ToLower() == "nested combobox")
                {
                    _jbctype.UI.optionsNestedShow = true;
                }
                else
                {
                    _jbctype.UI.optionsShow = true;
                }                
            }
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (dgridJobCard.SelectedItem == null) { MessageBox1.ShowN("Select a job card to delete", "Delete", 2); return; }
            JobCardField selectedField = dgridJobCard.SelectedItem as JobCardField;

            // Removal matches by reference, so only the exact object selected in the grid is
            // removed.
            _jbctype.Data.Remove(x => x == selectedField);

            ViewdataTable();
        }

        private void button1_Copy1_Click(object sender, RoutedEventArgs e)
        {
            new jobhead().ShowDialog();
            LoadStats();
        }
        /// <summary>
        /// Every panel flag is reset first and then at most one panel is shown. For example,
        /// "Radio" lowercases to "radio" and shows only the options panel; any other type leaves
        /// all four panels hidden.
        /// </summary>
        private void UiType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UiType.SelectedItem == null) { return; }
            string SelectedItem = UiType.SelectedItem == null ? "" : (UiType.SelectedItem as ComboBoxItem).Content.ToString();
       
            _jbctype.UI.datafromShow = false;
            _jbctype.UI.SpnlOptionsShow = false;
            _jbctype.UI.dbdatasShow = false;
            _jbctype.UI.nestedComboMainShow = false;
            if (SelectedItem.ToLower() == "combobox")
            {
                _jbctype.UI.datafromShow = true;
            }
            else if (SelectedItem.ToLower() == "nested combobox")
            {
                _jbctype.UI.nestedComboMainShow = true;
                LoadNestedParentCombo();
            }
            else if (SelectedItem.ToLower() == "checkbox" || SelectedItem.ToLower() == "radio")
            {
                _jbctype.UI.SpnlOptionsShow = true;
            }
            
        }
        private void button1_list_Click(object sender, RoutedEventArgs e)
        {
            if (_jbctype.jobcardtype == "")
            {
                MessageBox1.Alert("Select any job card type first!", "", Constants.MessageType.Info);
                formtype.Focus();
                return;
            }
            if (options.Text == "")
            {
                MessageBox1.Alert("Option title cannot be empty!", "", Constants.MessageType.Info);
                options.Focus();
                return;
            }
            // The duplicate check ignores case, so "Red" is rejected when "red" already exists.
            if (_jbctype.JCField.Listitems.Where(x => x.Name.ToLower() == options.Text.ToLower()).Count() > 0)
            {
                MessageBox1.Alert("Option already exist in list", "", Constants.MessageType.Info);
                options.Focus();
                return;
            }
            _jbctype.JCField.Listitems.Add(new OptionsList() { Name = options.Text });
            _jbctype.UI.optionsShow = true;
            _jbctype.UI.optionsNestedShow = false;
            _jbctype.JCField.options = "";
            options.Text = "";            
            options.Focus();
            
        }

        /// <summary>
        /// Each of the three blocks creates a "print" folder under the current directory if it is
        /// missing. It then lists that folder's top-level JSON files whose names start with
        /// JobCardEst, JobCardOrder or JobCardSale, and fills the matching combo. The relative
        /// "print\\" path resolves against the same current directory.
        /// </summary>
        private void LoadJobCardTemplate()
        {
            #region Estimate Templates
            //TEMPLATE
            ObservableCollection<PrintTemplate> templtes = new ObservableCollection<PrintTemplate>();
            if (!Directory.Exists(Path.Combine(Directory.GetCurrentDirectory().ToString(), "print")))
            {
                Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory().ToString(), "print"));
            }
            foreach (string file in Directory.GetFiles("print\\", "JobCardEst*.json", SearchOption.TopDirectoryOnly))
            {
                // The modified time uses a 12-hour clock with AM/PM, for example "2:05 PM" is
                // formatted as "02:05 PM".
                templtes.Add(new PrintTemplate() { path = file, fileName = Path.GetFileName(file), modified = File.GetLastWriteTime(file).ToString("yyyy-MM-dd hh:mm tt") });
            }

            cmb_JobCardPrintEst.ItemsSource = templtes;
            #endregion

            #region Order Templates
            //TEMPLATE
            ObservableCollection<PrintTemplate> orderTemplate = new ObservableCollection<PrintTemplate>();
            if (!Directory.Exists(Path.Combine(Directory.GetCurrentDirectory().ToString(), "print")))
            {
                Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory().ToString(), "print"));
            }
            foreach (string file in Directory.GetFiles("print\\", "JobCardOrder*.json", SearchOption.TopDirectoryOnly))
            {
                orderTemplate.Add(new PrintTemplate() { path = file, fileName = Path.GetFileName(file), modified = File.GetLastWriteTime(file).ToString("yyyy-MM-dd hh:mm tt") });
            }

            cmb_JobCardPrintOrder.ItemsSource = orderTemplate;
            #endregion

            #region Sale Templates
            //TEMPLATE
            ObservableCollection<PrintTemplate> saleTemplate = new ObservableCollection<PrintTemplate>();
            if (!Directory.Exists(Path.Combine(Directory.GetCurrentDirectory().ToString(), "print")))
            {
                Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory().ToString(), "print"));
            }
            foreach (string file in Directory.GetFiles("print\\", "JobCardSale*.json", SearchOption.TopDirectoryOnly))
            {
                saleTemplate.Add(new PrintTemplate() { path = file, fileName = Path.GetFileName(file), modified = File.GetLastWriteTime(file).ToString("yyyy-MM-dd hh:mm tt") });
            }

            cmb_JobCardPrintSale.ItemsSource = saleTemplate;
            #endregion
        }

        private void chipTag_DeleteClick(object sender, RoutedEventArgs e)
        {
            // The chip's Tag carries the option it displays, so the removal targets exactly that
            // option.
            _jbctype.JCField.Listitems.Remove((sender as MaterialDesignThemes.Wpf.Chip).Tag as OptionsList);
        }

        private void Datafrom_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (datafrom.SelectedItem == null) { return; }
            string SelectedItem =  (datafrom.SelectedItem as ComboBoxItem).Content.ToString();

            // "manual" shows the hand-entered options panel; every other source shows the database
            // panel instead.
            if (SelectedItem.ToLower() == "manual")
            {
                _jbctype.UI.SpnlOptionsShow = true;
                _jbctype.UI.dbdatasShow = false;
            }
            else
            {
                _jbctype.UI.SpnlOptionsShow = false;
                _jbctype.UI.dbdatasShow = true;
            }

        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            InitCollapse();
        }

        /// <summary>
        /// Runs on Window_Loaded and after each field is added, so the template lists are re-read
        /// from disk each time.
        /// </summary>
        public void InitCollapse()
        {
            _jbctype.UI.datafromShow = false;
            _jbctype.UI.dbdatasShow = false;
            _jbctype.UI.DescriptionShow = false;
            _jbctype.UI.SpnlOptionsShow = false;
            LoadJobCardTemplate();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The whole bound object, including its working and UI state as far as JsonSettings
            // serializes it, becomes the row's moredetails. The jobcardtype value written here is
            // what LoadStats later reads back through '$.jobcardtype' to label the picker.
            var json = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(_jbctype, ZendeRixHelper.JsonSettings));

            // This deletes the stored row for the selected type and inserts it again under the
            // same id. If no type was ever selected, pref_id is "" and only the insert takes effect,
            // with a new id.
            if (PelbeVanDb.MySQLWork($"DELETE FROM `pelbevan_pref` WHERE mode = 'jobcard' AND `id` = '{PelbeVanDb.MEs(pref_id)}'; \r\n INSERT INTO  `pelbevan_pref` (`id`, `mode`, `moredetails`) VALUES (NULLIF('{PelbeVanDb.MEs(pref_id)}', ''), 'jobcard','{json}');", ""))
            { Close(); }
            else
            {
                MessageBox1.ShowE("Something went wrong!");
            }
        }

        /// <summary>
        /// Switching type replaces the bound object with the stored JSON, so unsaved changes to the
        /// previous type are lost. If the stored text is not valid JSON, the current object stays
        /// in place while pref_id already points at the newly selected row.
        /// </summary>
        private void formtype_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (formtype.SelectedItem != null)
                {
                    pref_id = ((formtype.SelectedItem as ComboBoxItem).DataContext as DataRow)["id"].ToString();
                    string jsonstr = ((formtype.SelectedItem as ComboBoxItem).DataContext as DataRow)["moredetails"].ToString();
                    if (ZendeRixHelper.IsValidJson(jsonstr))
                    {
                        _jbctype = Newtonsoft.Json.JsonConvert.DeserializeObject<jobcardtyp>(jsonstr);
                    }

                    // DataContext and the grid source must be reassigned because _jbctype is now a
                    // different instance.
                    this.DataContext = _jbctype;
                    dgridJobCard.ItemsSource = _jbctype.Data;
                    ViewdataTable();
                }
            }
            catch (Exception ee) { MessageBox1.Debug(ee.Message); }
        }

        /// <summary>
        /// IsTextNumeric returns true when the typed text contains any character other than a digit
        /// or '.'. Setting Handled to that result blocks such input. For example, "7" gives false
        /// and is accepted, while "a" gives true and is dropped.
        /// </summary>
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            e.Handled = IsTextNumeric(e.Text);
        }
        private static bool IsTextNumeric(string str)
        {
            Regex re = new Regex("[^0-9.]");
            return re.IsMatch(str);
        }

        /// <summary>
        /// Adds the selected item with the typed quantity, or replaces the row flagged by
        /// btnItemEdit_Click. A zero, negative or unparsed quantity is rejected before any change
        /// is made.
        /// </summary>
        private void btnItemAdd_Click(object sender, RoutedEventArgs e)
        {
            
            if (_jbctype.jobcardtype == "")
            {
                MessageBox1.Alert("Select any job card type first!", "", Constants.MessageType.Info);
                formtype.Focus();
                return;
            }

            if (_jbctype.JCItem.SelectedItem == null)
            {
                MessageBox1.Alert("No items selected!", "", Constants.MessageType.Info);
                return;
            }

            double qty = ZendeRixHelper.ToDouble(txtQty.Text);
            if (qty <= 0)
            {
                MessageBox1.Alert("Invalid Quantity!", "", Constants.MessageType.Info);
                txtQty.Focus();
                return;
            }

            JCItemsModel jtemp = new JCItemsModel()
            {
                Name = _jbctype.JCItem.SelectedItem.Name,
                UID = _jbctype.JCItem.SelectedItem.UID ?? "",
                Qty = qty,
                childId = _jbctype.JCItem.childId,
                isChild = _jbctype.JCItem.isChild
            };

           

            // While a row is flagged for editing, the new entry replaces it outright. This means
            // an edit sets the quantity rather than adding to it.
            if (_jbctype.Items.Where(x => x.isEditting).Count() > 0)
            {
                _jbctype.Items.Remove(y=>y.isEditting);
                _jbctype.Items.Add(jtemp.ShallowCopy());
            }
            else
            {
                // Otherwise, a row with the same UID, Name, childId and isChild absorbs the new
                // quantity. For example, an existing quantity of 2 plus an added 3 gives one row
                // with 5. A null UID was turned into "" above, so it matches other rows stored
                // with "".
                if (_jbctype.Items.Where(x => x.UID == jtemp.UID && x.Name == jtemp.Name && x.childId == _jbctype.JCItem.childId && x.isChild == _jbctype.JCItem.isChild).Count() > 0)
                {
                    _jbctype.Items.Where(x => x.UID == jtemp.UID && x.Name == jtemp.Name && x.childId == _jbctype.JCItem.childId && x.isChild == _jbctype.JCItem.isChild).FirstOrDefault().Qty += jtemp.Qty;
                }
                else
                {
                    _jbctype.Items.Add(jtemp.ShallowCopy());
                }
                
            }


            jtemp.Dispose();
            _jbctype.JCItem.Dispose();
            // Resetting to "1" and clearing every flag prepares the form for the next fresh add.
            txtQty.Text = "1";
            _jbctype.Items.All(x => { x.isEditting = false; return true; });
            ViewdataTable();
        }



        private void GotFocusTextBox(object sender, RoutedEventArgs e)
        { (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length; (sender as TextBox).SelectAll(); }
        private void NextTab(object sender, KeyEventArgs e) { PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e); }

        private void btnItemDelete_Click(object sender, RoutedEventArgs e)
        {
            if (dgridItems.SelectedItem == null) { MessageBox1.ShowN("Select an item to delete", "Delete", 2); return; }
            JCItemsModel selectedRow = dgridItems.SelectedItem as JCItemsModel;

            _jbctype.Items.Remove(x => x == selectedRow);
            ViewdataTable();
        }
        /// <summary>
        /// Restores the picker's catalogue entry by matching UID, ChildID and isChild against
        /// ItemsModel's item list. If nothing matches, SelectedItem keeps whatever the copied row
        /// carried.
        /// </summary>
        private void btnItemEdit_Click(object sender, RoutedEventArgs e)
        {
            if (dgridItems.SelectedItem == null) { MessageBox1.ShowN("Select an item to edit", "Delete", 2); return; }
            JCItemsModel selectedRow = dgridItems.SelectedItem as JCItemsModel;

            txtQty.Text = selectedRow.Qty.ToString();
            _jbctype.JCItem = selectedRow.ShallowCopy();
            if (ItemsModel._itemList.ItemList.Where(x => x.UID == selectedRow.UID && x.moredetails.ChildID == selectedRow.childId && x.moredetails.isChild == selectedRow.isChild).Count() > 0)
            {
                _jbctype.JCItem.SelectedItem = ItemsModel._itemList.ItemList.Where(x => x.UID == selectedRow.UID && x.moredetails.ChildID == selectedRow.childId && x.moredetails.isChild == selectedRow.isChild).FirstOrDefault();
            }

            _jbctype.Items.All(x => { x.isEditting = false; return true; });
            // The row to flag is found by value (isChild, UID, Qty, childId), not by reference,
            // and only the first match is flagged. Name is not part of this comparison.
            if (_jbctype.Items.Where(z => z.isChild == selectedRow.isChild && z.UID == selectedRow.UID && z.Qty == selectedRow.Qty && z.childId == selectedRow.childId).Count() > 0)
            {
                _jbctype.Items.Where(z => z.isChild == selectedRow.isChild && z.UID == selectedRow.UID && z.Qty == selectedRow.Qty && z.childId == selectedRow.childId).FirstOrDefault().isEditting = true;
            }
            ViewdataTable();
        }

        /// <summary>
        /// Clearing the flags here matters: otherwise the next Add would still replace the row
        /// picked for editing.
        /// </summary>
        private void btnItemCancel_Click(object sender, RoutedEventArgs e)
        {
            _jbctype.JCItem.Dispose();
            txtQty.Text = "1";
            _jbctype.Items.All(x => { x.isEditting = false; return true; });
        }

        private void chipTag_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal and receives the chip's option object itself, so it works on
            // that option in place.
            JobCardOptions win = new JobCardOptions((sender as MaterialDesignThemes.Wpf.Chip).Tag as OptionsList);
            win.ShowDialog();
        }

        /// <summary>
        /// Discards the field being edited without changing Data, and returns the submit button to
        /// its Add style.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            _jbctype.JCField.Dispose();
            _jbctype.Data.All(x => { x.isEditting = false; return true; });
            btnSumbit.Style = FindResource("AddButton") as Style;
        }


        private void btnNestedCmbAdd_Click(object sender, RoutedEventArgs e)
        {
            if (_jbctype.jobcardtype == "")
            {
                MessageBox1.Alert("Select any job card type first!", "", Constants.MessageType.Info);
                formtype.Focus();
                return;
            }
            if (_jbctype.JCField.optionTemp.Name == "")
            {
                MessageBox1.Alert("Option title cannot be empty!", "", Constants.MessageType.Info);
                options.Focus();
                return;
            }
            // Duplicates are checked case-insensitively within the same parent only. For example,
            // "Small" may exist under two different parents, but not twice under one.
            if (_jbctype.JCField.Listitems.Where(x => x.Name.ToLower() == _jbctype.JCField.optionTemp.Name.ToLower() && x.parent == _jbctype.JCField.optionTemp.parent).Count() > 0)
            {
                MessageBox1.Alert("Option already exist in list", "", Constants.MessageType.Info);
                options.Focus();
                return;
            }
            // With a parent chosen, the new option sits one level below it: a parent at level 0
            // gives level 1. Without a parent, the level already on optionTemp is kept.
            if (cmbNestedParents.SelectedItem != null)
            {
                OptionsList parent = cmbNestedParents.SelectedItem as OptionsList;
                _jbctype.JCField.optionTemp.level = parent.level + 1;
            }
            _jbctype.JCField.Listitems.Add(_jbctype.JCField.optionTemp.ShallowCopy());
            _jbctype.JCField.optionTemp.Dispose();
            _jbctype.JCField.options = "";
            _jbctype.UI.optionsNestedShow = true;
            _jbctype.UI.optionsShow = false;           
            txtNestedOption.Focus();
            // Refreshing the parent picker lets the option just added be chosen as a parent for
            // the next one.
            LoadNestedParentCombo();
        }

        public void LoadNestedParentCombo()
        {
            if (_jbctype.JCField.Listitems.Count() > 0)
            {
                
                // The picker is given copies of the options, so its items are separate objects
                // from Listitems. The parent's level used in btnNestedCmbAdd_Click is read from
                // such a copy.
                cmbNestedParents.ItemsSource = _jbctype.JCField.Listitems.Select(x => x.ShallowCopy()).ToList();
                _jbctype.UI.NestedParentShow = true;
            }
            else
            {
                _jbctype.UI.NestedParentShow= false;                
            }
        }

        /// <summary>
        /// The parent picker is not reloaded here, so it keeps showing the deleted option until
        /// LoadNestedParentCombo runs again.
        /// </summary>
        private void NestedDeleteClick(object sender, RoutedEventArgs e)
        {
            _jbctype.JCField.Listitems.Remove((sender as Button).DataContext as OptionsList);
        }
    }
}
