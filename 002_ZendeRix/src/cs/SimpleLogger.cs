namespace ZendeRix.cs
{
    /// <summary>
    /// Writes an error with its exception (type, message and stack) into the program's trouble
    /// log, titled "Error".
    /// </summary>
    public static class SimpleLogger
    {
        public static void LogError(string message, Exception ex)
        {
            string text = string.IsNullOrEmpty(message) ? "" : message;
            if (ex != null)
                text += (text.Length > 0 ? ": " : "") + ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace;
            PelbeVanSettingsHelper.AddLogs(text, "Error", DateTime.Now);
        }
    }
}
