/*
 * Finds stock-transfer rows whose variant name disagrees with the matching line of their Central
 * Sync payload, and `itemvariant` masters that hold fewer variants than their own inventory rows,
 * then repairs both. AnalyseAsync writes a plan table of wrong rows with their resolved target
 * variant, then reads counts, guard results and stock totals from it and from `stock_available`
 * into a RepairPlan. ApplyAsync takes that plan, and only if every guard read zero, it rebuilds
 * masters, moves stock from old to new variant, re-points the rows and checks the totals, all in
 * one transaction. The plan table is the state shared between the two calls, so the analysis must
 * run before the apply.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using System.Text;

namespace ZendeRix.cs;

/// <summary>
/// Holds no fields; everything AnalyseAsync learns reaches ApplyAsync through the returned
/// RepairPlan and the plan table in the database.
/// </summary>
public static class PelbeVanCentralSyncRepair
{
    // ------------------------------------------------------------------
    // The plan table. It is kept after a committed apply as the audit trail.
    // A table rather than a TEMPORARY one: MySQLWork_NONSYNC opens its own
    // connection, so a session temp table would be invisible to it.
    // ------------------------------------------------------------------
    private const string PlanTable = "centralsync_repair_plan";

    // ------------------------------------------------------------------
    // A `items` master row holds fewer variants than one of its own `inventory`
    // rows.
    // ------------------------------------------------------------------
    private const string SqlCollapsedMasters = @"
SELECT  m.refno AS uid,
        JSON_LENGTH(m.moredetails->'$.Variants')      AS master_variants,
        MAX(JSON_LENGTH(i.moredetails->'$.Variants')) AS inventory_variants
FROM        itemvariant m
INNER JOIN  itemvariant i ON i.refno = m.refno AND i.`mode` = 'inventory'
WHERE   m.`mode` = 'items'
  AND   m.id = (SELECT MAX(x.id) FROM itemvariant x WHERE x.refno = m.refno AND x.`mode`='items')
GROUP BY m.refno, master_variants
HAVING  master_variants < inventory_variants
ORDER BY CAST(m.refno AS UNSIGNED);";

    // ------------------------------------------------------------------
    // How a master SHOULD look for one item: every variant from the item's
    // `items` and `inventory` rows, one object per variant Type|Name. A
    // master row wins over an inventory row, then the highest id. Qty is
    // zeroed and IsInventoryAdd is forced back to false.
    // ------------------------------------------------------------------
    private const string SqlRebuildMasterJson = @"
WITH src AS (
  SELECT iv.id, (iv.`mode`='items') AS is_master, jt.ord, jt.obj, jt.vtype, jt.vname
  FROM   itemvariant iv,
         JSON_TABLE(iv.moredetails->'$.Variants','$[*]'
           COLUMNS (ord FOR ORDINALITY, obj JSON PATH '$',
                    vtype VARCHAR(64) PATH '$.Type', vname VARCHAR(64) PATH '$.Name')) jt
  WHERE  iv.refno = @uid AND iv.`mode` IN ('items','inventory')
),
ranked AS (
  SELECT src.*, ROW_NUMBER() OVER (PARTITION BY COALESCE(vtype,''), COALESCE(vname,'')
                                   ORDER BY is_master DESC, id DESC, ord) rn
  FROM src
)
SELECT JSON_OBJECT('IsInventoryAdd', CAST(FALSE AS JSON),
                   'Variants', JSON_ARRAYAGG(JSON_SET(obj,'$.Qty',0.0)))
FROM (SELECT obj FROM ranked WHERE rn = 1 ORDER BY vname) z;";

    // ------------------------------------------------------------------
    // PLAN. One row per stocktransfer row whose variant name differs from
    // the line of its paired Central Sync payload.
    // ------------------------------------------------------------------
    private const string SqlCreatePlan = @"
CREATE TABLE `" + PlanTable + @"` (
  row_id          INT          NOT NULL,
  transferid      VARCHAR(45)  NOT NULL,
  central_sync_id VARCHAR(20)  NOT NULL,
  ord             INT          NOT NULL,
  uid             VARCHAR(45)  NOT NULL,
  loc_id          VARCHAR(36)  NOT NULL,
  quantity        DOUBLE       NOT NULL,
  direction       VARCHAR(10)  NOT NULL,
  old_vname       VARCHAR(64)  NULL,
  old_idx         VARCHAR(36)  NULL,
  new_vname       VARCHAR(64)  NULL,
  new_vtype       VARCHAR(64)  NULL,
  new_idx         VARCHAR(36)  NULL,
  new_csid        VARCHAR(64)  NULL,
  PRIMARY KEY (row_id), KEY (transferid), KEY (uid)
);";

    // The CTE tree every plan query starts from, shared so there is exactly
    // one definition of the pairing and one of "the counterpart payload".
    private const string SqlPairingCte = @"
WITH loc AS (
  SELECT transferid, id, uid, quantity, `inout`,
         COALESCE(moredetails->>'$.CentralSyncId','') item_csid,
         COALESCE(moredetails->>'$.VName','') vname,
         COALESCE(moredetails->>'$.VIdx','')  vidx,
         COALESCE(moredetails->>'$.LocId','') loc_id,
         ROW_NUMBER() OVER (PARTITION BY transferid ORDER BY id) ord
  FROM   stocktransfer
),
pay AS (
  SELECT a.central_sync_id, jt.ord, COALESCE(jt.item_csid,'') item_csid, jt.qty,
         COALESCE(jt.vname,'') vname, COALESCE(jt.vtype,'') vtype
  FROM   centralsyncactivity a,
         JSON_TABLE(a.sync_data->'$.list','$[*]'
           COLUMNS (ord FOR ORDINALITY,
                    item_csid VARCHAR(45) PATH '$.moredetails.CentralSyncId',
                    qty       DOUBLE      PATH '$.quantity',
                    vname     VARCHAR(64) PATH '$.moredetails.VName',
                    vtype     VARCHAR(64) PATH '$.moredetails.VType')) jt
  WHERE  a.central_table='stocktransfer'
    AND  a.id = (SELECT MIN(x.id) FROM centralsyncactivity x
                 WHERE x.central_table='stocktransfer' AND x.central_sync_id=a.central_sync_id)
),
lc AS (SELECT transferid, COUNT(*) n FROM loc GROUP BY transferid),
pc AS (SELECT central_sync_id, COUNT(*) n FROM pay GROUP BY central_sync_id),
cand AS (
  SELECT l.transferid, p.central_sync_id, COUNT(*) aligned, lc.n loc_rows, pc.n pay_lines
  FROM   loc l
  JOIN   pay p ON p.ord=l.ord AND p.item_csid=l.item_csid AND p.qty=l.quantity
  JOIN   lc ON lc.transferid=l.transferid
  JOIN   pc ON pc.central_sync_id=p.central_sync_id
  GROUP BY l.transferid, p.central_sync_id, lc.n, pc.n
  HAVING aligned = LEAST(lc.n, pc.n) AND aligned >= 1
),
pair AS (
  SELECT transferid, central_sync_id, aligned FROM cand c
  WHERE (SELECT COUNT(*) FROM cand a WHERE a.transferid      = c.transferid)      = 1
    AND (SELECT COUNT(*) FROM cand b WHERE b.central_sync_id = c.central_sync_id) = 1
),
mv AS (
  SELECT iv.refno, COALESCE(jt.vname,'') vname, COALESCE(jt.vtype,'') vtype,
         jt.idx, COALESCE(jt.csid,'') csid
  FROM   itemvariant iv,
         JSON_TABLE(iv.moredetails->'$.Variants','$[*]'
           COLUMNS (vname VARCHAR(64) PATH '$.Name', vtype VARCHAR(64) PATH '$.Type',
                    idx BIGINT PATH '$.idx', csid VARCHAR(64) PATH '$.CentralSyncId')) jt
  WHERE  iv.`mode`='items'
    AND  iv.id = (SELECT MAX(x.id) FROM itemvariant x WHERE x.refno=iv.refno AND x.`mode`='items')
)";

    /// <summary>
    /// A transfer and a payload are a candidate when the rows that agree on ordinal, item
    /// CentralSyncId and quantity number the smaller of the two counts, and `pair` keeps only
    /// candidates unique on both sides. For example, a transfer of 4 rows against a 3-line payload
    /// with 3 agreeing lines pairs with aligned = 3, so the 4th local row never enters the plan.
    /// The target idx comes from an exact name and type match in the latest master, else from a
    /// name-only match taking MIN idx and MIN csid. If neither matches, new_idx stays NULL and the
    /// row is later counted as skipped.
    /// </summary>
    private const string SqlFillPlan = @"INSERT INTO `" + PlanTable + @"`
" + SqlPairingCte + @"
SELECT l.id, l.transferid, pr.central_sync_id, l.ord, l.uid, l.loc_id, l.quantity, l.`inout`,
       l.vname, l.vidx, p.vname, p.vtype,
       CAST(COALESCE(m1.idx, m2.idx) AS CHAR),
       COALESCE(m1.csid, m2.csid)
FROM pair pr
JOIN loc l ON l.transferid = pr.transferid AND l.ord <= pr.aligned
JOIN pay p ON p.central_sync_id = pr.central_sync_id AND p.ord = l.ord
LEFT JOIN mv m1 ON m1.refno=l.uid AND m1.vname=p.vname AND m1.vtype=p.vtype
LEFT JOIN (SELECT refno, vname, MIN(idx) idx, MIN(csid) csid FROM mv GROUP BY refno, vname) m2
       ON m2.refno=l.uid AND m2.vname=p.vname
WHERE l.vname <> p.vname;";

    /// <summary>
    /// Lists transfers that have no candidate payload at all. They get no plan rows and are only
    /// reported.
    /// </summary>
    private const string SqlUnpairedTransfers = @"
" + SqlPairingCte + @"
SELECT lc.transferid FROM lc
LEFT JOIN cand c ON c.transferid = lc.transferid
WHERE c.transferid IS NULL
ORDER BY lc.transferid;";

    /// <summary>
    /// Lists transfers dropped from `pair` because either side of their candidate has more than one
    /// partner. DISTINCT is needed because a transfer with two candidate payloads yields two `cand`
    /// rows.
    /// </summary>
    private const string SqlAmbiguousTransfers = @"
" + SqlPairingCte + @"
SELECT DISTINCT c.transferid FROM cand c
WHERE (SELECT COUNT(*) FROM cand a WHERE a.transferid      = c.transferid)      > 1
   OR (SELECT COUNT(*) FROM cand b WHERE b.central_sync_id = c.central_sync_id) > 1
ORDER BY c.transferid;";

    // ------------------------------------------------------------------
    // GUARDS — every one of these must be zero before anything is touched.
    // ------------------------------------------------------------------
    private const string SqlGuardSameVariant =
        "SELECT COUNT(*) FROM `" + PlanTable + "` WHERE old_idx = new_idx OR old_vname = new_vname;";

    /// <summary>
    /// The plan table outlives the analysis and ApplyAsync never rebuilds it. This count catches
    /// plan rows whose stocktransfer row has since vanished or whose VName or quantity no longer
    /// matches what was planned.
    /// </summary>
    private const string SqlGuardStale = @"
SELECT COUNT(*) FROM `" + PlanTable + @"` p
LEFT JOIN stocktransfer t ON t.id = p.row_id
WHERE t.id IS NULL
   OR COALESCE(t.moredetails->>'$.VName','') <> COALESCE(p.old_vname,'')
   OR t.quantity <> p.quantity;";

    // The target must resolve to exactly ONE variant per item, and for a UID
    // with more than one master row the LAST one is the live image — the same
    // id the analysis and the apply both read.
    private const string SqlGuardAmbiguousTarget = @"
SELECT COUNT(*) FROM (
  SELECT p.uid, p.new_vname, COUNT(DISTINCT mv.idx) n
  FROM `" + PlanTable + @"` p
  JOIN (SELECT iv.refno, COALESCE(jt.vname,'') vname, jt.idx
        FROM itemvariant iv,
             JSON_TABLE(iv.moredetails->'$.Variants','$[*]'
               COLUMNS (vname VARCHAR(64) PATH '$.Name', idx BIGINT PATH '$.idx')) jt
        WHERE iv.`mode`='items'
          AND iv.id=(SELECT MAX(x.id) FROM itemvariant x WHERE x.refno=iv.refno AND x.`mode`='items')) mv
    ON mv.refno=p.uid AND mv.vname=p.new_vname
  GROUP BY p.uid, p.new_vname HAVING n > 1) z;";

    // Every variant being debited must already hold a stock row; otherwise
    // the debit would skip it and the move would no longer net to zero.
    private const string SqlGuardMissingStockRow = @"
SELECT COUNT(*) FROM (
  SELECT p.uid, p.loc_id, p.old_idx
  FROM `" + PlanTable + @"` p WHERE p.new_idx IS NOT NULL
  GROUP BY p.uid, p.loc_id, p.old_idx) g
LEFT JOIN stock_available s
  ON s.uid=g.uid AND s.loc_id=g.loc_id AND s.variant_id=g.old_idx AND s.batch_id=''
WHERE s.uid IS NULL;";

    // ------------------------------------------------------------------
    // STOCK. Signed accounting, never a destructive rewrite: debit the wrong
    // variant, credit the right one, and prove the pair nets to zero.
    // ------------------------------------------------------------------
    private const string SqlStockDebit = @"
UPDATE stock_available s
JOIN  (SELECT uid, loc_id, old_idx AS variant_id,
              SUM(IF(direction='In',  quantity, 0)) q_in,
              SUM(IF(direction='Out', quantity, 0)) q_out
       FROM   `" + PlanTable + @"` WHERE new_idx IS NOT NULL
       GROUP BY uid, loc_id, old_idx) d
  ON  s.uid=d.uid AND s.loc_id=d.loc_id AND s.variant_id=d.variant_id AND s.batch_id=''
SET   s.stock_in = s.stock_in - d.q_in, s.stock_out = s.stock_out - d.q_out;";

    /// <summary>
    /// Mirrors the debit grouped by new_idx, so each unit leaves the old variant and lands on the
    /// new one. For example, uid 17 at one location with an In of 5 and an Out of 2 moving from idx
    /// 3 to idx 4: idx 3 loses 5 in and 2 out, and idx 4 gains 5 in and 2 out. The addition happens
    /// only when the insert collides with a primary or unique key of stock_available; otherwise a
    /// new row is inserted with batch_id ''.
    /// </summary>
    private const string SqlStockCredit = @"
INSERT INTO stock_available (uid, loc_id, variant_id, batch_id, stock_in, stock_out)
SELECT nw.uid, nw.loc_id, nw.new_idx, '', nw.q_in, nw.q_out
FROM  (SELECT uid, loc_id, new_idx,
              SUM(IF(direction='In',  quantity, 0)) q_in,
              SUM(IF(direction='Out', quantity, 0)) q_out
       FROM   `" + PlanTable + @"` WHERE new_idx IS NOT NULL
       GROUP BY uid, loc_id, new_idx) nw
ON DUPLICATE KEY UPDATE stock_in  = stock_available.stock_in  + nw.q_in,
                        stock_out = stock_available.stock_out + nw.q_out;";

    // ------------------------------------------------------------------
    // REPAIR THE ROWS — only those whose target variant was resolved.
    // ------------------------------------------------------------------
    private const string SqlRepointRows = @"
UPDATE stocktransfer t
JOIN   `" + PlanTable + @"` p ON p.row_id = t.id
SET    t.moredetails = JSON_SET(t.moredetails,
         '$.VName',          p.new_vname,
         '$.VType',          p.new_vtype,
         '$.VIdx',           CAST(p.new_idx AS UNSIGNED),
         '$.VCentralSyncId', p.new_csid)
WHERE  p.new_idx IS NOT NULL;";

    /// <summary>
    /// Runs inside the apply transaction, so it sees the uncommitted re-pointing. It counts
    /// resolved plan rows whose stored VName still differs from the target.
    /// </summary>
    private const string SqlVerifyStillWrong = @"
SELECT COUNT(*) FROM stocktransfer t
JOIN   `" + PlanTable + @"` p ON p.row_id = t.id
WHERE  p.new_idx IS NOT NULL AND t.moredetails->>'$.VName' <> p.new_vname;";


    // ------------------------------------------------------------------
    // ANALYSE — read-only apart from its own plan table.
    // ------------------------------------------------------------------
    public static async Task<RepairPlan> AnalyseAsync(IProgress<string>? progress = null)
    {
        // Filled step by step below and returned to the caller, who passes it back to ApplyAsync.
        var plan = new RepairPlan();

        progress?.Report("Looking for collapsed variant masters…");
        // The query's HAVING comparison drops rows where either JSON length is NULL, so both
        // counts convert without hitting a DBNull. A NULL uid becomes "".
        plan.CollapsedMasters.AddRange(await PelbeVanDb.MySQLSelectTAsync(SqlCollapsedMasters, r => new CollapsedMaster
        {
            Uid                = r.IsDBNull(r.GetOrdinal("uid")) ? "" : r.GetString("uid"),
            MasterVariants     = Convert.ToInt32(r.GetValue(r.GetOrdinal("master_variants"))),
            InventoryVariants  = Convert.ToInt32(r.GetValue(r.GetOrdinal("inventory_variants")))
        }));

        progress?.Report("Deriving transfer pairings…");
        // Dropping first lets a plan left from an earlier run be replaced; the CREATE that follows
        // has no IF NOT EXISTS and would fail otherwise.
        await PelbeVanDb.MySQLWork_NONSYNCAsync("DROP TABLE IF EXISTS `" + PlanTable + "`;");
        await PelbeVanDb.MySQLWork_NONSYNCAsync(SqlCreatePlan);
        // From here on, the plan table is the only source for the counts below and for the stock
        // and row updates in ApplyAsync.
        await PelbeVanDb.MySQLWork_NONSYNCAsync(SqlFillPlan);

        progress?.Report("Checking the plan…");
        // Counts every plan row, including the ones without a resolved target that RowsSkipped
        // counts again.
        plan.RowsToFix           = await ScalarIntAsync("SELECT COUNT(*) FROM `" + PlanTable + "`;");
        plan.TransfersAffected   = await ScalarIntAsync("SELECT COUNT(DISTINCT transferid) FROM `" + PlanTable + "`;");
        plan.ItemsAffected       = await ScalarIntAsync("SELECT COUNT(DISTINCT uid) FROM `" + PlanTable + "`;");
        // Adds In and Out quantities together, regardless of direction.
        plan.UnitsAffected       = await ScalarDoubleAsync("SELECT COALESCE(SUM(quantity),0) FROM `" + PlanTable + "`;");
        plan.RowsSkipped         = await ScalarIntAsync("SELECT COUNT(*) FROM `" + PlanTable + "` WHERE new_idx IS NULL;");
        // A NULL transferid becomes "" so the list holds no nulls.
        plan.UnpairedTransfers.AddRange(await PelbeVanDb.MySQLSelectTAsync(SqlUnpairedTransfers, r => r.IsDBNull(r.GetOrdinal("transferid")) ? "" : r.GetString("transferid")));
        plan.AmbiguousTransfers.AddRange(await PelbeVanDb.MySQLSelectTAsync(SqlAmbiguousTransfers, r => r.IsDBNull(r.GetOrdinal("transferid")) ? "" : r.GetString("transferid")));
        // The four guards are measured only here; ApplyAsync trusts these stored numbers and does
        // not re-measure them.
        plan.GuardSameVariant    = await ScalarIntAsync(SqlGuardSameVariant);
        plan.GuardStaleRows      = await ScalarIntAsync(SqlGuardStale);
        plan.GuardAmbiguousTarget= await ScalarIntAsync(SqlGuardAmbiguousTarget);
        plan.GuardMissingStockRow= await ScalarIntAsync(SqlGuardMissingStockRow);
        // These totals are the baseline that ApplyAsync compares against after its writes, within
        // a tolerance of 0.0001.
        plan.SumInBefore         = await ScalarDoubleAsync("SELECT COALESCE(SUM(stock_in),0) FROM `stock_available`;");
        plan.SumOutBefore        = await ScalarDoubleAsync("SELECT COALESCE(SUM(stock_out),0) FROM `stock_available`;");
        plan.StockRowsBefore     = await ScalarIntAsync("SELECT COUNT(*) FROM `stock_available`;");
        // Only negative stock_in is counted, and ApplyAsync uses the same definition for its
        // after-count.
        plan.NegativesBefore     = await ScalarIntAsync("SELECT COUNT(*) FROM `stock_available` WHERE stock_in < 0;");

        // Runs last because the report reads GuardsPassed and every count set above.
        plan.Report = BuildReport(plan);

        // Leave no plan table behind when there is nothing to do.
        if (!plan.HasWork)
            await PelbeVanDb.MySQLWork_NONSYNCAsync("DROP TABLE IF EXISTS `" + PlanTable + "`;");

        // When there is work, the plan table stays in place for ApplyAsync to read.
        return plan;
    }

    /// <summary>
    /// Builds a plain-text summary. Collapsed masters are listed up to 30, so with 45 the report
    /// shows 30 lines and then "… and 15 more".
    /// </summary>
    private static string BuildReport(RepairPlan p)
    {
        var sb = new StringBuilder();
        sb.AppendLine("CENTRAL SYNC — VARIANT REPAIR");
        sb.AppendLine("=============================");
        sb.AppendLine();
        sb.AppendLine($"Collapsed variant masters to rebuild : {p.CollapsedMasters.Count}");
        foreach (var m in p.CollapsedMasters.Take(30))
            sb.AppendLine($"    UID {m.Uid}: master holds {m.MasterVariants}, purchases hold {m.InventoryVariants}");
        if (p.CollapsedMasters.Count > 30) sb.AppendLine($"    … and {p.CollapsedMasters.Count - 30} more");
        sb.AppendLine();
        sb.AppendLine($"Transfer rows on the wrong variant   : {p.RowsToFix}");
        sb.AppendLine($"    across {p.TransfersAffected} transfers, {p.ItemsAffected} items, {p.UnitsAffected:0.##} units");
        // These rows are already included in the count printed two lines up.
        sb.AppendLine($"    will be SKIPPED (size missing here): {p.RowsSkipped}");
        sb.AppendLine();
        // These are left untouched on purpose rather than guessed at.
        if (p.UnpairedTransfers.Count > 0)
            sb.AppendLine($"Transfers with no matching payload   : {p.UnpairedTransfers.Count} " +
                $"({Sample(p.UnpairedTransfers)}) — normal for transfers raised here; left untouched");
        if (p.AmbiguousTransfers.Count > 0)
            sb.AppendLine($"Transfers matching several payloads  : {p.AmbiguousTransfers.Count} " +
                $"({Sample(p.AmbiguousTransfers)}) — too alike to tell apart; left untouched");
        // A separating blank line is written only if at least one of the two lists above printed.
        if (p.UnpairedTransfers.Count > 0 || p.AmbiguousTransfers.Count > 0) sb.AppendLine();
        sb.AppendLine("GUARDS (all must be 0)");
        sb.AppendLine($"    row already on its target variant : {p.GuardSameVariant}");
        sb.AppendLine($"    plan row stale vs stocktransfer   : {p.GuardStaleRows}");
        sb.AppendLine($"    target size ambiguous in master   : {p.GuardAmbiguousTarget}");
        sb.AppendLine($"    stock row missing for a debit     : {p.GuardMissingStockRow}");
        // Uses the same GuardsPassed check that lets ApplyAsync proceed.
        sb.AppendLine($"    => {(p.GuardsPassed ? "PASSED" : "*** FAILED — apply is blocked ***")}");
        sb.AppendLine();
        sb.AppendLine("STOCK BEFORE");
        sb.AppendLine($"    rows {p.StockRowsBefore}, sum_in {p.SumInBefore:0.##}, sum_out {p.SumOutBefore:0.##}, negatives {p.NegativesBefore}");
        sb.AppendLine();
        sb.AppendLine("The apply MOVES stock between variants; it never creates or destroys");
        sb.AppendLine("any. sum_in and sum_out must come out identical, and that is checked");
        sb.AppendLine("inside the transaction — a mismatch rolls the whole thing back.");
        return sb.ToString();
    }

    /// <summary>
    /// Shows up to 8 ids in full. With 11 ids it prints the first 8 followed by ", +3 more".
    /// </summary>
    private static string Sample(List<string> ids) =>
        ids.Count <= 8 ? string.Join(", ", ids) : string.Join(", ", ids.Take(8)) + $", +{ids.Count - 8} more";

    // ------------------------------------------------------------------
    // APPLY — one transaction. Nothing partial on disk, and the plan table
    // stays in place either way.
    // ------------------------------------------------------------------
    public static async Task<string> ApplyAsync(RepairPlan plan, IProgress<string>? progress = null)
    {
        // The decision rests solely on the guard counts stored during analysis.
        if (!plan.GuardsPassed)
            return "Refused: guards did not pass. Re-run the analysis.";

        var sb = new StringBuilder();
        // Uses a dedicated connection instead of the PelbeVanDb helpers so that every statement
        // below shares one transaction.
        await using var cn = new MySqlConnection(PelbeVanDb.strProvider);
        await cn.OpenAsync();
        // Disposed in the finally block whether the transaction commits or rolls back.
        var tx = await cn.BeginTransactionAsync();
        try
        {
            // 1) Rebuild the collapsed variant masters.
            int masters = 0;
            foreach (var m in plan.CollapsedMasters)
            {
                progress?.Report($"Rebuilding variant master for UID {m.Uid}…");
                // Rebuilds the master JSON for this uid; the helper returns "" when the query
                // yields NULL.
                var json = await ScalarAsync(cn, tx, SqlRebuildMasterJson,
                    new Dictionary<string, object?> { ["@uid"] = m.Uid });
                // An empty result skips this uid without counting it as rebuilt.
                if (string.IsNullOrWhiteSpace(json)) continue;
                // The server measures the rebuilt Variants array so the check uses MySQL's own
                // JSON length, the same measure used during analysis.
                var rebuilt = await ScalarIntAsync(cn, tx,
                    "SELECT JSON_LENGTH(CAST(@j AS JSON), '$.Variants');",
                    new Dictionary<string, object?> { ["@j"] = json });
                // The rebuild may never shrink the master. For example, a master of 3 variants
                // rebuilt to 2 throws, and the catch rolls back every master already rebuilt in
                // this loop.
                if (rebuilt < m.MasterVariants)
                    throw new InvalidOperationException($"UID {m.Uid}: rebuild would drop the master from {m.MasterVariants} to {rebuilt} variants.");

                // Removes every `items` row for the uid, not only the latest, so afterwards the
                // uid's master is the single row inserted next.
                await ExecAsync(cn, tx, "DELETE FROM `itemvariant` WHERE `mode`='items' AND `refno`=@uid;",
                    new Dictionary<string, object?> { ["@uid"] = m.Uid });
                await ExecAsync(cn, tx,
                    "INSERT INTO `itemvariant` (`mode`,`refno`,`moredetails`) VALUES ('items',@uid,@j);",
                    new Dictionary<string, object?> { ["@uid"] = m.Uid, ["@j"] = json });
                // Counts only masters actually replaced, excluding those skipped for an empty
                // rebuild.
                masters++;
            }
            sb.AppendLine($"Variant masters rebuilt : {masters}");

            // 2) Move the stock, then re-point the transfer rows.
            progress?.Report("Moving stock to the correct variants…");
            // Debit and credit read the same resolved plan rows, so the amount removed from old
            // variants equals the amount added to new ones.
            int debited = await ExecAsync(cn, tx, SqlStockDebit);
            int credited = await ExecAsync(cn, tx, SqlStockCredit);
            // Re-points the same resolved plan rows whose stock just moved; skipped rows keep
            // their old variant and stock.
            int repaired = await ExecAsync(cn, tx, SqlRepointRows);
            sb.AppendLine($"Stock rows debited      : {debited}");
            sb.AppendLine($"Stock rows credited     : {credited}");
            sb.AppendLine($"Transfer rows corrected : {repaired}");

            // 3) Prove it before committing.
            progress?.Report("Verifying…");
            // Reads inside the open transaction, so every check sees the uncommitted writes above.
            int stillWrong = await ScalarIntAsync(cn, tx, SqlVerifyStillWrong);
            var sumIn  = await ScalarDoubleAsync(cn, tx, "SELECT COALESCE(SUM(stock_in),0) FROM `stock_available`;");
            var sumOut = await ScalarDoubleAsync(cn, tx, "SELECT COALESCE(SUM(stock_out),0) FROM `stock_available`;");
            var negAfter = await ScalarIntAsync(cn, tx, "SELECT COUNT(*) FROM `stock_available` WHERE stock_in < 0;");
            if (stillWrong != 0)
                throw new InvalidOperationException($"{stillWrong} rows still hold the wrong variant after the update.");
            // Exact equality is not required because the sums are doubles. A drift of 0.00005
            // passes, while a lost unit of 1 throws and rolls back.
            if (Math.Abs(sumIn - plan.SumInBefore) > 0.0001 || Math.Abs(sumOut - plan.SumOutBefore) > 0.0001)
                throw new InvalidOperationException(
                    $"Stock totals changed: in {plan.SumInBefore:0.##}->{sumIn:0.##}, out {plan.SumOutBefore:0.##}->{sumOut:0.##}.");
            // Only an increase blocks the commit; negatives that already existed before the apply
            // are tolerated.
            if (negAfter > plan.NegativesBefore)
                throw new InvalidOperationException($"The move drove {negAfter - plan.NegativesBefore} variant(s) negative.");

            // Reached only after all three checks hold, so the commit never saves a move whose
            // totals shifted.
            await tx.CommitAsync();
            sb.AppendLine();
            sb.AppendLine($"Stock conserved: sum_in {sumIn:0.##}, sum_out {sumOut:0.##} (unchanged).");
            sb.AppendLine($"Negative rows  : {negAfter} (was {plan.NegativesBefore}).");
            // Skipped rows were left alone because every plan-driven statement filters on new_idx
            // IS NOT NULL. A fresh analysis after the variants exist will resolve them.
            if (plan.RowsSkipped > 0)
                sb.AppendLine($"SKIPPED {plan.RowsSkipped} row(s) whose size does not exist on this branch — " +
                              "accept the item's variants, then run this again.");
            sb.AppendLine();
            sb.AppendLine("COMMITTED. The plan is kept in `" + PlanTable + "` as the audit trail.");
            return sb.ToString();
        }
        catch (Exception ex)
        {
            // Undoes the rebuilt masters, the stock moves and the re-pointing together. The plan
            // table was written on other connections and is left as it is.
            await tx.RollbackAsync();
            // The partial log shows the steps that ran before the failure, all of which have now
            // been undone.
            return $"ROLLED BACK — nothing was changed.\n\n{ex.Message}\n\n{sb}";
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Runs outside any transaction through PelbeVanDb. An empty or non-numeric result reads as 0.
    /// </summary>
    private static async Task<int> ScalarIntAsync(string sql)
    {
        var s = await PelbeVanDb.MySQLStringAsync(sql, "", false);
        return int.TryParse(s, out var v) ? v : 0;
    }

    /// <summary>
    /// Same as the int version, but parses a double and falls back to 0.0.
    /// </summary>
    private static async Task<double> ScalarDoubleAsync(string sql)
    {
        var s = await PelbeVanDb.MySQLStringAsync(sql, "", false);
        return double.TryParse(s, out var v) ? v : 0.0;
    }

    /// <summary>
    /// Binds each named parameter on the shared connection and transaction and returns the affected
    /// row count that MySqlConnector reports.
    /// </summary>
    private static async Task<int> ExecAsync(MySqlConnection cn, MySqlTransaction tx, string sql,
                                              Dictionary<string, object?>? ps = null)
    {
        await using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var kv in ps ?? new Dictionary<string, object?>())
            cmd.Parameters.AddWithValue(kv.Key, kv.Value);
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the first column of the first row as text, with NULL or DBNull returned as "".
    /// </summary>
    private static async Task<string> ScalarAsync(MySqlConnection cn, MySqlTransaction tx, string sql,
                                                   Dictionary<string, object?>? ps = null)
    {
        await using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var kv in ps ?? new Dictionary<string, object?>())
            cmd.Parameters.AddWithValue(kv.Key, kv.Value);
        var o = await cmd.ExecuteScalarAsync();
        return o is null || o is DBNull ? "" : o.ToString() ?? "";
    }

    /// <summary>
    /// Transaction-bound form used inside ApplyAsync. An unparseable value reads as 0.
    /// </summary>
    private static async Task<int> ScalarIntAsync(MySqlConnection cn, MySqlTransaction tx, string sql,
                                                   Dictionary<string, object?>? ps = null)
    {
        var s = await ScalarAsync(cn, tx, sql, ps);
        return int.TryParse(s, out var v) ? v : 0;
    }

    /// <summary>
    /// Transaction-bound double form. An unparseable value reads as 0.0.
    /// </summary>
    private static async Task<double> ScalarDoubleAsync(MySqlConnection cn, MySqlTransaction tx, string sql,
                                                        Dictionary<string, object?>? ps = null)
    {
        var s = await ScalarAsync(cn, tx, sql, ps);
        return double.TryParse(s, out var v) ? v : 0.0;
    }

    // ==================================================================
    public sealed class RepairPlan
    {
        /// <summary>
        /// Counts every plan row, including those whose target variant could not be resolved.
        /// </summary>
        public int RowsToFix { get; set; }
        public int TransfersAffected { get; set; }
        public int ItemsAffected { get; set; }
        public double UnitsAffected { get; set; }
        /// <summary>
        /// Plan rows with a NULL new_idx, which every apply statement leaves untouched.
        /// </summary>
        public int RowsSkipped { get; set; }
        public int GuardSameVariant { get; set; }
        public int GuardStaleRows { get; set; }
        public int GuardAmbiguousTarget { get; set; }
        public int GuardMissingStockRow { get; set; }
        public double SumInBefore { get; set; }
        public double SumOutBefore { get; set; }
        public int StockRowsBefore { get; set; }
        public int NegativesBefore { get; set; }

        /// <summary>
        /// Get-only lists that AnalyseAsync fills in place.
        /// </summary>
        public List<CollapsedMaster> CollapsedMasters { get; } = new();
        public List<string> UnpairedTransfers { get; } = new();
        public List<string> AmbiguousTransfers { get; } = new();
        public string Report { get; set; } = "";

        /// <summary>
        /// All four guard counts must be exactly zero; any single nonzero count blocks ApplyAsync.
        /// </summary>
        public bool GuardsPassed => GuardSameVariant == 0 && GuardStaleRows == 0
                                 && GuardAmbiguousTarget == 0 && GuardMissingStockRow == 0;

        /// <summary>
        /// True when a master needs rebuilding or at least one plan row has a resolved target. For
        /// example, with 5 rows to fix and 5 skipped, and no collapsed masters, there is nothing to
        /// do.
        /// </summary>
        public bool HasWork => CollapsedMasters.Count > 0 || RowsToFix > RowsSkipped;
    }

    /// <summary>
    /// One result row of the collapsed-master query. MasterVariants is the floor the rebuilt master
    /// must reach in ApplyAsync.
    /// </summary>
    public sealed class CollapsedMaster
    {
        public string Uid { get; init; } = "";
        public int MasterVariants { get; init; }
        public int InventoryVariants { get; init; }
    }
}
