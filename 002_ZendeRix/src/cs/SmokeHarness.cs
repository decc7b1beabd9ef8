namespace ZendeRix.cs
{
    /// <summary>
    /// Switches for an unattended run of the program (a smoke run or a test): with SuppressDialogs set,
    /// code that would stop for an optional modal question skips it.
    /// </summary>
    public static class SmokeHarness
    {
        public static bool SuppressDialogs { get; set; }
    }
}
