using System;

namespace ZendeRix.cs
{
    /// <summary>
    /// The RemoteSupport admin settings, kept as JSON in the pelbevan_pref row whose mode is
    /// <see cref="RemoteSupportHelper.PrefMode"/>.
    /// </summary>
    public class RemoteSupportSettings
    {
        /// <summary>Whether the remote support service runs.</summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Set when the user switched the service off on purpose. Enabled == false alone (a fresh
        /// install) does not stop the after-exit hand-off; this flag does.
        /// </summary>
        public bool ExplicitlyDisabled { get; set; }

        /// <summary>Keep a remote session alive as an agent after PelbeVan exits.</summary>
        public bool KeepAliveAfterExit { get; set; }

        /// <summary>An enabled service cannot also be explicitly disabled.</summary>
        public void Normalize()
        {
            if (Enabled) ExplicitlyDisabled = false;
        }
    }

    /// <summary>One row of the `remote_session_log` audit table.</summary>
    public class RemoteSupportSessionLog
    {
        public long Id { get; set; }
        public string SessionId { get; set; } = "";
        public string HostId { get; set; } = "";
        public string StaffLogin { get; set; } = "";
        public string StaffName { get; set; } = "";
        public string Reason { get; set; } = "";
        public DateTime StartedAt { get; set; }
        public DateTime? EndedAt { get; set; }
        public bool InputAllowed { get; set; }
        public string ConsentMode { get; set; } = "";
        public string Outcome { get; set; } = "";
        public string PeerAddress { get; set; } = "";
        /// <summary>Kept in moredetails as $.detail.</summary>
        public string Detail { get; set; } = "";
    }
}
