namespace ZendeRix.Helper
{
    /// <summary>
    /// The opening-balance contra rows (acctransaction Type 'OpeningBalance', PelbevanRef 'OBContra',
    /// Reference = the party id) carry the outlet the opening belongs to in outlet_id (see
    /// OpeningOutletHelper). Rows written before that have no outlet.
    /// </summary>
    public static class OpeningBalanceContraHelper
    {
        /// <summary>
        /// SQL that backfills the outlet of every historical party contra row that has none: the
        /// party's outlet saved in the 'OpeningOutlet' memo, else outlet 1 (what the readers
        /// assume for such rows). The system rows (OP_1, OB_DIFF, BS_DIFF) and party ids that can't
        /// be a JSON key are left alone. Nothing runs on a database whose acctransaction has no
        /// outlet_id column yet. The connection string is the caller's and plays no part in the SQL.
        /// </summary>
        public static string BulkContraBackfillSql(string cs)
        {
            string savedOutlet =
                "(SELECT CAST(JSON_UNQUOTE(JSON_EXTRACT(oo.`moredetails`, CONCAT('$.\"', a.`Reference`, '\"'))) AS SIGNED) " +
                $"FROM `pelbevan_pref` oo WHERE oo.`mode` = '{OpeningOutletHelper.PrefMode}' AND JSON_VALID(oo.`moredetails`) ORDER BY oo.`id` LIMIT 1)";

            string update =
                $"UPDATE `acctransaction` a SET a.`outlet_id` = COALESCE(NULLIF({savedOutlet}, 0), 1) " +
                "WHERE a.`Type` = 'OpeningBalance' AND a.`PelbevanRef` = 'OBContra' AND COALESCE(a.`outlet_id`, 0) = 0 " +
                "AND a.`Reference` NOT IN ('OP_1','OB_DIFF','BS_DIFF') AND a.`Reference` <> '' " +
                "AND LOCATE('\"', a.`Reference`) = 0 AND LOCATE(CHAR(92), a.`Reference`) = 0";

            // The UPDATE runs as a prepared statement only when the column exists; inside the
            // quoted statement text every single quote is doubled.
            return "SET @cnt := (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() " +
                   "AND TABLE_NAME = 'acctransaction' AND COLUMN_NAME = 'outlet_id'); " +
                   "SET @s := IF(@cnt > 0, '" + update.Replace("'", "''") + "', 'SELECT 1'); " +
                   "PREPARE stmt FROM @s; EXECUTE stmt; DEALLOCATE PREPARE stmt;";
        }
    }
}
