/*
 * Keeps this node's role (the main node or an additional node paired to a main node) in a JSON
 * file in the settings folder, and holds one cached copy in memory. Current loads the file on
 * first use and returns the cached copy after that. SaveAsync replaces the cache and then writes
 * the file. Invalidate clears the cache, so the next read goes back to disk. A missing, invalid or
 * unreadable file yields a default role, which means a main node with no pairing data.
 */
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM;

namespace ZendeRix.cs
{
    /// <summary>
    /// Node role config: a node is either the main node or an additional node.
    /// Persisted in SystemRole.json under the settings folder.
    /// </summary>
    public static class SystemRoleHelper
    {
        public const string FileName = "SystemRole.json";

        /// <summary>
        /// The default values stand for a main node that has never been paired, and Load returns
        /// them whenever the file can't be used.
        /// </summary>
        public sealed class SystemRole
        {
            public bool IsAdditionalNode { get; set; } = false;
            /// <summary>Install id of the main node for this group.</summary>
            public int MainInstallId { get; set; } = 0;
            public string MainMachineName { get; set; } = "";
            public string GroupId { get; set; } = "";
            public string PairedAt { get; set; } = "";
        }

        private static SystemRole? _cached;

        /// <summary>
        /// ??= runs Load only while the cache is null. The assignment is not locked, so two threads
        /// that both read it first can each run Load.
        /// </summary>
        public static SystemRole Current => _cached ??= Load();

        public static bool IsAdditionalNode => Current.IsAdditionalNode;

        /// <summary>"1" for an additional node, "0" for the main node.</summary>
        public static string IsAdditionalNodeFlag => Current.IsAdditionalNode ? "1" : "0";

        /// <summary>
        /// The path is worked out again on every access, so it follows the current settings folder.
        /// </summary>
        private static string Path_ => System.IO.Path.Combine(
            PelbeVanSettingsHelper2.GetService().SettingsBaseFolder(), FileName);

        private static SystemRole Load()
        {
            try
            {
                string p = Path_;
                if (!System.IO.File.Exists(p)) return new SystemRole();
                string json = System.IO.File.ReadAllText(p);
                // Text that is not valid JSON is never passed to the deserializer and gives the
                // default role instead.
                if (!ZendeRixHelper.IsValidJson(json)) return new SystemRole();
                return Newtonsoft.Json.JsonConvert.DeserializeObject<SystemRole>(json) ?? new SystemRole();
            }
            catch { return new SystemRole(); }
        }

        public static async Task<bool> SaveAsync(SystemRole role)
        {
            if (role == null) return false;
            // The cache is set before the write, so the new role stays in effect in memory even
            // when the file write fails or returns false.
            _cached = role;
            try
            {
                string dir = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(role, Newtonsoft.Json.Formatting.Indented);
                // The result is whatever ToFileAsync reports. ConfigureAwait(false) lets the rest
                // of the method run without returning to the caller's context.
                return await PelbeVanHelper2.GetService().ToFileAsync(System.IO.Path.Combine(dir, FileName), json)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug("SystemRole save failed: " + ex.Message, "");
                return false;
            }
        }

        /// <summary>Drop the cached copy (forces reload on next Current).</summary>
        public static void Invalidate() => _cached = null;
    }
}
