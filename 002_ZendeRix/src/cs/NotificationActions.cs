/*
 * Holds the string values notifications carry: lowercase underscore keys for report or list
 * actions, and three lowercase severity levels. Because they are const, each value is copied into
 * calling assemblies at compile time, so changing one needs those callers rebuilt.
 */
namespace ZendeRix.cs
{
    /// <summary>
    /// Action values for notifications.
    /// </summary>
    public static class NotificationActions
    {
        /// <summary>
        /// String == compares case-sensitively, so callers must match these exact lowercase values.
        /// </summary>
        public const string AgeingReport = "ageing_report";
        public const string StockReport = "stock_report";
        public const string ReorderReport = "reorder_report";
        public const string ExpiryReport = "expiry_report";
        public const string JobcardReport = "jobcard_report";
        public const string LeadsReport = "leads_report";
        public const string ComplaintsReport = "complaints_report";
        public const string EmployeeList = "employee_list";
    }

    /// <summary>
    /// Values for notification severity.
    /// </summary>
    public static class NotificationSeverity
    {
        public const string Info = "info";
        public const string Warning = "warning";
        public const string Critical = "critical";
    }
}
