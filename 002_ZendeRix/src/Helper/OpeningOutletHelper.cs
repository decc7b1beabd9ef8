using MySqlConnector;
using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Opening balances carry no outlet column. The "OBContra" contra row holds it in outlet_id, and
    /// one entry per party is saved in pelbevan_pref mode 'OpeningOutlet' as { PartyId: outletId }.
    /// Unsaved parties read as outlet 1.
    /// </summary>
    public static class OpeningOutletHelper
    {
        public const string PrefMode = "OpeningOutlet";

        public static async Task RecordAsync(string partyId, string cs = "")
        {
            try
            {
                // Ids holding a double quote or backslash are skipped because the id is written
                // inside a quoted JSON path key. Such a party is never saved and is resolved from
                // its contra row or as outlet 1.
                if (string.IsNullOrWhiteSpace(partyId) || partyId.Contains('"') || partyId.Contains('\\'))
                {
                    return;
                }

                // Single-outlet setups save nothing.
                if (!PelbeVanBranchScope.IsMultiBranch)
                    return;

                int ownOutlet = PelbeVanBranchScope.CurrentBranchId;
                string jsonPath = PelbeVanDb.MEs("$.\"" + partyId + "\"");

                // The insert-if-missing runs first so the UPDATE always finds a row. Invalid
                // moredetails is replaced with an empty object, which drops earlier entries.
                // Saving a party again overwrites its outlet.
                await PelbeVanDb.MySQLWorkAsync(
                    $"INSERT INTO `pelbevan_pref` (`mode`,`moredetails`) SELECT '{PrefMode}','{{}}' FROM DUAL " +
                    $"WHERE NOT EXISTS (SELECT 1 FROM `pelbevan_pref` WHERE `mode` = '{PrefMode}'); " +
                    $"UPDATE `pelbevan_pref` SET `moredetails` = JSON_SET(IF(JSON_VALID(`moredetails`), `moredetails`, '{{}}'), " +
                    $"'{jsonPath}', {ownOutlet}) WHERE `mode` = '{PrefMode}';", "", cs);
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the caller carries on without the entry.
                MessageBox2.GetService().Debug(ex.Message, "Opening balance outlet");
            }
        }

        /// <summary>
        /// Party filter for the opening-balance report path. Accepts every party when the report spans every outlet.
        /// </summary>
        public static async Task<Func<string, bool>> LoadReportFilterAsync(string cs = "")
        {
            var reportIds = PelbeVanBranchScope.ReportBranchIds;

            // Null report ids mean the report spans every outlet.
            if (reportIds == null)
                return id => true;

            var reportBranches = new HashSet<int>(reportIds);
            var contraOutletById = new Dictionary<string, int>(StringComparer.Ordinal);

            try
            {
                /*** The contra row's outlet_id IS the outlet the posting session belonged to. ***/
                await foreach (var contra in PelbeVanDb.MySQLStreamAsync<(string Id, int OutletId)>(
                    "SELECT `Reference`, `outlet_id` FROM `acctransaction` " +
                    "WHERE `Type` = 'OpeningBalance' AND `PelbevanRef` = 'OBContra';",
                    x => (
                        x["Reference"] is DBNull ? "" : x["Reference"].ToString() ?? "",
                        x["outlet_id"] is DBNull ? 0 : Convert.ToInt32(x["outlet_id"])), cs))
                {
                    // Rows with outlet 0, a null outlet or an empty Reference are ignored. When a
                    // party has several contra rows, the last one streamed wins.
                    if (contra.OutletId > 0 && contra.Id.Length > 0)
                        contraOutletById[contra.Id] = contra.OutletId;
                }

                // Only the lowest-id pref row is read, the same row SavedOutletSql uses.
                var memo = ZendeRixHelper.TryDeserialize<Dictionary<string, int>>(
                    await PelbeVanDb.MySQLStringAsync(
                        $"SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = '{PrefMode}' ORDER BY `id` LIMIT 1;",
                        cs));

                if (memo != null)
                {
                    foreach (var kv in memo)
                    {
                        /*** A saved outlet overrides the contra row's outlet. ***/
                        if (kv.Value > 0)
                            contraOutletById[kv.Key] = kv.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the filter still returns. It uses whatever was loaded, and every
                // other party counts as outlet 1.
                MessageBox2.GetService().Debug(ex.Message, "Opening balance outlet");
            }

            /*** Parties with no known outlet belong to outlet 1. ***/
            return id => reportBranches.Contains(
                contraOutletById.TryGetValue(id ?? "", out var outletId) ? outletId : 1);
        }

        /// <summary>
        /// Subquery reading the party's saved outlet from the 'OpeningOutlet' memo.
        /// </summary>
        private static string SavedOutletSql(string idExpr)
        {
            // A missing key extracts as NULL, so the caller's COALESCE falls through to the next
            // source.
            return
                $"(SELECT CAST(JSON_UNQUOTE(JSON_EXTRACT(oo.`moredetails`, CONCAT('$.\"', {idExpr}, '\"'))) AS SIGNED) " +
                $"FROM `pelbevan_pref` oo WHERE oo.`mode` = '{PrefMode}' AND JSON_VALID(oo.`moredetails`) ORDER BY oo.`id` LIMIT 1)";
        }

        /// <summary>
        /// Condition that the party's outlet - the saved one, then the opening-balance contra row's own
        /// outlet, then outlet 1 - is one of the report's outlets.
        /// </summary>
        public static string ReportPartyCond(string idExpr)
        {
            var reportIds = PelbeVanBranchScope.ReportBranchIds;

            if (reportIds == null)
                return "1=1";

            string contraOutlet =
                "(SELECT NULLIF(oc.`outlet_id`, 0) FROM `acctransaction` oc " +
                "WHERE oc.`Type` = 'OpeningBalance' AND oc.`PelbevanRef` = 'OBContra' AND oc.`Reference` = " + idExpr + " LIMIT 1)";

            // Example: saved 3 and contra 2 resolve to 3. With neither, the party resolves to 1
            // and passes only if report ids include 1.
            return $"COALESCE({SavedOutletSql(idExpr)}, {contraOutlet}, {1}) IN ({string.Join(",", reportIds)})";
        }

        /// <summary>
        /// Opening-balance rows on a transaction listing/total, constrained by where their party
        /// lives. Contra rows referencing the system entries (OP_1 / OB_DIFF / BS_DIFF) are left out;
        /// all other rows use the report's outlet filter.
        /// </summary>
        public static string ReportAccTransAnd(string alias = "")
        {
            var reportIds = PelbeVanBranchScope.ReportBranchIds;

            if (reportIds == null)
                return " ";

            string prefix = string.IsNullOrEmpty(alias) ? "" : alias + ".";

            string refs = "'" + string.Join("','",
                new[] { "OP_1", "OB_DIFF", "BS_DIFF" }) + "'";
            // For a contra row, Reference holds the party id. A saved outlet wins over the row's
            // own outlet_id, and outlet 1 is used when neither is set.
            string refOutlet = $"COALESCE({SavedOutletSql(prefix + "`Reference`")}, NULLIF({prefix}`outlet_id`, 0), {1})";

            // Under an outlet filter, system-entry contra rows never appear. Non-contra rows get
            // the plain outlet_id filter.
            return $" AND IF(COALESCE({prefix}`PelbevanRef`,'') = 'OBContra', " +
                $"{prefix}`Reference` NOT IN ({refs}) AND {refOutlet} IN ({string.Join(",", reportIds)}), " +
                $"1=1{PelbeVanBranchScope.ReportAnd(prefix + "`outlet_id`")}) ";
        }
    }
}
