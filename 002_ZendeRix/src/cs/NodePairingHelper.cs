namespace ZendeRix.cs
{
    /// <summary>
    /// Firm-to-firm pairing of a joining node with this main system: whether this machine is taking
    /// pairing requests now (advertised in the LAN pair-probe reply), and the request a joining node
    /// sends, which the technician approves with its OTP.
    /// </summary>
    public static class NodePairingHelper
    {
        /// <summary>True while this machine's pairing host is accepting requests; set by the host.</summary>
        public static bool IsAcceptingPairing { get; set; }

        /// <summary>A joining node's pairing request.</summary>
        public class PairRequest
        {
            public string MachineName { get; set; } = "";
            public string Ip { get; set; } = "";
            public string AgentVersion { get; set; } = "";
        }
    }
}
