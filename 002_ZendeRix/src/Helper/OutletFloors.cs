using ZendeRix.cs;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Each outlet can lay out its own floors (zones/tables) in pelbevan_pref, one row per plan:
    ///
    ///     ManageFloors     the main location
    ///     ManageFloors_2   outlet 2's own plan
    /// </summary>
    public static class OutletFloors
    {
        public const string MainMode = "ManageFloors";

        /// <summary>
        /// Mode key of an outlet's own plan.  The main location and unset ids stay on ManageFloors.
        /// </summary>
        public static string ModeFor(int branchId) =>
            branchId > 0 && branchId != 1
                ? MainMode + "_" + branchId
                : MainMode;

        /// <summary>Mode key of the workstation's own plan.</summary>
        public static string Mode => ModeFor(PelbeVanBranchScope.CurrentBranchId);

        /// <summary>True when this outlet has its own plan rather than following the main one.</summary>
        public static bool IsOwnPlan => Mode != MainMode;

        /// <summary>
        /// A null mode reads the workstation's own plan. Pass MainMode to read the main location's
        /// plan.
        /// </summary>
        public static string SelectSql(string mode = null) =>
            "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='" + PelbeVanDb.MEs(mode ?? Mode) + "' LIMIT 1;";
    }
}
