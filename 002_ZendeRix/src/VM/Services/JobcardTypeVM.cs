/*
 * A view model for building a job card template for a chosen form type. Fields are edited in the
 * JCField buffer and committed to Data as deep copies, and items with quantities are collected in
 * Items. SaveJobCardFn then serializes the whole view model to JSON and replaces the form type's
 * row in pelbevan_pref. The isEditting flags mark the row that the next add will replace. Setting
 * NewUiType resets the UI panel flags and then shows the panels that UI type needs. The three
 * print template lists are filled from the print folder when the view model is constructed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using JCItemsModel = ZendeRix.Models.jobcardtyp.JobCardItem;

namespace ZendeRix.VM.Services
{
    public class JobcardTypeVM: jobcardtyp
    {

        /// <summary>
        /// Filled by LoadJobCardTemplate with one entry per Estimate, Order or Sale format name.
        /// Unlike the command and focus members, these carry no JsonIgnore.
        /// </summary>
        public ObservableCollection<PrintTemplate> JobCardTemplateEst { get; set; } = new ObservableCollection<PrintTemplate>();
        public ObservableCollection<PrintTemplate> JobCardTemplateOrder { get; set; } = new ObservableCollection<PrintTemplate>();
        public ObservableCollection<PrintTemplate> JobCardTemplateSale { get; set; } = new ObservableCollection<PrintTemplate>();

        /// <summary>
        /// Pairs of display text and a one-letter stored code for the unit of the next service
        /// period.
        /// </summary>
        [JsonIgnore]
        public List<StringContentStringValueModel> NextServicePeriodOptions { get; } = new List<StringContentStringValueModel>
        {
            new StringContentStringValueModel { Content = "Days", Value = "D" },
            new StringContentStringValueModel { Content = "Months", Value = "M" },
            new StringContentStringValueModel { Content = "Years", Value = "Y" }
        };

        public JobcardTypeVM()
        {
            initialize();



        }

        /// <summary>
        /// Panels for data source, database tables, description and options start hidden. The print
        /// template lists are filled last, after the stats load is started.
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
        /// Each get of a command property builds a new command instance bound to the handler below.
        /// </summary>
        [JsonIgnore]
        public ICommand FormTypePlus => new RelayCommand(FormTypeADDFn, null);
        [JsonIgnore]
        public ICommand Option1Btn => new RelayCommand(Option1BtnFn, null);

        [JsonIgnore]
        public ICommand NestedCmbAdd => new RelayCommand(NestedCmbAddFn, null);
        [JsonIgnore]
        public ICommand CancelBtn => new RelayCommand(btnCancelFn, null);
        [JsonIgnore]
        public ICommand JobcardAddBtn => new RelayCommand(JobCardaddFn, null);
        [JsonIgnore]
        public ICommand FormEditBtn => new RelayCommand(FormCardEditFn, null);
        [JsonIgnore]
        public ICommand FormDeleteBtn => new RelayCommand(BtnDeleteFn, null);
        [JsonIgnore]
        public ICommand ItemAddBtn => new RelayCommand(BtnItemAddFn, null);
        [JsonIgnore]
        public ICommand ItemCancel => new RelayCommand(btnItemCancelFn, null);

        [JsonIgnore]
        public ICommand ItemEditBtn => new RelayCommand<JCItemsModel>(BtnItemEditFn);

        [JsonIgnore]
        public ICommand ItemDeleteBtn => new RelayCommand<JCItemsModel>(ItemDeleteBtnFn);

        [JsonIgnore]
        public IAsyncCommand FormSaveBtn => new RelayCommandAsync(SaveJobCardFn);

        [JsonIgnore]
        public ICommand MoveupBtn => new RelayCommand(MoveupFn, null);

        [JsonIgnore]
        public ICommand MovedownBtn => new RelayCommand(MovedownFn, null);
        [JsonIgnore]
        public ICommand ChiptagBtn => new RelayCommand<OptionsList>(ChiptagFn);

        public ICommand DeleteChip => new RelayCommand<OptionsList>(OnDeleteChip);

        [JsonIgnore]
        public ICommand NestedDeleteBtn => new RelayCommand(NestedDeleteFn, null);

        /// <summary>
        /// Adds the typed name as an Estimate format, then empties the input box so the next name
        /// starts blank.
        /// </summary>
        [JsonIgnore]
        public ICommand AddPrintFormatEst => new RelayCommand(_ =>
        {
            AddPrintFormat(cs.BillFormatHelper.JobCardFormatKind.Estimate, NewPrintFormatEst);
            NewPrintFormatEst = "";
        }, null);

        [JsonIgnore]
        public ICommand AddPrintFormatOrder => new RelayCommand(_ =>
        {
            AddPrintFormat(cs.BillFormatHelper.JobCardFormatKind.Order, NewPrintFormatOrder);
            NewPrintFormatOrder = "";
        }, null);

        [JsonIgnore]
        public ICommand AddPrintFormatSale => new RelayCommand(_ =>
        {
            AddPrintFormat(cs.BillFormatHelper.JobCardFormatKind.Sale, NewPrintFormatSale);
            NewPrintFormatSale = "";
        }, null);

        /// <summary>
        /// The clicked format entry is removed from the Estimate kind. The Order and Sale commands
        /// below do the same for their kinds.
        /// </summary>
        [JsonIgnore]
        public ICommand DeletePrintFormatEst => new RelayCommand<JobCardBillFormat>(x => RemovePrintFormat(cs.BillFormatHelper.JobCardFormatKind.Estimate, x));

        [JsonIgnore]
        public ICommand DeletePrintFormatOrder => new RelayCommand<JobCardBillFormat>(x => RemovePrintFormat(cs.BillFormatHelper.JobCardFormatKind.Order, x));

        [JsonIgnore]
        public ICommand DeletePrintFormatSale => new RelayCommand<JobCardBillFormat>(x => RemovePrintFormat(cs.BillFormatHelper.JobCardFormatKind.Sale, x));

        /// <summary>
        /// The backing text for the new Estimate format name.
        /// </summary>
        private string _newPrintFormatEst = "";
        [JsonIgnore]
        public string NewPrintFormatEst
        {
            get => _newPrintFormatEst;
            // A null from the binding is stored as an empty string, so the add command never
            // passes null. Setting null when the field already holds "" still stores "" and raises
            // the change, because null and "" are not equal.
            set
            {
                if (_newPrintFormatEst == value) return;
                _newPrintFormatEst = value ?? "";
                OnPropertyChanged(nameof(NewPrintFormatEst));
            }
        }

        private string _newPrintFormatOrder = "";
        [JsonIgnore]
        public string NewPrintFormatOrder
        {
            get => _newPrintFormatOrder;
            set
            {
                if (_newPrintFormatOrder == value) return;
                _newPrintFormatOrder = value ?? "";
                OnPropertyChanged(nameof(NewPrintFormatOrder));
            }
        }

        private string _newPrintFormatSale = "";
        [JsonIgnore]
        public string NewPrintFormatSale
        {
            get => _newPrintFormatSale;
            set
            {
                if (_newPrintFormatSale == value) return;
                _newPrintFormatSale = value ?? "";
                OnPropertyChanged(nameof(NewPrintFormatSale));
            }
        }

        /// <summary>
        /// Hooks that the view assigns to move focus or restyle the submit button. They are invoked
        /// with ?., so an unassigned hook is skipped.
        /// </summary>
        [JsonIgnore]
        public Action  Focustype { get; set; }

        [JsonIgnore]
        public Action FocusOption { get; set; }

        [JsonIgnore]
        public Action txtNestedOption { get; set; }

        /// <summary>
        /// Receives "UpdateButton" when a field is loaded for editing, and "AddButton" after an add
        /// or a cancel.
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
        /// Removes a flat option chip only if it is still in the list, and hides the options panel
        /// once the last one is gone.
        /// </summary>
        public void OnDeleteChip(OptionsList _list)
        {
            if (JCField.Listitems.Contains(_list))
            {
                JCField.Listitems.Remove(_list);
                if (JCField.Listitems.Count == 0)
                {
                    UI.optionsShow = false;
                }
            }
        }
        /// <summary>
        /// Only the matched option is removed; options that name it as their parent stay in the
        /// list. The parent combo is reloaded so the removed name is no longer offered as a parent.
        /// </summary>
        public void NestedDeleteFn(object obj)
        {
            if (obj is not OptionsList item) return;
            if (JCField.Listitems.Contains(item))
            {
                JCField.Listitems.Remove(item);
                LoadNestedParentCombo();
                if (JCField.Listitems.Count == 0)
                {
                    UI.optionsNestedShow = false;
                }
            }
        }
        /// <summary>
        /// Passes the clicked option to the service that opens the job card options dialog.
        /// </summary>
        public void ChiptagFn(OptionsList obj)
        {
            PelbeVanInvoiceHelper2.GetService().OpenJobCardOptions(obj);
        }

        /// <summary>
        /// Index 0 or -1 (item not found) leaves the order unchanged. For example, with three
        /// fields, the field at index 2 moves to index 1.
        /// </summary>
        public void MoveupFn(object obj)
        {
            if (obj is not JobCardField item) return;
            var collection = Data;
            int index = collection.IndexOf(item);
            if (index > 0)
            {
                collection.Move(index, index - 1);
            }
        }

        /// <summary>
        /// The last index or -1 leaves the order unchanged. With three fields, index 2 fails 2 &lt;
        /// 2, so the last field stays in place.
        /// </summary>
        public void MovedownFn(object obj)
        {
            if (obj is not JobCardField item) return;
            var collection = Data;
            int index = collection.IndexOf(item);
            if (index >= 0 && index < (collection.Count - 1))
            {
                collection.Move(index, index + 1);
            }
        }


        /// <summary>
        /// Saves only when a form type is selected. Its name is copied into jobcardtype before
        /// serialization, so the stored JSON carries the type name.
        /// </summary>
        public async Task SaveJobCardFn(object obj)
        {

            if (SelectedFormType.Jobcardtype == null || SelectedFormType.Jobcardtype == "")
            {
                MessageBox2.GetService().Alert("Select any job card type/Form type first!", "", MessageType.Notification);
                return;
            }
            jobcardtype = SelectedFormType.Jobcardtype;
            // The whole view model is serialized as the template body, so every UI-only member is
            // marked JsonIgnore. Both this JSON and the form type id pass through PelbeVanDb.MEs
            // before being placed inside quoted SQL literals.
            var moredetails = PelbeVanDb.MEs(JsonConvert.SerializeObject(this, ZendeRixHelper.JsonSettings));
            var formTypeId = PelbeVanDb.MEs($"{SelectedFormType.id}");

            // The DELETE and INSERT run as one batch, so the stored template for this form type is
            // replaced rather than edited. The INSERT writes the form type's id back, so the type
            // keeps its id across saves.
            if (await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `pelbevan_pref` WHERE mode = 'jobcard' AND `id` = '{formTypeId}'; \r\n                    INSERT INTO  `pelbevan_pref` (`id`, `mode`, `moredetails`) VALUES ('{formTypeId}', 'jobcard','{moredetails}');"))
            {
                //Add item Logs
                await PelbeVanItemHelper.InsertUserLogs(SelectedFormType.id, 0, "JobCard", "JobCardTemplate", "JobCard", false);
                // The success message uses the form type name as its caption. On failure nothing
                // is reset, so the editor keeps its contents and the save can be retried.
                MessageBox2.GetService().ShowS("Saved Successfully", SelectedFormType.Jobcardtype, 2);

                // The form types are reloaded before the editor is cleared for the next template.
                await LoadStats();
                ResetTemplateEditorAfterSave();
            }
            else
            {
                MessageBox2.GetService().ShowE("Something went wrong!", "", 2);
            }
        }

        /// <summary>
        /// Clears every piece of editor state after a successful save, so the next template starts
        /// empty.
        /// </summary>
        private void ResetTemplateEditorAfterSave()
        {
            Data?.Clear();
            Items?.Clear();
            SelectItem = new JobCardField();
            // The editing buffers are disposed but stay referenced; later edits keep using the
            // same JCField and JCItem objects.
            JCField?.Dispose();
            JCItem?.Dispose();
            // The NewUiType setter writes the empty type into the already-reset JCField and hides
            // the type panels.
            NewUiType = string.Empty;

            // The UiType handler does not touch optionsShow or optionsNestedShow, so they are
            // cleared here explicitly.
            UI.optionsShow = false;
            UI.optionsNestedShow = false;
            UI.nestedComboMainShow = false;
            UI.datafromShow = false;
            UI.dbdatasShow = false;
            UI.SpnlOptionsShow = false;

            // A fresh form type object leaves no type selected, so adding fields or items asks for
            // a type again.
            SelectedFormType = new jobcardformType();

            OnPropertyChanged(nameof(Data));
            OnPropertyChanged(nameof(Items));
            OnPropertyChanged(nameof(SelectedFormType));
        }

        /// <summary>
        /// A null argument means no row was clicked. Otherwise the matching row is removed from
        /// Items and the grids are refreshed.
        /// </summary>
        public void ItemDeleteBtnFn(JCItemsModel obj)
        {
            if (obj is null)
            {
                MessageBox2.GetService().ShowN("Select an item to delete", "Delete");
                return;
            }

            Items.Remove(x => x == obj);
            ViewdataTable();
        }

        /// <summary>
        /// Loads a copy of the clicked item into JCItem, so editing does not touch the row until
        /// BtnItemAddFn replaces it.
        /// </summary>
        public void BtnItemEditFn(JCItemsModel obj)
        {
            if (obj is null)
            {
                MessageBox2.GetService().ShowN("Select an item to edit", "Delete");
                return;
            }


            JCItem.SelectedItem = obj.SelectedItem.ShallowCopy(true);
            JCItem.Qty = obj.Qty;
            JCItem = obj.ShallowCopy();
            // Looks up the catalogue entry with the same UID, child id and child flag, so the item
            // picker shows the catalogue object instead of the copied one.
            if (ItemsModel._itemList.ItemList.Where(x => x.UID == obj.UID && x.moredetails.ChildID == obj.childId && x.moredetails.isChild == obj.isChild).Count() > 0)
            {
                JCItem.SelectedItem = ItemsModel._itemList.ItemList.Where(x => x.UID == obj.UID && x.moredetails.ChildID == obj.childId && x.moredetails.isChild == obj.isChild).FirstOrDefault();

            }
            // The first row matching on child flag, UID, quantity and child id is flagged as being
            // edited. BtnItemAddFn later removes the flagged row and appends the new values.
            if (Items.Where(z => z.isChild == obj.isChild && z.UID == obj.UID && z.Qty == obj.Qty && z.childId == obj.childId).Count() > 0)
            {
                Items.Where(z => z.isChild == obj.isChild && z.UID == obj.UID && z.Qty == obj.Qty && z.childId == obj.childId).FirstOrDefault().isEditting = true;

            }
            ViewdataTable();

        }
        /// <summary>
        /// Resets the item buffer to no selection with quantity 1, and clears every edit flag so
        /// the next add appends or merges instead of replacing.
        /// </summary>
        public void btnItemCancelFn(object obj)
        {
            JCItem.SelectedItem = null;
            // As with every NewUiType set, this also writes an empty UiType into JCField and hides
            // the type panels.
            NewUiType = string.Empty;

            JCItem.Dispose();
            JCItem.Qty = 1;
            OnPropertyChanged(nameof(JCItem));
            OnPropertyChanged(nameof(Qty));
            foreach (var x in Items) x.isEditting = false;
        }

        /// <summary>
        /// Checks the form type, then the selected item, then a positive quantity, and moves focus
        /// to the failing input where a hook exists.
        /// </summary>
        public void BtnItemAddFn(object obj)
        {
            if (string.IsNullOrEmpty(SelectedFormType.Jobcardtype))
            {
                MessageBox2.GetService().Alert("Select any job card type first!", "", MessageType.Notification);
                Focustype?.Invoke();
                return;
            }

            if (JCItem.SelectedItem == null)
            {
                MessageBox2.GetService().Alert("No items selected!", "", MessageType.Notification);
                return;
            }

            if (JCItem.Qty <= 0)
            {
                MessageBox2.GetService().Alert("Invalid Quantity!", "", MessageType.Notification);

                txtQtyFocus?.Invoke();
                return;

            }
            // A null UID is stored as an empty string, so it can be compared in the duplicate
            // check below.
            var jtemp = new JCItemsModel
            {
                Name = JCItem.SelectedItem.Name,
                UID = JCItem.SelectedItem.UID ?? "",
                Qty = JCItem.Qty,
                childId = JCItem.childId,
                isChild = JCItem.isChild,
            };

            // When a row is flagged as being edited, all flagged rows are removed and the new
            // values are appended, so the edited item moves to the end of the list.
            if (Items.Where(x => x.isEditting).Count() > 0)
            {
                Items.Remove(y => y.isEditting);
                Items.Add(jtemp);


            }
            else if (Items.Where(x => x.UID == jtemp.UID && x.Name == jtemp.Name &&
                x.childId == JCItem.childId && x.isChild == JCItem.isChild).Count() > 0)
            {


                // A repeat of the same UID, name, child id and child flag adds to the existing
                // quantity. For example, an existing Qty of 2 plus an added Qty of 3 gives one row
                // with Qty 5.
                Items.Where(x => x.UID == jtemp.UID && x.Name == jtemp.Name
                && x.childId == JCItem.childId && x.isChild == JCItem.isChild).
                    FirstOrDefault().Qty += jtemp.Qty;
            }
            else
            {
                Items.Add(jtemp);
            }



            // The item buffer is reset for the next entry: no selection and quantity 1.
            JCItem.Dispose();
            NewUiType = string.Empty;
            JCItem.SelectedItem = null;
            JCItem.Qty = 1;
            OnPropertyChanged(nameof(JCItem));
            OnPropertyChanged(nameof(Qty));
            Items.All(x => x.isEditting = false);
            ViewdataTable();
        }

        /// <summary>
        /// A clicked row becomes SelectItem. When the command is called without a row, the
        /// previously selected field is deleted.
        /// </summary>
        public void BtnDeleteFn(object obj)
        {
            if (obj is JobCardField jc)
            {
                SelectItem = jc;
            }
            if (SelectItem is null) { MessageBox2.GetService().ShowN("Select a job card to delete", "Delete"); return; }
            var selectedField = SelectItem;
            Data.Remove(x => x == selectedField);
            ViewdataTable();
        }

        /// <summary>
        /// Flags the target row as being edited and loads a deep copy into JCField. Edits then stay
        /// off the row until JobCardaddFn replaces it, or btnCancelFn drops them.
        /// </summary>
        public void FormCardEditFn(object obj)
        {
            if (obj is JobCardField jc)
            {
                SelectItem = jc;
            }
            if (SelectItem is null) { MessageBox2.GetService().ShowN("Select a job card to Edit", "Edit"); return; }
            var selectedField = SelectItem;
            foreach (var item in Data)
            {
                item.isEditting = false;
            }
            // The target is matched by reference or by UniqueID, so a field that was replaced with
            // a copy is still found.
            var _editTarget = Data.FirstOrDefault(x =>
                x == selectedField || x.UniqueID == selectedField.UniqueID);
            if (_editTarget != null)
            {
                _editTarget.isEditting = true;
            }
            JCField = selectedField.DeepCopy();
            // Setting NewUiType runs the UiType handler first. The branches below then adjust the
            // panel flags using case-insensitive type names, and also show the option lists that
            // already have entries.
            NewUiType = selectedField.UiType;
            btnSumbitStyle?.Invoke("UpdateButton");
            if (JCField.UiType.Equals("nested combobox", StringComparison.OrdinalIgnoreCase))
            {
                UI.nestedComboMainShow = true;
                UI.optionsNestedShow = JCField.Listitems.Count > 0;
                UI.optionsShow = false;
                LoadNestedParentCombo();
            }
            else if (JCField.UiType.Equals("combobox", StringComparison.OrdinalIgnoreCase))
            {
                UI.datafromShow = true;
                // For example, a combobox with data source "Manual" and two options shows the data
                // source picker, the options input and the option list, and hides the database
                // table picker.
                if (JCField.datafrom.Equals("database", StringComparison.OrdinalIgnoreCase))
                {
                    UI.dbdatasShow = true;
                    UI.SpnlOptionsShow = false;
                    UI.optionsShow = false;
                }
                else
                {
                    UI.dbdatasShow = false;
                    UI.SpnlOptionsShow = true;
                    UI.optionsShow = JCField.Listitems.Count > 0;
                }
            }
            else if (JCField.UiType.Equals("checkbox", StringComparison.OrdinalIgnoreCase) ||
                     JCField.UiType.Equals("radio", StringComparison.OrdinalIgnoreCase))
            {
                UI.SpnlOptionsShow = true;
                UI.optionsShow = JCField.Listitems.Count > 0;
            }
            else
            {
                UI.optionsShow = false;
                UI.optionsNestedShow = false;
            }
        }

        /// <summary>
        /// Commits the JCField buffer to Data, either as a new field or as a replacement for the
        /// row being edited. A null form type returns without a message.
        /// </summary>
        public void JobCardaddFn(object obj)
        {
            if (SelectedFormType == null) { return; }

            if (SelectedFormType.Jobcardtype == "")
            {
                MessageBox2.GetService().Alert("Select any job card type first!", "", MessageType.Notification);
                Focustype?.Invoke();
                return;
            }
            if (JCField.Head == "")
            {
                MessageBox2.GetService().Alert("Heading should not be blank!", "", MessageType.Notification);

                HeadFocus?.Invoke();
                return;
            }
            if (JCField.UiType == "")
            {

                MessageBox2.GetService().Alert("Select any UI Type", "", MessageType.Notification);
                UiTypeFocus?.Invoke();
                return;

            }

            // Only a row flagged as being edited with the same UniqueID is removed, so a plain add
            // just appends. An edited field moves to the end of Data.
            Data.Remove(x => x.isEditting && x.UniqueID == JCField.UniqueID);
            // The copy is stored before the buffer is disposed below. If the order were reversed,
            // the stored field would be blank.
            Data.Add(JCField.DeepCopy());

            foreach (var item in Data)
            {
                item.isEditting = false;
            }

            JCField.Dispose();
            NewUiType = string.Empty;
            UI.Dispose();
            btnSumbitStyle?.Invoke("AddButton");
            ViewdataTable();
        }

        /// <summary>
        /// Edits were made on a copy, so discarding the buffer leaves the row in Data as it was.
        /// </summary>
        public void btnCancelFn(object obj)
        {
            foreach (var item in Data)
            {
                item.isEditting = false;
            }
            JCField.Dispose();
            NewUiType = string.Empty;
            UI.Dispose();
            btnSumbitStyle?.Invoke("AddButton");
            ViewdataTable();
        }

        /// <summary>
        /// Adds an option to a nested combobox. Each option records its parent's name and its
        /// depth.
        /// </summary>
        public void NestedCmbAddFn(object obj)
        {
            if (SelectedFormType.Jobcardtype == "")
            {
                MessageBox2.GetService().Alert("Select any job card type first!", "", MessageType.Notification);
                Focustype?.Invoke();
                return;
            }
            if (JCField.optionTemp.Name == "")
            {
                MessageBox2.GetService().Alert("Option title cannot be empty!", "", MessageType.Notification);
                FocusOption?.Invoke();
                return;
            }
            // An option is a duplicate when its name matches case-insensitively under the same
            // parent. The same name under a different parent is allowed.
            if (JCField.Listitems.Where(x => x.Name.ToLower() == JCField.optionTemp.Name.ToLower() && x.parent == JCField.optionTemp.parent).Count() > 0)
            {
                MessageBox2.GetService().Alert("Option already exist in list", "", MessageType.Notification);
                FocusOption?.Invoke();
                return;
            }

            // The depth is 0 without a parent, and the parent's depth plus 1 otherwise. For
            // example, "Brand" is 0, "Model" under "Brand" is 1, and "Variant" under "Model" is 2.
            // A parent name not found in the list gives 1.
            if (string.IsNullOrWhiteSpace(JCField.optionTemp.parent))
            {
                JCField.optionTemp.level = 0;
            }
            else
            {
                var parent = JCField.Listitems.FirstOrDefault(x => string.Equals(x.Name, JCField.optionTemp.parent, StringComparison.OrdinalIgnoreCase));
                JCField.optionTemp.level = (parent?.level ?? 0) + 1;
            }

            // A shallow copy is stored, so disposing optionTemp does not blank the added option.
            JCField.Listitems.Add(JCField.optionTemp.ShallowCopy());
            JCField.optionTemp.Dispose();
            JCField.options = "";
            UI.optionsNestedShow = true;
            UI.optionsShow = false;
            txtNestedOption?.Invoke();
            // Reloading the parent combo lets the new option be chosen as a parent for the next
            // one.
            LoadNestedParentCombo();

        }

        /// <summary>
        /// Adds a flat option for a combobox, checkbox or radio field. The new option has a name
        /// only, with no parent or level.
        /// </summary>
        public void Option1BtnFn(object obj)
        {
            if (SelectedFormType.Jobcardtype == "")
            {
                MessageBox2.GetService().Alert("Select any job card type first!", "", MessageType.Notification);
                Focustype?.Invoke();
                return;
            }
            if (JCField.options == "")
            {
                MessageBox2.GetService().Alert("Option title cannot be empty!", "", MessageType.Notification);
                FocusOption?.Invoke();
                return;
            }
            if (JCField.Listitems.Where(x => x.Name.ToLower() == JCField.options).Count() > 0)
            {
                MessageBox2.GetService().Alert("Option already exist in list", "", MessageType.Notification);
                FocusOption?.Invoke();
                return;
            }
            JCField.Listitems.Add(new OptionsList
            {
                Name = JCField.options,

            });
            // Shows the flat option list and hides the nested one, then clears the input and
            // refocuses it for the next option.
            UI.optionsShow = true;
            UI.optionsNestedShow = false;
            JCField.options = "";
            FocusOption?.Invoke();
        }

        /// <summary>
        /// Opens the dialog for a new form type. Its callback starts the refresh without awaiting
        /// it, so the dialog callback returns at once.
        /// </summary>
        public void FormTypeADDFn(object obj)
        {
            PelbeVanInvoiceHelper2.GetService().Openjobhead(createdName =>
            {
                _ = RefreshFormTypesAfterCreate(createdName);
            });
        }

        /// <summary>
        /// Reloads the form types and then selects the newly created one. A blank name leaves the
        /// selection unchanged.
        /// </summary>
        private async Task RefreshFormTypesAfterCreate(string createdName)
        {
            await LoadStats();
            if (string.IsNullOrWhiteSpace(createdName))
            {
                return;
            }

            // The match ignores case and surrounding spaces, so a created name of " Service "
            // selects a stored type "service".
            var match = FormsTypes?.FirstOrDefault(f =>
                string.Equals(f.Jobcardtype?.Trim(), createdName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                SelectedFormType = match;
            }
        }

        /// <summary>
        /// Raises change notifications for both collections, so bound grids redraw even when the
        /// collection reference has not changed.
        /// </summary>
        public void ViewdataTable()
        {
            OnPropertyChanged("Data");
            OnPropertyChanged("Items");
        }

        /// <summary>
        /// Rebuilt from the Estimate templates on every get, listing the format names rather than
        /// their file paths.
        /// </summary>
        [JsonIgnore]
        public List<string> JobCardTemplateEstNames
        {
            get
            {
                return JobCardTemplateEst.Select(x => x.fileName).ToList();
            }
        }
        [JsonIgnore]
        public List<string> JobCardTemplateOrderNames
        {
            get
            {
                return JobCardTemplateOrder.Select(x => x.fileName).ToList();
            }
        }
        [JsonIgnore]
        public List<string> JobCardTemplateSaleNames
        {
            get
            {
                return JobCardTemplateSale.Select(x => x.fileName).ToList();
            }
        }

        /// <summary>
        /// Creates the print folder if it is missing, then fills the three template lists, one for
        /// each format kind.
        /// </summary>
        private void LoadJobCardTemplate()
        {
            string printDirectory = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
            if (!Directory.Exists(printDirectory)) Directory.CreateDirectory(printDirectory);

            FillJobCardTemplates(JobCardTemplateEst, cs.BillFormatHelper.JobCardFormatKind.Estimate, printDirectory);
            FillJobCardTemplates(JobCardTemplateOrder, cs.BillFormatHelper.JobCardFormatKind.Order, printDirectory);
            FillJobCardTemplates(JobCardTemplateSale, cs.BillFormatHelper.JobCardFormatKind.Sale, printDirectory);
        }

        /// <summary>
        /// Empties the target list and adds one entry per format name of the given kind.
        /// </summary>
        private static void FillJobCardTemplates(
            ObservableCollection<PrintTemplate> target,
            cs.BillFormatHelper.JobCardFormatKind kind,
            string printDirectory)
        {
            target.Clear();
            var names = cs.BillFormatHelper.JobCardFormats(kind);
            foreach (string name in names)
            {
                // A name already ending in .json is used as the file name. Otherwise spaces become
                // underscores and .json is appended, so "Job Card A4" gives "Job_Card_A4.json".
                string baseName = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    ? name
                    : name.Replace(" ", "_") + ".json";
                string file = Path.Combine(printDirectory, baseName);
                // The entry keeps the original name for display. The modified text is the file's
                // last write time on a 12-hour clock with an AM/PM marker, or empty when the file
                // does not exist.
                target.Add(new PrintTemplate()
                {
                    path = file,
                    fileName = name,
                    modified = File.Exists(file) ? File.GetLastWriteTime(file).ToString("yyyy-MM-dd hh:mm tt") : "",
                });
            }
        }


        /// <summary>
        /// The values are compared case-insensitively with JCField.datafrom to decide between the
        /// database table picker and manual options.
        /// </summary>
        public List<StringContentStringValueModel> DataFromSources
        {
            get
            {
                return new List<StringContentStringValueModel>
                {
                    new StringContentStringValueModel { Content = "Manual", Value = "Manual" },
                    new StringContentStringValueModel { Content = "Database", Value = "Database" }

                };

            }
        }

        public List<StringContentStringValueModel> DBTableSources
        {
            get
            {
                return new List<StringContentStringValueModel>
                {
                    new StringContentStringValueModel { Content = "Supplier", Value = "Supplier" },
                    new StringContentStringValueModel { Content = "Customer", Value = "Customer" },
                    new StringContentStringValueModel { Content = "Staff", Value = "Staff" }

                };

            }
        }

        /// <summary>
        /// Each get returns a new list. The values are the exact strings the UiType handler tests,
        /// so renaming one would stop its panels from showing. Text, Date, File Upload and Time
        /// need no extra panel.
        /// </summary>
        public List<StringContentStringValueModel> UiTypesList
        {
            get
            {
                return new List<StringContentStringValueModel>
                {
                    new StringContentStringValueModel { Content = "Text", Value = "Text" },
                    new StringContentStringValueModel { Content = "ComboBox", Value = "ComboBox" },
                    new StringContentStringValueModel { Content = "Nested ComboBox", Value = "Nested ComboBox" },
                    new StringContentStringValueModel { Content = "Date", Value = "Date" },
                    new StringContentStringValueModel { Content = "CheckBox", Value = "CheckBox" },
                    new StringContentStringValueModel { Content = "File Upload", Value = "File Upload" },
                    new StringContentStringValueModel { Content = "Radio", Value = "Radio" },
                    new StringContentStringValueModel { Content = "Time", Value = "Time" },
                    new StringContentStringValueModel { Content = "Lock Pattern", Value = "Lock Pattern" }
                };
            }
        }

        private string _newUiType = string.Empty;
        /// <summary>
        /// The setter has no equality check, so every assignment also rewrites JCField.UiType and
        /// re-evaluates the panels.
        /// </summary>
        public string NewUiType
        {
            get => _newUiType;
            set
            {
                _newUiType = value;
                OnNewUiTypeChnaged();
            }
        }
        /// <summary>
        /// First hides every type-specific panel, then shows those the new type needs. An empty
        /// type returns with all of them hidden.
        /// </summary>
        private void OnNewUiTypeChnaged()
        {
            OnPropertyChanged(nameof(NewUiType));
            JCField.UiType = NewUiType;
            UI.datafromShow = false;
            UI.SpnlOptionsShow = false;
            UI.dbdatasShow = false;
            UI.nestedComboMainShow = false;
            UI.lockGridShow = false;
            if (string.IsNullOrEmpty(NewUiType)) { return; }
            // For a ComboBox, a data source other than database or manual shows only the data
            // source picker.
            if (NewUiType == "ComboBox")
            {
                UI.datafromShow = true;
                if (JCField.datafrom.Equals("database", StringComparison.OrdinalIgnoreCase))
                {
                    UI.dbdatasShow = true;
                }
                else if (JCField.datafrom.Equals("manual", StringComparison.OrdinalIgnoreCase))
                {
                    UI.SpnlOptionsShow = true;
                }
            }
            else if (NewUiType == "Nested ComboBox")
            {
                UI.nestedComboMainShow = true;
                LoadNestedParentCombo();
            }
            else if (NewUiType == "CheckBox" || NewUiType == "Radio")
            {
                UI.SpnlOptionsShow = true;
            }
            else if (NewUiType == "Lock Pattern")
            {
                UI.lockGridShow = true;
                RefreshLockGrids();
            }
        }

        /// <summary>
        /// These checkboxes have no backing field. Each one is true exactly when JCField.Listitems
        /// holds the option named for its grid size.
        /// </summary>
        public bool LockGrid3
        {
            get => HasLockGrid(3);
            set => SetLockGrid(3, value);
        }

        public bool LockGrid4
        {
            get => HasLockGrid(4);
            set => SetLockGrid(4, value);
        }

        public bool LockGrid5
        {
            get => HasLockGrid(5);
            set => SetLockGrid(5, value);
        }

        /// <summary>
        /// A null option list counts as no grid selected. Names are matched case-insensitively.
        /// </summary>
        private bool HasLockGrid(int grid)
        {
            var list = JCField.Listitems;
            if (list == null) return false;
            var name = Helper.LockPatternHelper.GridOptionName(grid);
            return list.Any(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns early when the grid is already in the requested state, so no duplicate option is
        /// added. Turning a grid off removes every case-insensitive match, using a snapshot so the
        /// list is not changed while it is being enumerated.
        /// </summary>
        private void SetLockGrid(int grid, bool on)
        {
            if (HasLockGrid(grid) == on) return;
            var name = Helper.LockPatternHelper.GridOptionName(grid);
            if (on)
            {
                JCField.Listitems.Add(new OptionsList { Name = name });
            }
            else
            {
                foreach (var existing in JCField.Listitems.Where(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    JCField.Listitems.Remove(existing);
                }
            }
            RefreshLockGrids();
        }

        /// <summary>
        /// Raises changes for all three grid checkboxes, so they are reread from the option list.
        /// </summary>
        private void RefreshLockGrids()
        {
            OnPropertyChanged(nameof(LockGrid3));
            OnPropertyChanged(nameof(LockGrid4));
            OnPropertyChanged(nameof(LockGrid5));
        }
    

        /// <summary>
        /// Converts the value with Convert.ToString, treats a null result as empty, and escapes it
        /// with MySqlHelper for use inside a quoted SQL literal.
        /// </summary>
        private static string SqlText(object value)
        {
            return MySql.Data.MySqlClient.MySqlHelper.EscapeString(Convert.ToString(value) ?? "");
        }
}
}
