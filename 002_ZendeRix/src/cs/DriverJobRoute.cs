/*
 * Defines an immutable data record carrying five route values.
 */
using System;

namespace ZendeRix.cs
{
    /// <summary>
    /// The record supplies value equality over all five properties.
    /// </summary>
    public sealed record DriverJobRoute(int Index, string From, string To, string Progress, int MyToday)
    {

    }
}
