using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace ZendeRix.Models;

public partial class JobCardField
{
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
