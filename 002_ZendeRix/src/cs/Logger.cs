namespace ZendeRix.cs
{
    /// <summary>
    /// Writes a line into the program's trouble log (PelbeVanSettingsHelper.AddLogs), titled by
    /// its <see cref="LogType"/> and stamped with the time it was written.
    /// </summary>
    public static class Logger
    {
        public static void Log(LogType type, string message)
            => PelbeVanSettingsHelper.AddLogs(message ?? "", type.ToString(), DateTime.Now);
    }
}
