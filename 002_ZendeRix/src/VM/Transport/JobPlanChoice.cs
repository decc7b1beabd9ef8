using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

/// <summary>A service plan pick toggled on/off when building job batches.</summary>
public partial class JobPlanChoice : ObservableObject
{
    public TransportServicePlan Plan { get; }

    [ObservableProperty] private bool _isChecked;

    public JobPlanChoice(TransportServicePlan p, bool on) { Plan = p; _isChecked = on; }

    /// <summary>
    /// The due segment and its separator are left out when DueText is empty; DueText must not be
    /// null.
    /// </summary>
    public string Text => Plan.Task + " · every " + Plan.EveryText + (Plan.DueText.Length > 0 ? " · " + Plan.DueText : "");
}
