using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace ZendeRix.Models;

/// <summary>
/// One field of a job-card template (text, combo box, check box, radio, nested combo box ...).
/// <see cref="val"/> holds what was entered; for check boxes, radios and nested combos it is the
/// comma-separated names of the selected <see cref="Listitems"/>.
/// </summary>
public partial class JobCardField : ObservableObject
{
    private string _val = "";

    public string UniqueID { get; set; } = "";
    public string Head { get; set; } = "";
    public string UiType { get; set; } = "";
    /// <summary>"Database" when the choices come from a table, else the fixed options.</summary>
    public string datafrom { get; set; } = "";
    /// <summary>The table the choices come from: Supplier, Customer or Staff.</summary>
    public string dbdatas { get; set; } = "";
    public string options { get; set; } = "";
    public bool isEditting { get; set; }
    public string val { get => _val; set => SetProperty(ref _val, value ?? ""); }
    public ObservableCollection<OptionsList> Listitems { get; set; } = new();
    /// <summary>The rows of a database list, loaded when the card is opened (not stored).</summary>
    [Newtonsoft.Json.JsonIgnore]
    public ObservableCollection<OptionsList> ListitemsIgnore { get; set; } = new();

    /// <summary>Marks the options named in <see cref="val"/> as selected again after a load.</summary>
    public void RestoreSelectedOptions()
    {
        if (Listitems == null || Listitems.Count == 0) return;
        var names = (val ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (names.Count == 0) return;
        foreach (var o in Listitems)
            o.val = names.Contains(o.Name ?? "");
    }

    /// <summary>The nested combo box option being entered (name and parent) before it is added to Listitems.</summary>
    [JsonIgnore] public OptionsList optionTemp { get; set; } = new();

    /// <summary>A copy with its own option lists, so editing the copy leaves this field unchanged.</summary>
    public JobCardField DeepCopy()
    {
        var copy = (JobCardField)MemberwiseClone();
        copy.Listitems = new ObservableCollection<OptionsList>((Listitems ?? new()).Select(x => x.ShallowCopy()));
        copy.ListitemsIgnore = new ObservableCollection<OptionsList>((ListitemsIgnore ?? new()).Select(x => x.ShallowCopy()));
        copy.optionTemp = (optionTemp ?? new OptionsList()).ShallowCopy();
        return copy;
    }

    /// <summary>Clears the field for the next entry; a new UniqueID is given to it.</summary>
    public void Dispose()
    {
        UniqueID = Guid.NewGuid().ToString("N");
        Head = "";
        UiType = "";
        datafrom = "";
        dbdatas = "";
        options = "";
        isEditting = false;
        val = "";
        Listitems = new ObservableCollection<OptionsList>();
        ListitemsIgnore = new ObservableCollection<OptionsList>();
        optionTemp = new OptionsList();
        OnPropertyChanged(string.Empty);
    }
}
