using ZendeRix.Models.Sealed;

namespace ZendeRix.cs
{
    /// <summary>
    /// The temporary access password PelbeVan support gives for one PC before a destructive cloud
    /// action (multi-base download, manual sync replacing the shared copy). The scheme that makes
    /// and checks these passwords is PelbeVan support's and is not part of this program, so no
    /// password is accepted here: the guarded actions stay refused.
    /// </summary>
    public static class SupportCode
    {
        /// <summary>The PelbeVan ID of this PC as support reads it (the install's system id, else the licence id).</summary>
        public static string MachineIdDisplay()
        {
            var data = PelbevanPref._runtime?._pelbevanVersionFileData;
            if (data == null) return "";
            if (!string.IsNullOrWhiteSpace(data.pelbevan_system_idv2)) return data.pelbevan_system_idv2.Trim();
            return data.id > 0 ? data.id.ToString() : "";
        }

        /// <summary>Always false: no support password is accepted without PelbeVan support's checker.</summary>
        public static bool IsValid(string? password) => false;

        /// <summary>Why the password was refused: none typed, else the caller's text.</summary>
        public static string FailureMessage(string? password, string fallback)
            => string.IsNullOrWhiteSpace(password) ? "No temporary access password was entered." : fallback;
    }
}
