using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.More;

/// <summary>
/// Sets the home currency (pelbevan_pref mode 'Currency'): the currency picked from the world
/// catalogue and which of its notes and coins are counted at closing.
/// </summary>
public partial class SetCurrencyVM : ObservableObject
{
    public SetCurrencyVM()
    {
        var current = PelbevanPref._runtime._CurrencyList;
        Currencies = current.Currencies;
        SelectedCurrency = Currencies.FirstOrDefault(c => string.Equals(c.ISO, current.ISO, StringComparison.OrdinalIgnoreCase)
                                                          && string.Equals(c.Symbol, current.Symbol, StringComparison.Ordinal))
                           ?? Currencies.FirstOrDefault(c => string.Equals(c.ISO, current.ISO, StringComparison.OrdinalIgnoreCase));
        Denominations = new ObservableCollection<CurrencyDenominationSingle>(current.CurrencySet.Select(d => d.ShallowCopy()));
    }

    /// <summary>Every currency of the world to choose from.</summary>
    public IReadOnlyList<Currency> Currencies { get; }

    [ObservableProperty] public partial Currency? SelectedCurrency { get; set; }

    /// <summary>The notes and coins; a ticked one (bill) is counted at closing.</summary>
    public ObservableCollection<CurrencyDenominationSingle> Denominations { get; }

    /// <summary>The denomination last ticked or unticked in the list.</summary>
    [ObservableProperty] public partial CurrencyDenominationSingle? SelectedDenomination { get; set; }

    [JsonIgnore] public Action? CloseFn { get; set; }

    [JsonIgnore] public IAsyncCommand SaveBtn => new RelayCommandAsync(async _ => await SaveAsync());

    private async Task SaveAsync()
    {
        if (SelectedCurrency == null)
        {
            MessageBox2.GetService().Alert("Select the currency", "", Constants.MessageType.Notification);
            return;
        }
        var list = PelbevanPref._runtime._CurrencyList;
        list.ISO = SelectedCurrency.ISO ?? "";
        list.Symbol = SelectedCurrency.Symbol ?? "";
        list.Currency = SelectedCurrency.CurrencyName ?? "";
        list.FunctionalUnit = SelectedCurrency.FractionalUnit ?? "";
        // 100 fractional units to one gives 2 decimals, 1000 gives 3, 1 (none) gives 0.
        list.CurrencyDecimal = SelectedCurrency.NumberToBasic > 1 ? (int)Math.Round(Math.Log10(SelectedCurrency.NumberToBasic)) : 0;
        list.CurrencySet = new ObservableCollection<CurrencyDenominationSingle>(Denominations.Select(d => d.ShallowCopy()));
        string json = JsonConvert.SerializeObject(list, ZendeRixHelper.JsonSettings);
        if (await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("Currency", PelbeVanDb.MEs(json)), "Currency updated"))
            CloseFn?.Invoke();
    }
}
