namespace ZendeRix.cs;

/// <summary>What a driver has drawn against a trip, spent on it, returned and been paid out.</summary>
public sealed record DriverSheet(double Advances, double Expenses, double Returned, double PaidOut)
{
    /// <summary>
    /// Positive means the driver still holds money. Negative means he is owed. Returns and payouts
    /// both move it toward 0.
    /// </summary>
    public double Balance => System.Math.Round(Advances - Expenses - Returned + PaidOut, 2);

    /// <summary>Square: either nothing was given, or what was given came back to the rupee.</summary>
    public bool Settled => System.Math.Abs(Balance) < 0.005;
}
