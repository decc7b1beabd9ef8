/*
 * Exposes a production settings object for binding, created on first read so ProdSettings never
 * returns null, plus a cancellation source; assigning a different object raises a change
 * notification.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using static ZendeRix.Models.PProduction;

namespace ZendeRix.VM;

public class ProdSettingsVM : ObservableObject
{
    public CancellationTokenSource cancellationTokenSource { get; set; }
    private productionSettings _prodSettings;
    public productionSettings ProdSettings
    {
        get => _prodSettings ??= new productionSettings();
        set
        {
            if (_prodSettings == value) return;
            _prodSettings = value;
            OnPropertyChanged(nameof(ProdSettings));
        }
    }
}
