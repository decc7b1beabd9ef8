/*
 * Holds the production settings object for editing. When the save command runs, it writes the
 * settings as indented JSON to settings/ProductionSettings.json and then cancels
 * cancellationTokenSource. Any exception raised by serializing, writing or cancelling is shown in
 * a message box.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.PProduction;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.VM.Stock
{
  public class ProdSettingsVM : ObservableObject
  {
    private productionSettings _prodSettings;
    public CancellationTokenSource cancellationTokenSource { get; set; }


    public productionSettings ProdSettings
    {
      // Created lazily, so the getter never returns null even before anything is assigned.
      get => _prodSettings ??= new productionSettings();
      set
      {
        if (_prodSettings == value)
          return;
        _prodSettings = value;
        OnPropertyChanged(nameof(ProdSettings));
      }
    }



    [JsonIgnore]
    public IAsyncCommand SavesettingsBtn => new RelayCommandAsync(SavesettingsClick);
    private async Task SavesettingsClick(object obj)
    {
      try
      {
        string json = JsonConvert.SerializeObject(ProdSettings, Formatting.Indented, ZendeRixHelper.JsonSettings);
        await PelbeVanHelper2.GetService().ToFileAsync("settings/ProductionSettings.json", json);
        // Cancelling the token comes after the file write, so it runs only once the settings have
        // been saved.
        cancellationTokenSource.Cancel();
      }
      catch (Exception ex)
      {
        MessageBox2.GetService().ShowE(ex.Message, "");
      }
    }
  }
}
