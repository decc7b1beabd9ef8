using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// A cost centre (a `cost_centres` row): its id, name (CostCent), description, parent and status
    /// ("active", "hidden" = kept for old entries but not offered, "disabled"), with its child
    /// centres once the tree is built (CostCentreList).
    /// </summary>
    public partial class Costcentre : ObservableObject
    {
        /// <summary>The centre's id (`cost_centres`.`id`).</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(id))]
        public partial string idx { get; set; } = "";

        /// <summary>The same id as idx, under the name some lists filter by.</summary>
        [JsonIgnore]
        public string id
        {
            get => idx;
            set => idx = value;
        }

        /// <summary>The centre's name.</summary>
        [ObservableProperty]
        public partial string CostCent { get; set; } = "";

        [ObservableProperty]
        public partial string Description { get; set; } = "";

        /// <summary>The parent centre's id; "" for a top-level centre.</summary>
        [ObservableProperty]
        public partial string ParentId { get; set; } = "";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsActive), nameof(IsDisabled))]
        public partial string Status { get; set; } = "active";

        [JsonIgnore]
        public bool IsActive => string.IsNullOrEmpty(Status) || Status.Equals("active", StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool IsDisabled => string.Equals(Status, "disabled", StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public ObservableCollection<Costcentre> Children { get; set; } = new();

        /// <summary>Set when the centre is opened to be edited rather than added.</summary>
        [JsonIgnore]
        public bool editing { get; set; }

        public Costcentre ShallowCopy() => (Costcentre)MemberwiseClone();

        public override string ToString() => CostCent;
    }
}
