namespace ZendeRix.cs;

/// <summary>SQL predicates for payroll runs disabled in <c>moredetails</c>.</summary>
/// <remarks>
/// Apply to queries whose row alias is <c>e</c>.
/// </remarks>
public static class PayrollDisabledAccountsSql
{
    /// <summary>Exclude journal rows of disabled payroll runs.</summary>
    public const string AndExcludeDisabledPayrollJournal =
        " AND NOT ("
        + "JSON_VALID(e.`moredetails`) AND JSON_UNQUOTE(JSON_EXTRACT(e.`moredetails`, '$.Mode')) = 'PayRoll' AND ("
        + " EXISTS ("
        + "SELECT 1 FROM `moredetails` md WHERE md.`mode` = 'PayRoll' AND md.`Table` = 'PayRoll' "
        + "AND JSON_VALID(md.`MoreDetails`) AND (JSON_EXTRACT(md.`MoreDetails`, '$.IsRunDisabled') <=> CAST('true' AS JSON)) "
        + "AND TRIM(md.`RefNo`) = TRIM(JSON_UNQUOTE(JSON_EXTRACT(e.`moredetails`, '$.PayRolId')))"
        + ") "
        + "OR e.`jvno` IN ("
        + "SELECT CAST(NULLIF(TRIM(JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, '$.JournalId'))), '') AS UNSIGNED) "
        + "FROM `moredetails` md WHERE md.`mode` = 'PayRoll' AND md.`Table` = 'PayRoll' "
        + "AND JSON_VALID(md.`MoreDetails`) AND (JSON_EXTRACT(md.`MoreDetails`, '$.IsRunDisabled') <=> CAST('true' AS JSON)) "
        + "AND NULLIF(TRIM(JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, '$.JournalId'))), '') IS NOT NULL "
        + "AND TRIM(JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, '$.JournalId'))) REGEXP '^[0-9]+$'"
        + ") "
        + ")) ";

    /// <summary>Exclude expense rows of disabled payroll runs.</summary>
    public const string AndExcludeDisabledPayrollExpense =
        " AND e.`expid` NOT IN ("
        + "SELECT CAST(NULLIF(TRIM(JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, '$.ExpenceId'))), '') AS UNSIGNED) "
        + "FROM `moredetails` md WHERE md.`mode` = 'PayRoll' AND md.`Table` = 'PayRoll' "
        + "AND JSON_VALID(md.`MoreDetails`) AND (JSON_EXTRACT(md.`MoreDetails`, '$.IsRunDisabled') <=> CAST('true' AS JSON)) "
        + "AND NULLIF(TRIM(JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, '$.ExpenceId'))), '') IS NOT NULL "
        + "AND TRIM(JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, '$.ExpenceId'))) REGEXP '^[0-9]+$'"
        + ") ";
}
