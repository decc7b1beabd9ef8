using System;

namespace ZendeRix.cs;

/// <summary>Capability bits carried by an outlet share. View = 1, Sell 2, Purchase 4, Transfer 8, Stock 16, Finance 32; Full sums every bit.</summary>
[Flags]
public enum OutletRight
{
    None = 0,
    View = 1 << 0,
    Sell = 1 << 1,
    Purchase = 1 << 2,
    Transfer = 1 << 3,
    Stock = 1 << 4,
    Finance = 1 << 5,
    Full = View | Sell | Purchase | Transfer | Stock | Finance,

    /// <summary>
    /// Every bit except View, so Operate is 62 while Full is 63.
    /// </summary>
    Operate = Sell | Purchase | Transfer | Stock | Finance,
}
