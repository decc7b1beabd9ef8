/*
 * Lists package items from the shared item list, with category and text filters, and starts the
 * add, edit and disable actions. ItemLists and Catlist are recomputed from ItemsModel._itemList on
 * every read, so the setters and SearchOnload raise change notices for them instead of storing
 * results. The add, edit and disable actions each end by reloading the shared items, which raises
 * those notices again.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Text.Json;
using ZendeRix.Constants;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Services
{
    public class PackageListVM : ObservableObject
    {
        #region `Fields`

        private string _category;
        private ItemsMain _selecteditem;
        private string _Search = string.Empty;

        #endregion

        /// <summary>
        /// Category is set through its setter, which also raises ItemLists.
        /// </summary>
        public PackageListVM()
        {
            OnPropertyChanged(nameof(Catlist));
            Category = "All";
        }

        #region `Properties`

        /// <summary>
        /// Changing the category or the search text raises ItemLists again, because that list
        /// depends on both.
        /// </summary>
        public string Category
        {
            get => _category;
            set
            {
                if (_category == value) return;
                _category = value;
                OnPropertyChanged(nameof(Category));
                OnPropertyChanged(nameof(ItemLists));
            }
        }

        public string Search
        {
            get => _Search;
            set
            {
                if (_Search == value) return;
                _Search = value;
                OnPropertyChanged(nameof(Search));
                OnPropertyChanged(nameof(ItemLists));
            }
        }

        /// <summary>
        /// All always comes first, followed in sorted order by the distinct non-empty categories of
        /// every item, not only packages.
        /// </summary>
        public IList<string> Catlist =>
                    new List<string> { "All" }
                     .Concat(ItemsModel._itemList.ItemList
                                   .Where(x => !string.IsNullOrEmpty(x.Category))
                                   .Select(x => x.Category)
                                   .Distinct()
                                   .OrderBy(x => x))
                                   .ToList();

        public ItemsMain SelectedItem
        {
            get => _selecteditem;
            set
            {
                if (_selecteditem == value) return;
                _selecteditem = value;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }

        /// <summary>
        /// Keeps package items whose v is not dis and whose category matches, unless All is chosen.
        /// A search also requires a case-insensitive substring match on the name or code, or an
        /// exact uidx match.
        /// </summary>
        public IEnumerable<ItemsMain> ItemLists =>
    string.IsNullOrWhiteSpace(Search)
        ? ItemsModel._itemList.ItemList
            .Where(x => x.porc == ItemsType.package
                     && x.v != "dis"
                     && (Category == "All" || x.Category == Category))
        : ItemsModel._itemList.ItemList
            .Where(x => x.porc == ItemsType.package
                     && x.v != "dis"
                     && (Category == "All" || x.Category == Category)
                     && (x.Name.Contains(Search, StringComparison.OrdinalIgnoreCase)
                         || x.uidx == Search
                         || x.code.Contains(Search, StringComparison.OrdinalIgnoreCase)));

        #endregion

        #region `ICommand`

        [System.Text.Json.Serialization.JsonIgnore]
        public IAsyncCommand PackageAddBtn { get => new RelayCommandAsync(async _ => await PackageAddClick()); }

        [System.Text.Json.Serialization.JsonIgnore]
        public IAsyncCommand SearchAsyncBtn { get => new RelayCommandAsync(async _ => await SearchOnload()); }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand PackageEditBtn { get => new RelayCommand<ItemsMain>(PackageEdit); }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand PackageDisableBtn { get => new RelayCommand<ItemsMain>(PackageDisable); }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand MouseBtn { get => new RelayCommand<object>(MouseClick); }

        #endregion

        #region `Methods`

        /// <summary>
        /// Opens the editor for SelectedItem and ignores the command parameter, so nothing happens
        /// when no row is selected.
        /// </summary>
        private void MouseClick(object obj)
        {
            if (SelectedItem != null)
            {
                string saveCash = SelectedItem.UID.ToString();
                PelbeVanItemHelper2.GetService().OpenEditItem(saveCash);
            }
        }

        /// <summary>
        /// Disables a shallow copy of the item and then reloads; any error from either step is
        /// shown as a message.
        /// </summary>
        private async void PackageDisable(ItemsMain obj)
        {
            try
            {
                if (obj == null) return;
                await obj.ShallowCopy(true).DisableItem();
                await SearchOnload();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Opens the item editor by UID and then reloads the list.
        /// </summary>
        private async void PackageEdit(ItemsMain obj)
        {
            if (obj == null) return;
            {
                string saveCash = obj.UID.ToString();
                PelbeVanItemHelper2.GetService().OpenEditItem(saveCash);
                await SearchOnload();
            }
        }
        /// <summary>
        /// Opens the new-item screen with the package type and then reloads.
        /// </summary>
        private async Task PackageAddClick()
        {
            string package = ItemsType.package.ToString();
            PelbeVanMainHelper2.GetService().NewItemShown(package);
            await SearchOnload();
        }

        /// <summary>
        /// Reloads the shared item list, then re-raises change notices so bindings re-read the
        /// computed lists.
        /// </summary>
        private async Task SearchOnload()
        {
            await PelbeVanItemHelper.LoadItems();
            OnPropertyChanged(nameof(ItemLists));
            OnPropertyChanged(nameof(Catlist));
        }
        #endregion
    }
}
