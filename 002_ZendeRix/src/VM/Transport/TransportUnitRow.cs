/*
 * Observable row for a transport unit that holds a name, a kind and a factor, and derives a hint
 * for the factor from the kind.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ZendeRix.cs;
using MySql.Data.MySqlClient;

namespace ZendeRix.VM.Transport;

public partial class TransportUnitRow : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _kind = "Weight";
    [ObservableProperty] private double _factor = 1;
    public string FactorHint => Kind switch
    {
        "Weight" => "kg in one",
        "Volume" => "m³ in one",
        _ => "no conversion"
    };
    /// <summary>
    /// FactorHint depends on Kind, so it is re-announced here; without this, bound views would keep
    /// showing the old hint.
    /// </summary>
    partial void OnKindChanged(string value) => OnPropertyChanged(nameof(FactorHint));
}
