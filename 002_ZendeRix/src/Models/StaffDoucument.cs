using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>A staff document type (Passport, Visa ...), stored in `pelbevan_pref` mode 'StaffDocumentType'.</summary>
    public partial class StaffDoucument : ObservableObject
    {
        [ObservableProperty] public partial string idx { get; set; } = "";
        [ObservableProperty] public partial string DocumentType { get; set; } = "";
        /// <summary>True while an existing type is being edited.</summary>
        [ObservableProperty] public partial bool editing { get; set; }

        public StaffDoucument ShallowCopy() => (StaffDoucument)MemberwiseClone();
    }
}
