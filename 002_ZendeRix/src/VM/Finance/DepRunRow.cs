using System;

namespace ZendeRix.VM.Finance
{
    /// <summary>One past run as a display row.</summary>
    public sealed record DepRunRow(string Jvno, DateTime UpTo, int Assets, double Amount, bool CanUndo);
}
