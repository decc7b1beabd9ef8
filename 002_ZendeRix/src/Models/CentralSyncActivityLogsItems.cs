/*
 * Fills a central sync activity log, a subclass of CentralSyncActivityLogs, from one
 * `centralsyncactivity` row. It then reads that row's sync_data as an item preview, but only when
 * central_table is "items". LoadFromDb sets the inherited fields and clears the cached preview, so
 * the next read of Preview deserializes the new data. IncomingVariants reads the variant rows out
 * of that preview, and the count, the flag and the summary text are all built from that list. Both
 * lazy values are worked out once and then cached, together with a flag that marks them as done.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.Linq;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.Models
{
    public class CentralSyncActivityLogsItems : CentralSyncActivityLogs
    {
        /// <summary>
        /// The cached result of _pendingItem; _previewResolved, not a null check, marks it as
        /// computed, so a null preview is also cached.
        /// </summary>
        private ItemsMain _preview;
        private bool _previewResolved;

        public List<CentralSyncActivityLogs> History { get; set; }

        /// <summary>Fills this log from its `centralsyncactivity` row; false when no row has that id.</summary>
        public async Task<bool> LoadFromDb(string id)
        {
            // A null or empty id returns false without querying.
            if (string.IsNullOrEmpty(id)) return false;
            // The id goes in as the @id parameter, and LIMIT 1 keeps at most one row; a missing
            // sync_time becomes DateTime.MinValue.
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`, `sync_id`, `sincamob_id`, `sincamob_name`, `sincamob_branch_id`, `central_sync_id`, `central_table`, `sync_mode`, " +
                "`sync_data`, `sync_time`, `status` FROM `centralsyncactivity` WHERE `id` = @id LIMIT 1;",
                r => new CentralSyncActivityLogs
                {
                    id = r.SafeInt("id"), sync_id = r.SafeInt("sync_id"), sincamob_id = r.SafeStr("sincamob_id"),
                    sincamob_name = r.SafeStr("sincamob_name"), sincamob_branch_id = r.SafeStr("sincamob_branch_id"),
                    central_sync_id = r.SafeStr("central_sync_id"), central_table = r.SafeStr("central_table"),
                    sync_mode = r.SafeStr("sync_mode"), sync_data = r.SafeStr("sync_data"),
                    sync_time = PelbeVanDb.MyGetDateTime(r, "sync_time") ?? DateTime.MinValue, status = r.SafeStr("status"),
                }, "", new Dictionary<string, object?> { ["@id"] = id });
            var row = rows.FirstOrDefault();
            if (row == null) return false;
            this.id = row.id; sync_id = row.sync_id; sincamob_id = row.sincamob_id; sincamob_name = row.sincamob_name;
            sincamob_branch_id = row.sincamob_branch_id; central_sync_id = row.central_sync_id; central_table = row.central_table;
            // An empty sync_data is stored as "{}" rather than left empty.
            sync_mode = row.sync_mode; sync_data = string.IsNullOrEmpty(row.sync_data) ? "{}" : row.sync_data; sync_time = row.sync_time; status = row.status;
            // Clears the preview cache so Preview deserializes the newly loaded sync_data instead
            // of returning an earlier result.
            _previewResolved = false;
            return true;
        }
        /// <summary>
        /// Deserializes again on every read; it is null unless central_table is exactly "items" and
        /// sync_data passes IsValidJson.
        /// </summary>
        public ItemsMain _pendingItem => central_table == "items" && ZendeRixHelper.IsValidJson(sync_data) 
            ? JsonConvert.DeserializeObject<ItemsMain>(sync_data) 
            : null;

        [JsonIgnore]
        public ItemsMain Preview
        {
            get
            {
                if (!_previewResolved)
                {
                    _preview = _pendingItem;
                    _previewResolved = true;
                }
                return _preview;
            }
        }

        private List<CentralSyncVariantRow> _incomingVariants;
        private bool _incomingVariantsResolved;

        [JsonIgnore]
        public List<CentralSyncVariantRow> IncomingVariants
        {
            get
            {
                if (!_incomingVariantsResolved)
                {
                    // A null at any step of the chain leaves _incomingVariants null, and that null
                    // is cached like any other result.
                    _incomingVariants = Preview?.moredetails?.CentralVariants?.Variants;
                    _incomingVariantsResolved = true;
                }
                // A null list comes back as a fresh empty list, so callers can use Count without
                // null checks; items added to that list are not kept.
                return _incomingVariants ?? new List<CentralSyncVariantRow>();
            }
        }

        [JsonIgnore]
        public bool HasIncomingVariants => IncomingVariants.Count > 0;

        [JsonIgnore]
        public int IncomingVariantCount => IncomingVariants.Count;

        [JsonIgnore]
        public string IncomingVariantSummary
        {
            get
            {
                if (!HasIncomingVariants) return "";

                // Shows at most six names and then the number left over; for eight variants A to H
                // it gives "A, B, C, D, E, F +2".
                string s = string.Join(", ", IncomingVariants.Take(6).Select(x => x.Name));
                if (IncomingVariants.Count > 6) s += " +" + (IncomingVariants.Count - 6);

                // The first non-blank Type becomes a prefix, e.g. "Size: S, M, L"; with none, only
                // the names are returned.
                string type = IncomingVariants.Select(x => x.Type).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
                return string.IsNullOrWhiteSpace(type) ? s : type + ": " + s;
            }
        }
    }
}
