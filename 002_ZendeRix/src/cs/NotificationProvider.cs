using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    /// <summary>
    /// Data provider for notifications.
    /// </summary>
    public sealed class NotificationProvider
    {
        /// <summary>The 'type' string that identifies this notification kind.</summary>
        public string Type { get; init; } = "";

        /// <summary>SQL query fragment for the watermark.</summary>
        public string? WatermarkSql { get; init; }

        /// <summary>Max age of a notification.</summary>
        public TimeSpan MaxAge { get; init; } = TimeSpan.FromMinutes(10);

        /// <summary>Load notifications. The argument is the watermark.</summary>
        public Func<string, Task<List<NotificationInput>>> LoadAsync { get; init; }
            = static _ => Task.FromResult(new List<NotificationInput>());
    }
}
