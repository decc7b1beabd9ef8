/*
 * Exposes two lazily created objects, the current item and the main model, and raises change
 * notifications when either is replaced. Bound commands act on them: one loads items through the
 * helper, one disposes the current item, and one copies the selected item into the model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using static ZendeRix.Models.UIModel;
using System.Windows;
using System.Windows.Input;

namespace ZendeRix.VM.More
{
    public class WooItemsVM : ObservableObject
    {
        public string mode = "Blue";
        public string onlineURL = "";
        public string salestable = "sales_items";

        private onlineitems? _mainitem;
        public onlineitems mainitem
        {
            // Created on first read, so commands and bindings reading mainitem never get null.
            get => _mainitem ??= new onlineitems();
            set
            {
                // Only a different instance raises notification.
                if (_mainitem == value) return;
                _mainitem = value;
                OnPropertyChanged(nameof(mainitem));
            }
        }

        private AllMainOnlineModel? _mainModel;
        public  AllMainOnlineModel mainModel
        {
            get => _mainModel ??= new AllMainOnlineModel();
            set
            {
                if (_mainModel == value) return;
                _mainModel = value;
                OnPropertyChanged(nameof(mainModel));
            }
        }

        public static int cx;

        public WooItemsVM()
        {
        }

        public string[] WooSettings;

        /// <summary>
        /// Each read builds a new command; the search runs on the command parameter, not on
        /// mainModel.
        /// </summary>
        public ICommand loaditemsBtn => new RelayCommand<AllMainOnlineModel>(loaditemsClick, null);
        private async void loaditemsClick(AllMainOnlineModel obj)
        {
            await PelbeVanOnlineItemHelper.LoadWooItemSearch(obj);
        }

        public ICommand ClearBtn => new RelayCommand(ClearClick, null);
        private void ClearClick(object obj)
        {
            // Disposes in place; the field still holds the same instance afterwards.
            mainitem.Dispose();
        }

        public ICommand mouseleftBtn => new RelayCommand(mouseleftClick, null);
        private void mouseleftClick(object obj)
        {
            // With nothing selected the model's temporary item is left unchanged.
            if (mainitem.selectedItem == null) return;
            mainModel.oitemsTemp = mainitem.selectedItem.ShallowCopy();
        }


    }
}
