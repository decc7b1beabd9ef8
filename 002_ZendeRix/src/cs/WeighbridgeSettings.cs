namespace ZendeRix.cs;

/// <summary>Where the weighbridge is plugged in and how to read it. An operator presses
/// "Read scale" and nothing else – port, baud, and the regex pull the number out
/// of whatever line the indicator happens to print
/// </summary>
public sealed class WeighbridgeSettings
{
    public string Port { get; set; } = "";
    /// <summary>
    /// The defaults amount to 9600 baud, 8 data bits, no parity and one stop bit.
    /// </summary>
    public int Baud { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public string Parity { get; set; } = "None";   // None | Odd | Even
    public string StopBits { get; set; } = "One";  // One | Two
    /// <summary>Address of the camera whose image goes with the docket</summary>
    public string CameraUrl { get; set; } = "";
    public int StableReadings { get; set; } = 3;      // lines that must agree before we trust it
    /// <summary>
    /// Whatever pattern is set must keep a group named w. The default takes an optional sign,
    /// digits and optional decimals, such as "-120.5".
    /// </summary>
    public string Pattern { get; set; } = @"(?<w>[+-]?\d+(?:\.\d+)?)";  // named group w
    public string Unit { get; set; } = "kg";
    /// <summary>Ask why someone typed a weight instead of reading it. A word for the docket shows the
    /// indicator was dead or unreachable; without one, "typed 0" looks the same as "read 0"</summary>
    public bool ReasonForManual { get; set; } = true;
}

public sealed class TransportWeighment
{
    public long Id { get; set; }
    public string TripNo { get; set; } = "";
    public string VehicleId { get; set; } = "";
    public string VehicleNo { get; set; } = "";
    public double GrossKg { get; set; }
    public double TareKg { get; set; }
    /// <summary>
    /// Net is not clamped. A tare above gross gives a negative net, and 24,500 − 9,200 gives
    /// 15,300.
    /// </summary>
    public double NetKg => Math.Round(GrossKg - TareKg, 3);
    public string GrossSource { get; set; } = "Scale";   // Scale | Manual | Import
    public string TareSource { get; set; } = "Scale";
    public DateTime? GrossAt { get; set; }
    public DateTime? TareAt { get; set; }
    /// <summary>
    /// The match is exact and case-sensitive, so a source of "manual" does not count.
    /// </summary>
    public bool AnyManual => GrossSource == "Manual" || TareSource == "Manual";
    public string ManualReason { get; set; } = "";   // why somebody typed instead of scanning
    public string GrossPhoto { get; set; } = "";     // what the display said, and the truck, at the time
    public string TarePhoto { get; set; } = "";
    public string SlipNo { get; set; } = "";         // number of the printed slip
    public string Operator { get; set; } = "";       // who weighed it
}
