using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// Which panels of the job card type editor are shown: the source pickers of a combo box
    /// field, its option lists, the nested combo box panels and the lock pattern grids.
    /// </summary>
    public partial class JobCardTypeUI : ObservableObject
    {
        [ObservableProperty] public partial bool datafromShow { get; set; }
        [ObservableProperty] public partial bool dbdatasShow { get; set; }
        [ObservableProperty] public partial bool DescriptionShow { get; set; }
        [ObservableProperty] public partial bool SpnlOptionsShow { get; set; }
        [ObservableProperty] public partial bool optionsShow { get; set; }
        [ObservableProperty] public partial bool optionsNestedShow { get; set; }
        [ObservableProperty] public partial bool nestedComboMainShow { get; set; }
        [ObservableProperty] public partial bool NestedParentShow { get; set; }
        [ObservableProperty] public partial bool lockGridShow { get; set; }

        /// <summary>Hides every panel.</summary>
        public void Dispose()
        {
            datafromShow = false;
            dbdatasShow = false;
            DescriptionShow = false;
            SpnlOptionsShow = false;
            optionsShow = false;
            optionsNestedShow = false;
            nestedComboMainShow = false;
            NestedParentShow = false;
            lockGridShow = false;
        }
    }
}
