using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// The lead workflow (pipeline rules from SettingsModel.LeadWorkflowSettings) applied to a lead
    /// as it is created, before it is saved.
    /// </summary>
    public static class LeadWorkflowHelper
    {
        /// <summary>
        /// Applies the on-create rules to a new lead. LeadWorkflowSettings holds no rules in this
        /// program, so the lead is left as entered.
        /// </summary>
        public static Task ApplyOnCreateAsync(LeadsModel lead) => Task.CompletedTask;
    }
}
