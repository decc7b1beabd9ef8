using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models;

/// <summary>
/// One field of a customer register card (text, date, combo box, check box, radio ...).
/// <see cref="val"/> holds what was entered; a combo box takes its choices from
/// <see cref="Listitems"/> ("Manual") or from a table named by <see cref="dbdatas"/> ("Database").
/// </summary>
public partial class CustRegFields : ObservableObject
{
    private string _head = "";
    private string _uiType = "";
    private string _datafrom = "";
    private string _dbdatas = "";
    private string _options = "";
    private string _val = "";

    public string Head { get => _head; set => SetProperty(ref _head, value ?? ""); }
    public string UiType { get => _uiType; set => SetProperty(ref _uiType, value ?? ""); }
    /// <summary>"Database" when the choices come from a table, "Manual" for the fixed options.</summary>
    public string datafrom { get => _datafrom; set => SetProperty(ref _datafrom, value ?? ""); }
    /// <summary>The table the choices come from: Supplier, Customer or Staff.</summary>
    public string dbdatas { get => _dbdatas; set => SetProperty(ref _dbdatas, value ?? ""); }
    /// <summary>The option being typed in before it is added to <see cref="Listitems"/>.</summary>
    public string options { get => _options; set => SetProperty(ref _options, value ?? ""); }
    public bool isEditting { get; set; }
    public string val { get => _val; set => SetProperty(ref _val, value ?? ""); }
    public ObservableCollection<OptionsList> Listitems { get; set; } = new();
    /// <summary>The rows of a database list, loaded when the card is opened (not stored).</summary>
    [Newtonsoft.Json.JsonIgnore]
    public ObservableCollection<OptionsList> ListitemsIgnore { get; set; } = new();

    /// <summary>An independent copy: the option lists are copied item by item.</summary>
    public CustRegFields DeepCopy()
    {
        var copy = new CustRegFields
        {
            Head = Head, UiType = UiType, datafrom = datafrom, dbdatas = dbdatas, options = options,
            isEditting = isEditting, val = val,
            ListitemsIgnore = new ObservableCollection<OptionsList>(ListitemsIgnore),
        };
        foreach (var o in Listitems)
            copy.Listitems.Add(new OptionsList { id = o.id, Name = o.Name, parent = o.parent, level = o.level, val = o.val });
        return copy;
    }

    /// <summary>Clears the editor for the next field.</summary>
    public void Dispose()
    {
        Head = ""; UiType = ""; datafrom = ""; dbdatas = ""; options = ""; val = "";
        isEditting = false;
        Listitems.Clear();
        ListitemsIgnore.Clear();
    }
}
