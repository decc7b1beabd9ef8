/*
 * Backs an editor for job card templates, which are a list of form fields (Data) and a list of
 * items with quantities (Items). The user edits working copies (JCField for a field, JCItem for an
 * item), and the add commands copy them into those lists, either as new rows or in place of the
 * row flagged isEditting. The NewUiType setter writes the chosen UI type into JCField and decides
 * which option panels the UI flags show. Saving serializes the whole object to JSON, passes it
 * through PelbeVanDb.MEs and replaces the pelbevan_pref row for the selected form type, then
 * reloads and resets the editor. Construction also lists print template files from the print base
 * folder into three collections by file-name prefix.
 */
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;

namespace ZendeRix.VM.Services
{
    public class JobcardTypeVM : jobcardtyp
    {


        /// <summary>
        /// Backing field for NewUiType; it starts empty, so OnNewUiTypeChnaged shows no
        /// type-specific panel until a type is chosen.
        /// </summary>
        string _newUiType = string.Empty;
        /// <summary>
        /// Filled by LoadJobCardTemplate with files named JobCardEst*.json; the Order and Sale
        /// collections below use the JobCardOrder and JobCardSale prefixes the same way.
        /// </summary>
        public ObservableCollection<PrintTemplate> JobCardTemplateEst { get; set; } = new ObservableCollection<PrintTemplate>();
        public ObservableCollection<PrintTemplate> JobCardTemplateOrder { get; set; } = new ObservableCollection<PrintTemplate>();
        public ObservableCollection<PrintTemplate> JobCardTemplateSale { get; set; } = new ObservableCollection<PrintTemplate>();
        public JobcardTypeVM()
        {
            initialize();
        }
        /// <summary>
        /// Calls LoadStats first, raises change notifications for Data and Items, hides the
        /// data-source and options panels, then reads the template files from disk.
        /// </summary>
        public void initialize()
        {
            LoadStats();

            ViewdataTable();
            UI.datafromShow = false;
            UI.dbdatasShow = false;
            UI.DescriptionShow = false;
            UI.SpnlOptionsShow = false;
            LoadJobCardTemplate();

        }

        /// <summary>
        /// SaveJobCardFn serializes this whole object, so [JsonIgnore] keeps commands and view
        /// callbacks out of the stored JSON. Each of these getters builds a new RelayCommand every
        /// time it is read.
        /// </summary>
        [JsonIgnore]
        public ICommand FormTypePlus => new RelayCommand(FormTypeADDFn);

        [JsonIgnore]
        public ICommand Option1Btn => new RelayCommand(Option1BtnFn);
        [JsonIgnore]
        public ICommand NestedCmbAdd => new RelayCommand(NestedCmbAddFn);

        [JsonIgnore]
        public ICommand CancelBtn => new RelayCommand(btnCancelFn);
        [JsonIgnore]
        public ICommand JobcardAddBtn => new RelayCommand(JobCardaddFn);

        [JsonIgnore]
        public ICommand FormEditBtn => new RelayCommand(FormCardEditFn);

        [JsonIgnore]
        public ICommand FormDeleteBtn => new RelayCommand(BtnDeleteFn);

        [JsonIgnore]
        public ICommand ItemAddBtn => new RelayCommand(BtnItemAddFn);
        [JsonIgnore]
        public ICommand ItemCancel => new RelayCommand(btnItemCancelFn);
        [JsonIgnore]
        public ICommand ItemEditBtn => new RelayCommand<JCItemsModel>(BtnItemEditFn);

        [JsonIgnore]
        public ICommand ItemDeleteBtn => new RelayCommand<JCItemsModel>(ItemDeleteBtnFn);

        [JsonIgnore]
        public IAsyncCommand FormSaveBtn => new RelayCommandAsync(SaveJobCardFn);

        [JsonIgnore]
        public ICommand MoveupBtn => new RelayCommand(MoveupFn);
        [JsonIgnore]
        public ICommand MovedownBtn => new RelayCommand(MovedownFn);

        [JsonIgnore]
        public ICommand ChiptagBtn => new RelayCommand<OptionsList>(ChiptagFn);

        public ICommand DeleteChip => new RelayCommand<OptionsList>(OnDeleteChip);
        [JsonIgnore]
        public ICommand NestedDeleteBtn => new RelayCommand(NestedDeleteFn);


        /// <summary>
        /// Focus callbacks are assigned by the view. Every call site uses ?.Invoke, so an unset
        /// callback does nothing.
        /// </summary>
        [JsonIgnore]
        public Action Focustype { get; set; }
        [JsonIgnore]
        public Action FocusOption { get; set; }
        [JsonIgnore]
        public Action txtNestedOption { get; set; }

        /// <summary>
        /// Receives "UpdateButton" when a field is loaded for editing, and "AddButton" after adding
        /// or cancelling.
        /// </summary>
        [JsonIgnore]
        public Action<string> btnSumbitStyle { get; set; }

        [JsonIgnore]
        public Action HeadFocus { get; set; }
        [JsonIgnore]
        public Action UiTypeFocus { get; set; }
        [JsonIgnore]
        public Action txtQtyFocus { get; set; }





        /// <summary>
        /// Removes the option chip from the working field's Listitems, matching by equality.
        /// </summary>
        public void OnDeleteChip(OptionsList _list)
        {
            JCField.Listitems.Remove(_list);
        }



        /// <summary>
        /// The command parameter arrives as object; it is only removed if it is an OptionsList and
        /// is already in Listitems.
        /// </summary>
        public void NestedDeleteFn(object obj)
        {
            if (obj is OptionsList item && JCField.Listitems.Contains(item))
            {
                JCField.Listitems.Remove(item);
            }
        }
        /// <summary>
        /// Hands the chosen option to PelbeVanInvoiceHelper2's OpenJobCardOptions.
        /// </summary>
        public void ChiptagFn(OptionsList obj)
        {
            PelbeVanInvoiceHelper2.GetService().OpenJobCardOptions(obj);
        }

        /// <summary>
        /// Moves a field one place up in Data. Index 3 moves to 2, while index 0 (already first)
        /// and -1 (not found) fail the index &gt; 0 test and leave the list unchanged.
        /// </summary>
        public void MoveupFn(object obj)
        {
            var item = obj as JobCardField;
            if (item == null) return;

            var list = Data;
            var index = list.IndexOf(item);

            if (index > 0)
            {
                list.Move(index, index - 1);
            }
        }

        public void MovedownFn(object obj)
        {
            var item = obj as JobCardField;
            if (item == null) return;

            var list = Data;
            var index = list.IndexOf(item);

            // With 5 rows, index 4 is last and stays put, and a missing item gives -1 and is
            // skipped, so Move is only called with a valid target.
            if (index >= 0 && index < list.Count - 1)
            {
                list.Move(index, index + 1);
            }
        }


        /// <summary>
        /// Stores the template for the selected form type. On success it logs the action, reloads
        /// stats and clears the editor; on failure it shows an error and leaves the editor as it
        /// is.
        /// </summary>
        public async Task SaveJobCardFn(object obj)
        {


            if (SelectedFormType.Jobcardtype == null || SelectedFormType.Jobcardtype == "")
            {
                MessageBox2.GetService().Alert("Select any job card type/Form type first!",
                 "", MessageType.Notification);
                return;
            }
            // Copies the type name into the inherited jobcardtype member before serialization, so
            // the stored JSON carries it.
            jobcardtype = SelectedFormType.Jobcardtype;
            // Serializes this object with the shared ZendeRixHelper settings; the JSON is then
            // passed through PelbeVanDb.MEs before it is stored.
            var EncryptStr = PelbeVanDb.MEs(JsonConvert.SerializeObject(this, ZendeRixHelper.JsonSettings));
            // Deletes any existing 'jobcard' row with this id and then inserts the new one in the
            // same batch, so each form type keeps a single stored template. Every value goes
            // through SqlText first.
            if (await PelbeVanDb.MySQLWorkAsync("DELETE FROM `pelbevan_pref` WHERE mode = 'jobcard' AND `id` = '" + SqlText(SelectedFormType.id) + "'; \r\n" +
                    "                    INSERT INTO  `pelbevan_pref` (`id`, `mode`, `moredetails`) VALUES ('" + SqlText(SelectedFormType.id) + "', 'jobcard','" + SqlText(EncryptStr) + "');"))
            {
                await PelbeVanItemHelper.InsertUserLogs(SelectedFormType.id, 0, "JobCard", "JobCardTemplate", "JobCard", false);
                MessageBox2.GetService().ShowS("Saved Successfully", SelectedFormType.Jobcardtype, 2);
                // LoadStats is awaited before the reset, so refreshed stats are in place before
                // SelectedFormType is replaced with an empty one.
                await LoadStats();
                ResetTemplateEditorAfterSave();
            }
            else
            {
                MessageBox2.GetService().ShowE("Something went wrong!", "", 2);
            }
        }

        /// <summary>
        /// Turns the value into text, with null becoming "", and escapes it with
        /// MySqlHelper.EscapeString for use inside the single-quoted literals above.
        /// </summary>
        private static string SqlText(object value)
        {
            return MySql.Data.MySqlClient.MySqlHelper.EscapeString(Convert.ToString(value) ?? "");
        }

        /// <summary>
        /// Empties both lists and the working copies and hides every options panel. SelectItem and
        /// SelectedFormType get fresh empty objects rather than null. Notifications for Data, Items
        /// and SelectedFormType are raised explicitly.
        /// </summary>
        private void ResetTemplateEditorAfterSave()
        {
            Data?.Clear();
            Items?.Clear();
            SelectItem = new JobCardField();
            JCField?.Dispose();
            JCItem?.Dispose();
            // Setting NewUiType to empty also writes "" into JCField.UiType and hides the
            // type-specific panels through OnNewUiTypeChnaged.
            NewUiType = string.Empty;
            UI.optionsShow = false;
            UI.optionsNestedShow = false;
            UI.nestedComboMainShow = false;
            UI.datafromShow = false;
            UI.dbdatasShow = false;
            UI.SpnlOptionsShow = false;
            SelectedFormType = new jobcardformType();
            OnPropertyChanged(nameof(Data));
            OnPropertyChanged(nameof(Items));
            OnPropertyChanged(nameof(SelectedFormType));
        }

        /// <summary>
        /// Removes the given row from Items by reference, then raises change notifications so the
        /// grid redraws.
        /// </summary>
        public void ItemDeleteBtnFn(JCItemsModel obj)
        {
            if (obj == null)
            {
                MessageBox2.GetService().ShowN("Select an item to delete", "Delete", 2);
                return;
            }
            Items.Remove(x => x == obj);
            ViewdataTable();
        }

        /// <summary>
        /// Loads an item row into JCItem for editing. The matching Items row is flagged isEditting
        /// so that BtnItemAddFn replaces it instead of adding a new one.
        /// </summary>
        public void BtnItemEditFn(JCItemsModel obj)
        {
            if (obj == null)
            {
                MessageBox2.GetService().ShowN("Select an item to edit", "Delete", 2);
                return;
            }

            JCItem.SelectedItem = obj.SelectedItem.ShallowCopy(preserve: true);
            JCItem.Qty = obj.Qty;
            // JCItem is then replaced by a shallow copy of the row, so the SelectedItem and Qty
            // set just before apply to the previous JCItem instance.
            JCItem = obj.ShallowCopy();

            // When the item list has an entry with the same UID, ChildID and isChild, that entry
            // becomes SelectedItem, so the picker shows the list's own object.
            if (ItemsModel._itemList.ItemList
            .Where(x => x.UID == obj.UID &&
                        x.moredetails.ChildID == obj.childId &&
                        x.moredetails.isChild == obj.isChild).Count() > 0)
            {
                JCItem.SelectedItem = ItemsModel._itemList.ItemList
                .Where(x => x.UID == obj.UID &&
                        x.moredetails.ChildID == obj.childId &&
                        x.moredetails.isChild == obj.isChild).FirstOrDefault();
            }

            // Only the first row matching isChild, UID, Qty and childId is flagged. Two identical
            // rows would share the match.
            if (Items.Where(z => z.isChild == obj.isChild && z.UID == obj.UID &&
            z.Qty == obj.Qty && z.childId == obj.childId).Count() > 0)
            {
                Items.Where(z => z.isChild == obj.isChild && z.UID == obj.UID &&
            z.Qty == obj.Qty && z.childId == obj.childId).FirstOrDefault().isEditting = true;
            }
            ViewdataTable();
        }
        /// <summary>
        /// Clears the item editor and resets Qty to 1. The lambda in All returns true, so every
        /// row's isEditting is cleared.
        /// </summary>
        public void btnItemCancelFn(object obj)
        {
            JCItem.SelectedItem = null;
            NewUiType = string.Empty;
            JCItem.Dispose();
            JCItem.Qty = 1;
            OnPropertyChanged(nameof(JCItem));
            OnPropertyChanged("Qty");
            Items.All(x =>
            {
                x.isEditting = false;
                return true;
            });

        }
        /// <summary>
        /// Checks the form type, the selected item and a quantity above zero in that order,
        /// focusing the relevant control on the first failure.
        /// </summary>
        public void BtnItemAddFn(object obj)
        {
            if (String.IsNullOrEmpty(SelectedFormType.Jobcardtype))
            {
                MessageBox2.GetService().Alert("Select any job card type first!",
                 "", MessageType.Notification);
                Focustype?.Invoke();
                return;
            }


            if (JCItem.SelectedItem == null)
            {
                MessageBox2.GetService().Alert("No items selected!",
                     "", MessageType.Notification);
                return;
            }

            if (JCItem.Qty <= 0)
            {
                MessageBox2.GetService().Alert("Invalid Quantity!",
                     "", MessageType.Notification);
                txtQtyFocus?.Invoke();
                return;
            }

            // Builds a new row from JCItem; a null UID is stored as "".
            JCItemsModel jtemp = new JCItemsModel
            {
                Name = JCItem.SelectedItem.Name,
                UID = JCItem.SelectedItem.UID ?? "",
                Qty = JCItem.Qty,
                childId = JCItem.childId,
                isChild = JCItem.isChild
            };
            // In edit mode the flagged row is removed and the new row is appended, so an edited
            // item moves to the end of Items.
            if (Items.Where(x => x.isEditting).Count() > 0)
            {
                Items.Remove(y => y.isEditting);
                Items.Add(jtemp);
            }
            else if (Items.Where(x => x.UID == jtemp.UID && x.Name == jtemp.Name
            && x.childId == JCItem.childId && x.isChild == JCItem.isChild).Count() > 0)
            {
                Items.Where(x => x.UID == jtemp.UID && x.Name == jtemp.Name
            && x.childId == JCItem.childId && x.isChild == JCItem.isChild).FirstOrDefault().Qty += jtemp.Qty;
            }
            else
            {
                Items.Add(jtemp);
            }
            // Resets the item editor the same way btnItemCancelFn does, then refreshes the bound
            // lists.
            JCItem.Dispose();
            NewUiType = string.Empty;
            JCItem.SelectedItem = null;
            JCItem.Qty = 1;
            OnPropertyChanged(nameof(JCItem));
            OnPropertyChanged("Qty");
            Items.All(x =>
            {
                x.isEditting = false;
                return true;
            });
            ViewdataTable();
        }


        /// <summary>
        /// Removes the selected field from Data by reference.
        /// </summary>
        public void BtnDeleteFn(object obj)
        {
            if (SelectItem == null)
            {
                MessageBox2.GetService().ShowN("Select a job card to delete", "Delete", 2);
                return;
            }
            JobCardField jj = SelectItem;
            Data.Remove(x => x == jj);
            ViewdataTable();
        }

        /// <summary>
        /// Loads the selected field into the editor as a deep copy, so changes do not touch the row
        /// in Data until JobCardaddFn replaces it.
        /// </summary>
        public void FormCardEditFn(object obj)
        {
            if (SelectItem == null)
            {
                MessageBox2.GetService().ShowN("Select a job card to Edit", "Edit", 2);
                return;
            }
            JobCardField jj = SelectItem;

            Data.All(x =>
            {
                x.isEditting = false;
                return false;
            });

            JCField = jj.DeepCopy();
            // JCField must be assigned before NewUiType, because the setter writes NewUiType into
            // JCField.UiType and sets the panels for that type.
            NewUiType = jj.UiType;
            Data.Where(x => x == jj).SingleOrDefault().isEditting = true;
            btnSumbitStyle?.Invoke("UpdateButton");

            // A field that already has options opens the nested options panel when its type
            // lower-cased is "nested combobox", which matches "Nested ComboBox", and the flat
            // options panel for any other type.
            if (JCField.Listitems.Count() > 0)
            {
                if (JCField.UiType.ToLower() == "nested combobox")
                {
                    UI.optionsNestedShow = true;

                }
                else
                {
                    UI.optionsShow = true;
                }

            }


        }
        /// <summary>
        /// Adds or updates a field. It checks the form type, the heading and the UI type in that
        /// order, focusing the first one that is blank.
        /// </summary>
        public void JobCardaddFn(object obj)
        {
            if (SelectedFormType == null) return;
            if (SelectedFormType.Jobcardtype == "")
            {
                MessageBox2.GetService().Alert("Select any job card type first!",
                 "", MessageType.Notification);
                Focustype?.Invoke();
                return;
            }
            if (JCField.Head == "")
            {
                MessageBox2.GetService().Alert("Heading should not be blank!",
                 "", MessageType.Notification);
                HeadFocus?.Invoke();
                return;
            }
            if (JCField.UiType == "")
            {
                MessageBox2.GetService().Alert("Select any UI Type",
                 "", MessageType.Notification);
                UiTypeFocus?.Invoke();
                return;
            }

            // In edit mode this removes the flagged row with the same UniqueID; for a new field
            // nothing matches. Either way a deep copy is appended, so an updated field moves to
            // the end of Data.
            Data.Remove(x => x.isEditting && x.UniqueID == JCField.UniqueID);
            Data.Add(JCField.DeepCopy());
            Data.All(x =>
            {
                x.isEditting = false;
                return true;
            });
            // The working copy is disposed and NewUiType is cleared, and the button is switched
            // back to its add style.
            JCField.Dispose();
            NewUiType = string.Empty;
            btnSumbitStyle?.Invoke("AddButton");
            ViewdataTable();

        }

        /// <summary>
        /// Drops the working field without touching Data; rows flagged isEditting keep that flag.
        /// </summary>
        public void btnCancelFn(object obj)
        {
            JCField.Dispose();
            NewUiType = string.Empty;
            btnSumbitStyle?.Invoke("AddButton");
        }

        /// <summary>
        /// Adds an option to a nested combobox tree. A name that already exists under the same
        /// parent is rejected, ignoring case, but the same name under a different parent is
        /// allowed.
        /// </summary>
        public void NestedCmbAddFn(object obj)
        {
            if (SelectedFormType.Jobcardtype == "")
            {
                MessageBox2.GetService().Alert("Select any job card type first!",
                  "", MessageType.Notification);
                Focustype?.Invoke();
                return;
            }
            if (JCField.optionTemp.Name == "")
            {
                MessageBox2.GetService().Alert("Option title cannot be empty!",
                 "", MessageType.Notification);

                FocusOption?.Invoke();

                return;
            }

            if (JCField.Listitems.Where(x => x.Name.ToLower() == JCField.optionTemp.Name.ToLower() && x.parent == JCField.optionTemp.parent).Count() > 0)
            {
                MessageBox2.GetService().Alert("Option already exist in list",
                 "", MessageType.Notification);
                FocusOption?.Invoke();

                return;
            }
            // Sets the tree depth. With no parent the level is 0; under "Engine" (level 0) it is
            // 1, and under "Pump" (level 1) it is 2. The parent is found by name ignoring case,
            // and a parent that is not found counts as level 0, giving 1.
            if (string.IsNullOrWhiteSpace(JCField.optionTemp.parent))
            {
                JCField.optionTemp.level = 0;
            }
            else
            {
                var parentt = JCField.Listitems.FirstOrDefault(x => string.Equals(x.Name, JCField.optionTemp.parent, StringComparison.OrdinalIgnoreCase));
                JCField.optionTemp.level = (parentt?.level ?? 0) + 1;
            }

            // A shallow copy is added so that optionTemp can be disposed and reused for the next
            // entry. The parent combo is reloaded afterwards so the new option can itself be
            // chosen as a parent.
            JCField.Listitems.Add(JCField.optionTemp.ShallowCopy());
            JCField.optionTemp.Dispose();
            JCField.options = "";
            UI.optionsNestedShow = true;
            UI.optionsShow = false;
            txtNestedOption?.Invoke();
            LoadNestedParentCombo();
        }


        /// <summary>
        /// Adds a flat option made only of a Name. Duplicates are rejected by a case-insensitive
        /// compare against every name in Listitems.
        /// </summary>
        public void Option1BtnFn(object obj)
        {
            if (SelectedFormType.Jobcardtype == "")
            {
                MessageBox2.GetService().Alert("Select any job card type first!",
                 "", MessageType.Notification);
                Focustype?.Invoke();
                return;
            }
            if (JCField.options == "")
            {
                MessageBox2.GetService().Alert("Option title cannot be empty!",
                 "", MessageType.Notification);

                FocusOption?.Invoke();

                return;
            }

            if (JCField.Listitems.Where(x => x.Name.ToLower() == JCField.options?.ToLower()).Count() > 0)
            {
                MessageBox2.GetService().Alert("Option already exist in list",
                 "", MessageType.Notification);
                FocusOption?.Invoke();

                return;
            }
            JCField.Listitems.Add(new OptionsList { Name = JCField.options });
            UI.optionsShow = true;
            UI.optionsNestedShow = false;
            JCField.options = "";
            FocusOption?.Invoke();
        }


        /// <summary>
        /// Opens the job head dialog with a callback. The callback starts
        /// RefreshFormTypesAfterCreate without awaiting it.
        /// </summary>
        public void FormTypeADDFn(object obj)
        {

            PelbeVanInvoiceHelper2.GetService().Openjobhead(createdName =>
            {
                _ = RefreshFormTypesAfterCreate(createdName);
            });

            return;
        }
        /// <summary>
        /// Reloads the form types, then selects the one whose trimmed name matches the created name
        /// ignoring case; " Repair " matches "repair". An empty name, or a name that is not found,
        /// leaves the selection unchanged.
        /// </summary>
        private async Task RefreshFormTypesAfterCreate(string createdName)
        {
            await LoadStats();
            if (string.IsNullOrWhiteSpace(createdName))
            {
                return;
            }

            var newType = FormsTypes?.FirstOrDefault(f =>
                string.Equals(f.Jobcardtype?.Trim(), createdName.Trim(), StringComparison.OrdinalIgnoreCase));

            if (newType != null)
            {
                SelectedFormType = newType;
            }
        }

        /// <summary>
        /// Raises change notifications for Data and Items so bound views re-read both lists after
        /// rows are added, removed or changed.
        /// </summary>
        public void ViewdataTable()
        {
            OnPropertyChanged("Data");
            OnPropertyChanged("Items");
        }

        /// <summary>
        /// Ensures the print base folder exists, then lists its top-level template files. Each
        /// file's last write time is formatted with a 12-hour clock and an AM/PM marker.
        /// </summary>
        private void LoadJobCardTemplate()
        {
            string PrintBaseFold = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
            if (!Directory.Exists(PrintBaseFold))
            {
                Directory.CreateDirectory(PrintBaseFold);
            }

            if (!Directory.Exists(PrintBaseFold))
            {
                Directory.CreateDirectory(PrintBaseFold);
            }

            foreach (var file in Directory.GetFiles(PrintBaseFold, "JobCardEst*.json", SearchOption.TopDirectoryOnly))
            {
                JobCardTemplateEst.Add(new PrintTemplate
                {
                    path = file,
                    fileName = Path.GetFileName(file),
                    modified = File.GetLastWriteTime(file).ToString("yyyy-MM-dd hh:mm tt")
                });
            }
            foreach (var file in Directory.GetFiles(PrintBaseFold, "JobCardOrder*.json", SearchOption.TopDirectoryOnly))
            {
                JobCardTemplateOrder.Add(new PrintTemplate
                {
                    path = file,
                    fileName = Path.GetFileName(file),
                    modified = File.GetLastWriteTime(file).ToString("yyyy-MM-dd hh:mm tt")
                });
            }
            foreach (var file in Directory.GetFiles(PrintBaseFold, "JobCardSale*.json", SearchOption.TopDirectoryOnly))
            {
                JobCardTemplateSale.Add(new PrintTemplate
                {
                    path = file,
                    fileName = Path.GetFileName(file),
                    modified = File.GetLastWriteTime(file).ToString("yyyy-MM-dd hh:mm tt")
                });
            }


        }

        /// <summary>
        /// Each get builds a new list. Content and Value are the same text, and the ComboBox
        /// data-source choice is made from these values.
        /// </summary>
        public List<StringContentStringValueModel> DataFromSources
        {
            get
            {
                return new List<StringContentStringValueModel>
               {
                    new StringContentStringValueModel { Content = "Manual",Value= "Manual" },
                    new StringContentStringValueModel { Content = "Database" , Value = "Database"}
               };
            }
        }

        /// <summary>
        /// Tables offered when a field's data comes from the database; each get returns a new list.
        /// </summary>
        public List<StringContentStringValueModel> DBTableSources
        {
            get
            {
                return new List<StringContentStringValueModel>
             {
                    new StringContentStringValueModel { Content = "Supplier",Value= "Supplier"},
                    new StringContentStringValueModel { Content = "Customer" , Value = "Customer"},
                    new StringContentStringValueModel { Content = "Staff" , Value = "Staff"}
             };
            }
        }
        /// <summary>
        /// The Value strings here are the exact strings OnNewUiTypeChnaged compares against, so
        /// renaming one here changes which panel opens.
        /// </summary>
        public List<StringContentStringValueModel> UiTypesList
        {
            get
            {
                return new List<StringContentStringValueModel>
              {
                    new StringContentStringValueModel { Content = "Text",Value= "Text"},
                    new StringContentStringValueModel { Content = "ComboBox" , Value = "ComboBox"},
                    new StringContentStringValueModel { Content = "Nested ComboBox" , Value = "Nested ComboBox"},
                    new StringContentStringValueModel { Content = "Date",Value= "Date"},
                    new StringContentStringValueModel { Content = "CheckBox" , Value = "CheckBox"},
                    new StringContentStringValueModel { Content = "File Upload" , Value = "File Upload"},
                    new StringContentStringValueModel { Content = "Radio" , Value = "Radio"},
                    new StringContentStringValueModel { Content = "Time" , Value = "Time"}


              };
            }
        }

        /// <summary>
        /// The setter runs OnNewUiTypeChnaged on every assignment, including one with the same
        /// value, so assigning it always resets the panel flags.
        /// </summary>
        public string NewUiType
        {
            get => _newUiType;
            set
            {
                _newUiType = value;
                OnNewUiTypeChnaged();  // Call this inside setter
            }
        }

        /// <summary>
        /// Writes the type into JCField.UiType, so JCField must be set first. It clears all four
        /// panel flags, then shows the data-source choice for ComboBox, the nested editor for
        /// Nested ComboBox and the options panel for CheckBox or Radio. Text, Date, File Upload,
        /// Time and empty leave every panel hidden.
        /// </summary>
        private void OnNewUiTypeChnaged()
        {
            OnPropertyChanged("NewUiType");
            JCField.UiType = NewUiType;

            // Reset all flags
            UI.datafromShow = false;
            UI.SpnlOptionsShow = false;
            UI.dbdatasShow = false;
            UI.nestedComboMainShow = false;

            if (string.IsNullOrEmpty(NewUiType)) return;

            if (NewUiType == "ComboBox")
            {
                UI.datafromShow = true;
            }
            else if (NewUiType == "Nested ComboBox")
            {
                UI.nestedComboMainShow = true;
                // Rebuilds the parent choices from the current Listitems whenever a field switches
                // to Nested ComboBox.
                LoadNestedParentCombo();
            }
            else if (NewUiType == "CheckBox" || NewUiType == "Radio")
            {
                UI.SpnlOptionsShow = true;
            }
        }




    }


}
