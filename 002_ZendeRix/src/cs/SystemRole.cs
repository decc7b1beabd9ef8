using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ZendeRix.cs
{
    /// <summary>
    /// This install's system role: Main or Additional, stored per machine in
    /// SystemRole.json in the settings folder. Absent file = a Main PC.
    /// </summary>
    public static class SystemRoleHelper
    {
        public const string FileName = "SystemRole.json";

        /// <summary>
        /// Null until the first read; Invalidate sets it back to null.
        /// </summary>
        private static SystemRole? _cached;

        /// <summary>Cached — SaveAsync refreshes this member.</summary>
        public static SystemRole Current => _cached ??= Load();

        public static bool IsAdditionalNode => Current.IsAdditionalNode;

        /// <summary>"1" / "0" form of <see cref="IsAdditionalNode"/>.</summary>
        public static string IsAdditionalNodeFlag => Current.IsAdditionalNode ? "1" : "0";

        private static string Path_ => System.IO.Path.Combine(PelbeVanSettingsHelper2.GetService().SettingsBaseFolder(), FileName);

        private static SystemRole Load()
        {
            try
            {
                var file = Path_;
                // No file means Main, because IsAdditionalNode defaults to false.
                if (!System.IO.File.Exists(file)) return new SystemRole();
                var json = System.IO.File.ReadAllText(file);
                // Invalid JSON or a read error also falls back to Main defaults instead of
                // throwing.
                if (!ZendeRixHelper.IsValidJson(json)) return new SystemRole();
                return JsonConvert.DeserializeObject<SystemRole>(json) ?? new SystemRole();
            }
            catch
            {
                return new SystemRole();
            }
        }

        public static async Task<bool> SaveAsync(SystemRole role)
        {
            if (role == null) return false;
            // The cache is updated before the write, so Current shows the new role even when the
            // save fails and returns false.
            _cached = role;
            try
            {
                var settingsFolder = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
                if (!System.IO.Directory.Exists(settingsFolder)) System.IO.Directory.CreateDirectory(settingsFolder);
                return await PelbeVanHelper2.GetService().ToFileAsync(System.IO.Path.Combine(settingsFolder, FileName), JsonConvert.SerializeObject(role, Formatting.Indented)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug("SystemRole save failed: " + ex.Message, "");
                return false;
            }
        }

        /// <summary>Drops the cache so the next read reloads the file.</summary>
        public static void Invalidate() => _cached = null;

        /// <summary>
        /// JSON keys follow these property names; renaming one makes existing files load that value
        /// as its default.
        /// </summary>
        public sealed class SystemRole
        {
            /// <summary>True on every PC except the branch's Main PC.</summary>
            public bool IsAdditionalNode { get; set; }

            /// <summary>The paired Main PC's install id; 0 when unpaired.</summary>
            public int MainInstallId { get; set; }

            /// <summary>The Main PC's machine name at pair time.</summary>
            public string MainMachineName { get; set; } = "";

            /// <summary>Free-text branch/group key; empty is allowed.</summary>
            public string GroupId { get; set; } = "";

            /// <summary>Timestamp of the pairing.</summary>
            public string PairedAt { get; set; } = "";
        }
    }
}
