using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        /// <summary>
        /// A sub category shown under a main category on the restaurant browse screen: its name,
        /// whether it is the one selected, and the items loaded for it page by page.
        /// </summary>
        public class catDetails : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private string _catName = "";
            public string catName { get { return _catName; } set { if (_catName == value) { return; } _catName = value; OnPropertyChanged(nameof(catName)); } }

            private bool _isSelected;
            public bool isSelected { get { return _isSelected; } set { if (_isSelected == value) { return; } _isSelected = value; OnPropertyChanged(nameof(isSelected)); } }

            /// <summary>The items of this sub category (the restaurant screen's plain list).</summary>
            private List<ItemsMain>? _itemList;
            public List<ItemsMain>? ItemList { get { return _itemList; } set { _itemList = value; OnPropertyChanged(nameof(ItemList)); } }

            /// <summary>The items loaded so far by the progressive browse.</summary>
            public ObservableCollection<ItemsMain> RestItemCollection { get; } = new();

            /// <summary>How many items the sub category holds in all, for the load-more button.</summary>
            private int _restItemTotalCount;
            public int RestItemTotalCount { get { return _restItemTotalCount; } set { if (_restItemTotalCount == value) { return; } _restItemTotalCount = value; OnPropertyChanged(nameof(RestItemTotalCount)); } }

            /// <summary>Loads the next page of this sub category; set on each click.</summary>
            private ICommand? _loadMoreCommand;
            public ICommand? LoadMoreCommand { get { return _loadMoreCommand; } set { _loadMoreCommand = value; OnPropertyChanged(nameof(LoadMoreCommand)); } }
        }
    }
}
