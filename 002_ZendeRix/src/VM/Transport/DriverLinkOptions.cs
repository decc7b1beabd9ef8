using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

/// <summary>
/// Which driver links can be made from this PC: a local one (the PWA server on the network)
/// and a public one (a driver link address in the settings or the cloud default). The texts say
/// why a link of a kind cannot be made; they are empty when it can.
/// </summary>
public partial class DriverLinkOptions : ObservableObject
{
    [ObservableProperty] private bool _hasLocal;
    [ObservableProperty] private bool _hasPublic;
    [ObservableProperty] private string _localText = "No local link: the PWA server is not running on this PC.";
    [ObservableProperty] private string _publicText = "No public link: set a driver link address in transport settings.";

    /// <summary>Reads the addresses again.</summary>
    public async Task RefreshAsync()
    {
        var a = await PelbeVanTransportDriver.BothAddressesAsync();
        HasLocal = a.LocalApi.Length > 0;
        HasPublic = a.PublicApi.Length > 0;
        LocalText = HasLocal ? "" : "No local link: the PWA server is not running on this PC.";
        PublicText = HasPublic ? "" : "No public link: set a driver link address in transport settings.";
    }
}
