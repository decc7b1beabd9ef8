using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    // A node in the location tree.

    public sealed class LocationTreeNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only by the Name, Kind, IsExpanded and IsSelected setters.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>0 = the synthetic "Main Stock" root.</summary>
        public int Id { get; init; }

        public bool IsMainStock { get; init; }

        /// <summary>
        /// Parent is fixed at construction, so Depth and Path are recomputed on each read by
        /// walking up the chain.
        /// </summary>
        public LocationTreeNode? Parent { get; init; }

        public ObservableCollection<LocationTreeNode> Children { get; } = [];

        private string _name = "";
        public string Name
        {
            get => _name;
            // Path also depends on Name, so both are raised. Children's Path isn't raised.
            set { if (_name == value) return; _name = value; OnPropertyChanged(); OnPropertyChanged(nameof(Path)); }
        }

        /// <summary>Free text ("Rack", "Shelf", "Bin"), never enforced against the tree depth.</summary>
        private string _kind = "";
        public string Kind
        {
            get => _kind;
            set { if (_kind == value) return; _kind = value; OnPropertyChanged(); }
        }

        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            set { if (_isExpanded == value) return; _isExpanded = value; OnPropertyChanged(); }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(); }
        }

        /// <summary>0 for a root node, 1 for its direct children, and so on.</summary>
        public int Depth => Parent == null ? 0 : Parent.Depth + 1;

        public bool IsRoot => Parent == null;

        /// <summary>
        /// The names from the root down to this node, joined by <see cref="LocationTreeStore.PathSeparator"/>.
        /// </summary>
        public string Path => Parent == null ? Name : Parent.Path + LocationTreeStore.PathSeparator + Name;

        /// <summary>
        /// "LC_12" for 12, "" for Main Stock.
        /// </summary>
        public string StockLocationId => IsMainStock ? "" : "LC_" + Id;

        /// <summary><c>parent_id</c> for rows added under this node - 0 for under Main Stock, since that node
        /// isn't a real row.</summary>
        public int ParentIdForChild => IsMainStock ? LocationTreeStore.UnderMainStock : Id;

        /// <summary>
        /// Writes the location id, name and path onto the batch.
        /// </summary>
        public void ApplyTo(BatchDetails batch)
        {
            // Rack gets the full path, such as "Main Stock › Area A › Rack 3", not just the node's
            // own name.
            batch.LocationId = StockLocationId;
            batch.Location = Name;
            batch.Rack = Path;
        }
    }
}
