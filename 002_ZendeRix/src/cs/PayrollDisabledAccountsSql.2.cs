namespace ZendeRix.cs
{
    /// <summary>SQL fragments for excluding JVs linked to PayRoll run as disabled.</summary>
    public static class PayrollDisabledAccountsSql
    {
        /// <summary>Use as a WHERE fragment after <c>WHERE 1=1</c> for journal lines where e = entries.</summary>
        public const string AndExcludeDisabledPayrollJournal = @" AND NOT (JSON_VALID(e.`moredetails`) AND JSON_UNQUOTE(JSON_EXTRACT(e.`moredetails`, '$.Mode')) = 'PayRoll' AND ( EXISTS (SELECT 1 FROM `moredetails` md WHERE md.`mode` = 'PayRoll' AND md.`Table` = 'PayRoll' AND JSON_VALID(md.`MoreDetails`) AND (JSON_EXTRACT(md.`MoreDetails`, '$.IsRunDisabled') <=> CAST('true' AS JSON)) AND TRIM(md.`RefNo`) = TRIM(JSON_UNQUOTE(JSON_EXTRACT(e.`moredetails`, '$.PayRolId')))) OR e.`jvno` IN (SELECT CAST(NULLIF(TRIM(JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, '$.JournalId'))), '') AS UNSIGNED) FROM `moredetails` md WHERE md.`mode` = 'PayRoll' AND md.`Table` = 'PayRoll' AND JSON_VALID(md.`MoreDetails`) AND (JSON_EXTRACT(md.`MoreDetails`, '$.IsRunDisabled') <=> CAST('true' AS JSON)) AND NULLIF(TRIM(JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, '$.JournalId'))), '') IS NOT NULL AND TRIM(JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, '$.JournalId'))) REGEXP '^[0-9]+$') )) ";

        /// <summary>Expense rows created by the same payroll run, when disabled.</summary>
        public const string AndExcludeDisabledPayrollExpense = @" AND e.`expid` NOT IN (SELECT CAST(NULLIF(TRIM(JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, '$.ExpenceId'))), '') AS UNSIGNED) FROM `moredetails` md WHERE md.`mode` = 'PayRoll' AND md.`Table` = 'PayRoll' AND JSON_VALID(md.`MoreDetails`) AND (JSON_EXTRACT(md.`MoreDetails`, '$.IsRunDisabled') <=> CAST('true' AS JSON)) AND NULLIF(TRIM(JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, '$.ExpenceId'))), '') IS NOT NULL AND TRIM(JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, '$.ExpenceId'))) REGEXP '^[0-9]+$') ";
    }
}
