namespace ZendeRix.VM.Transport;

/// <summary>
/// One stat line under a dashboard card. `Level` is a status word (default "info").
/// `Share` is a 0..1 proportion drawn as a bar; callers need not use it.
/// </summary>
public sealed record DashLine(string Label, string Value, string Level = "info", double Share = 0)
{
    /// <summary>The fill width the shared progress bar draws for this line.</summary>
    public double BarWidth => Math.Max(0, Math.Min(1, Math.Abs(Share))) * 100;
}
