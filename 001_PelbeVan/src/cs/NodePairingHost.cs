using ZendeRix.cs;

namespace PelbeVan.cs
{
    /// <summary>
    /// Firm-to-firm pairing on this workstation: a main system (not an additional node) takes
    /// pairing requests, which the LAN pair-probe reply advertises.
    /// </summary>
    public static class NodePairingHost
    {
        public static void Install()
        {
            NodePairingHelper.IsAcceptingPairing = !SystemRoleHelper.IsAdditionalNode;
        }
    }
}
