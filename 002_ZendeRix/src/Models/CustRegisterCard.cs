using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models;

/// <summary>
/// A customer register card type, stored as `moredetails` of its pelbevan_pref row (mode
/// CustomerReg): its name and its fields. <see cref="regFields"/> is the field being edited or
/// printed.
/// </summary>
public partial class CustRegisterCard : ObservableObject, IDisposable
{
    private CustRegFields _regFields = new();

    /// <summary>The pelbevan_pref row id ("" for a new card).</summary>
    public string Idx { get; set; } = "";
    public string CustRegType { get; set; } = "";
    public ObservableCollection<CustRegFields> RegFieldList { get; set; } = new();

    [Newtonsoft.Json.JsonIgnore]
    public CustRegFields regFields
    {
        get => _regFields;
        set => SetProperty(ref _regFields, value ?? new());
    }

    public void Dispose()
    {
        Idx = "";
        CustRegType = "";
        RegFieldList.Clear();
        regFields.Dispose();
    }
}
