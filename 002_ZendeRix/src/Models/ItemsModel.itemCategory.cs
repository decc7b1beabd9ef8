using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        /// <summary>
        /// A department tile of the restaurant POS menu (ItemsModel._itemCategory.Data): the
        /// department (details), its main categories (SubCat), and the items shown when it or one
        /// of its mains is opened. Two tiles are the same when they name the same department, so
        /// a tile can be removed from the menu by its name.
        /// </summary>
        public class itemCategory : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private string _category = "";
            private IEnumerable<ItemsMain>? _itemList;

            /// <summary>The tile's position in the menu.</summary>
            public int Index { get; set; }
            public int NavIndex { get; set; }

            /// <summary>The department name; the tile's details carry the same name.</summary>
            public string Category
            {
                get => _category;
                set { _category = value ?? ""; details.catName = _category; OnPropertyChanged(); }
            }

            /// <summary>The main category when the tile stands for one (null for a department tile).</summary>
            public string? MainCategory { get; set; }
            public bool IsMain { get; set; }
            public bool Active { get; set; }

            /// <summary>The department as the menu shows it (its name and whether it is selected).</summary>
            public catDetails details { get; set; } = new();

            /// <summary>The department's main categories, in menu order.</summary>
            public ObservableCollection<catDetails> SubCat { get; set; } = new();

            /// <summary>The items of the department shown in the restaurant menu, read page by page.</summary>
            public ObservableCollection<ItemsMain> RestItemCollection { get; } = new();

            /// <summary>The department's own items (those with no main category).</summary>
            public IEnumerable<ItemsMain>? ItemList
            {
                get => _itemList;
                set { _itemList = value; OnPropertyChanged(); }
            }

            public override bool Equals(object? obj)
                => obj is itemCategory other && string.Equals(Category, other.Category, StringComparison.OrdinalIgnoreCase);

            public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Category ?? "");
        }
    }
}
