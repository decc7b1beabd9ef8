/*
 * Lists service-type items from the shared store in ItemsModel._itemList, filtered by a category
 * and a free-text search, and offers add, edit and disable actions for them. The Category and
 * Search setters only raise notifications. ItemLists and Catlist are recomputed from the store
 * each time a binding reads them, so nothing is cached here. Each action ends by awaiting
 * SearchOnload, which reloads the store through RefreshListAsync and then notifies ItemLists and
 * Catlist so the view reads both again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Input;
using ZendeRix.Models;
using System.ComponentModel.DataAnnotations;
using ZendeRix.cs;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Services
{
    public class ServicesListVM:ObservableObject
    {
        private string _category;
        private ItemsMain _selecteditem;
        private string _Search = string.Empty;
        public ServicesListVM() 
        {
             // The load is started without being awaited, so the constructor sets Category before
             // any items arrive. The notifications at the end of RefreshListAsync refresh the list
             // once loading finishes.
             SearchOnload();
            // _category starts as null, so this assignment always passes the equality check and
            // raises the first ItemLists notification.
            Category = "All";
        }
        public string Category
        {
            get => _category;
            set
            {
                if (_category == value)
                {
                    return;
                }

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
                if (_Search == value)
                {
                    return;
                }

                _Search = value;
                OnPropertyChanged(nameof(Search));
                OnPropertyChanged(nameof(ItemLists));
            }
        }

        /// <summary>
        /// Built as "All" followed by the distinct, non-empty categories in the store, sorted. For
        /// categories Repair, empty, Audit, Repair the result is All, Audit, Repair.
        /// </summary>
        public IList<string> Catlist
        {
            get
            {
               return new List<string>()
                {
                    "All"
                }.Concat(ItemsModel._itemList.ItemList.Where(x => !String.IsNullOrEmpty(x.Category))
                    .Select(x => x.Category).Distinct().OrderBy(x => x).ToList()
                ).ToList();
            }
        }
        public ItemsMain SelectedItem
        {
            get => _selecteditem;
            set 
            {
                if (_selecteditem== value)
                {
                    return;
                }

                _selecteditem = value;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }
        /// <summary>
        /// Returns a deferred LINQ query, so the filter runs against the store each time the view
        /// enumerates it. Both branches keep only items whose porc passes IsServiceType and whose v
        /// is not "dis". They also require Category to match unless Category is "All".
        /// </summary>
        public IEnumerable<ItemsMain> ItemLists
        {
            get
            {
                // Whitespace-only text counts as no search. Otherwise Name and code match on a
                // case-insensitive substring, but uidx must equal the text exactly, so "ab" finds
                // the name "Lab Test" but only the uidx "ab".
                if (!string.IsNullOrWhiteSpace(Search))
                {
                    return Models.ItemsModel._itemList.ItemList.Where(x =>
                        Constants.ItemsTypeHelper.IsServiceType(x.porc) &&
                        x.v != "dis" &&
                        (Category == "All" || x.Category == Category) &&
                        (
                            x.Name.Contains(Search, StringComparison.OrdinalIgnoreCase) ||
                            x.uidx == Search ||
                            x.code.Contains(Search, StringComparison.OrdinalIgnoreCase)
                        )
                    );
                }
                else
                {
                    return Models.ItemsModel._itemList.ItemList.Where(x =>
                        Constants.ItemsTypeHelper.IsServiceType(x.porc) &&
                        x.v != "dis" &&
                        (Category == "All" || x.Category == Category)
                    );
                }
            }
        }

        /// <summary>
        /// Each command getter builds a new command object on every read.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand ServiceAddBtn
        {
            get { return new RelayCommandAsync(async _ => await ServiceAddClick()); }
        }
        [JsonIgnore]
        public IAsyncCommand SearchAsyncBtn
        {
            get { return new RelayCommandAsync(async _ => await SearchOnload()); }
        }
        [JsonIgnore]
        public ICommand ServiceEditBtn
        {
            get { return new RelayCommand<ItemsMain>(ServiceEdit); }
        }

        [JsonIgnore]
        public ICommand ServiceDisableBtn
        {
            get { return new RelayCommand<ItemsMain>(ServiceDisable); }
        }

        [JsonIgnore]
        public ICommand MouseBtn
        {
            get
            {
                return new RelayCommand<object>(MouseClick);
            }
        }
        private void MouseClick(object obj)
        {
            // Opens the editor for the current selection only, and unlike ServiceEdit it does not
            // refresh the list afterwards.
            if (SelectedItem == null)
            {
                return;
            }
            string item = SelectedItem.UID.ToString();
            PelbeVanItemHelper2.GetService().OpenEditItem(item);
            
        }
        /// <summary>
        /// This handler is async void, so the try/catch is where failures surface; an exception is
        /// shown in a message box instead of reaching the command.
        /// </summary>
        private async void ServiceDisable(ItemsMain obj)
        {
            try
            {

                if (obj == null)
                {
                    return;
                }
                // The disable call runs on a copy from ShallowCopy(true), not on the bound row.
                // The list is then rebuilt from the reloaded store.
                var copy = obj.ShallowCopy(true);
                await copy.DisableItem();
                await SearchOnload();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        private async void ServiceEdit(ItemsMain obj)
        {
            try
            {
                if (obj == null)
                {
                    return;
                }
                string item = obj.UID.ToString();
                PelbeVanItemHelper2.GetService().OpenEditItem(item);
                // Runs after OpenEditItem returns and reloads the store so edits show in the list.
                await SearchOnload();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        private async Task ServiceAddClick()
        {
            // The editor receives the enum member name of ItemsType.service as a string. There is
            // no try/catch here, so failures go to the async command.
            string srv = ZendeRix.Constants.ItemsType.service.ToString();
            PelbeVanMainHelper2.GetService().NewItemShown(srv);
            await SearchOnload();
        }

        public async Task RefreshListAsync()
        {
            await PelbeVanItemHelper.LoadItems();
            // Catlist may gain or lose categories after the reload, and ItemLists must query the
            // new store contents.
            OnPropertyChanged(nameof(ItemLists));
            OnPropertyChanged(nameof(Catlist));
        }

        private async Task SearchOnload()
        {
            await RefreshListAsync();
        }
    }
}
