/*
 * Maps order statuses between the POS and Galnorio, records status changes on orders, and pushes
 * status and courier updates to Galnorio. PushOrderStatusAsync always updates the local inbox rows
 * first and only then, if Galnorio is enabled, sends the change to the remote side. Courier
 * resolution looks up the staff member, then uses their stored courier id, or else matches their
 * phone number against a courier list cached for ten minutes, and remembers the match. Per-row
 * metadata goes to and from the moredetails table as JSON. Every remote or database failure is
 * swallowed, so callers never see an exception.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static ZendeRix.Models.SalesModel;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Helpers for mapping Galnorio order statuses to and from the POS, stamping the
    /// SalesModel history, updating the local inbox row, pushing status / courier updates,
    /// and persisting / loading per-row metadata in the moredetails table.
    /// </summary>
    public static class GalnorioOrderStatus
    {
        /// <summary>
        /// These seven strings are the values used both in local inbox rows and in remote status
        /// updates, and All lists them in lifecycle order.
        /// </summary>
        public const string New = "NEW";
        public const string Accepted = "ACCEPTED";
        public const string Rejected = "REJECTED";
        public const string Preparing = "PREPARING";
        public const string Ready = "READY";
        public const string Dispatched = "DISPATCHED";
        public const string Delivered = "DELIVERED";
        public static readonly string[] All = { New, Accepted, Rejected, Preparing, Ready, Dispatched, Delivered };

        /// <summary>POS order status -> Galnorio status. Anything else (e.g. "pending") returns null.</summary>
        public static string MapPosStatusToCloud(string posStatus)
        {
            // Null becomes empty, then the value is trimmed and lowercased, so " Placed " maps to
            // ACCEPTED while "pending" or null map to null.
            switch ((posStatus ?? "").Trim().ToLowerInvariant())
            {
                case "placed": return Accepted;
                case "making": return Preparing;
                case "ready": return Ready;
                case "finished": return Delivered;
                default: return null;
            }
        }

        /// <summary>Sets the order status fields and appends one SalesModel.History entry.</summary>
        public static void StampOrderStatus(SalesModel.OrderT orderx, string newStatus)
        {
            // A null order or a blank status leaves the order untouched and adds no history entry.
            if (orderx == null || string.IsNullOrWhiteSpace(newStatus)) return;
            orderx.OrderStatus = newStatus;
            orderx.status = newStatus;
            // The list is created if needed so that Add cannot hit a null list.
            orderx.History ??= new List<SalesModel.SalesHistory>();
            // The entry mode is prefixed, for example "Galnorio:READY". The user is empty and the
            // id is 0 when runtime data is missing.
            orderx.History.Add(new SalesModel.SalesHistory
            {
                mode = "Galnorio:" + newStatus,
                time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                user = PelbevanPref._runtime?.LoginData?.userId ?? "",
                pelbevanId = PelbevanPref._runtime?._pelbevanVersionFileData?.id ?? 0,
            });
        }

        /// <summary>Updates the status of the local inbox row(s) matching the event or entity id.</summary>
        public static async Task UpdateInboxStatusAsync(string galnorioEventOrEntityId, string newStatus)
        {
            if (string.IsNullOrWhiteSpace(galnorioEventOrEntityId)) return;
            try
            {
                // The id is matched against both event_id and entity_id, so an order id updates
                // every inbox row for that entity, not just one event.
                await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `galnorio_inbox` SET `status` = @s WHERE `event_id` = @id OR `entity_id` = @id",
                    new Dictionary<string, object> { { "@s", newStatus }, { "@id", galnorioEventOrEntityId } }, "", "");
            }
            catch (Exception) { }
        }

        /// <summary>Push a POS-side status change back to the Galnorio cockpit. The remote call is skipped unless Galnorio is enabled.</summary>
        public static async Task PushOrderStatusAsync(string galnorioOrderId, string newStatus, string note = null)
        {
            if (string.IsNullOrWhiteSpace(galnorioOrderId)) return;

            // This runs before the Enable check, so the local status changes even while Galnorio
            // is disabled.
            await UpdateInboxStatusAsync(galnorioOrderId, newStatus);

            if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable) return;
            try
            {
                // A remote failure is ignored, and the caller gets no signal of it.
                await GalnorioHelper.UpdateOrderStatusAsync(galnorioOrderId, newStatus, note);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// This is shared static state. It is replaced only after a successful fetch and is
        /// otherwise left as it was.
        /// </summary>
        private static List<GalnorioCourier> _courierCache;
        private static DateTime _courierCacheAt = DateTime.MinValue;
        private static readonly TimeSpan _courierCacheTtl = TimeSpan.FromMinutes(10);

        private static async Task<List<GalnorioCourier>> GetCouriersCachedAsync()
        {
            // A list fetched less than ten minutes ago is returned without a network call.
            if (_courierCache != null && (DateTime.Now - _courierCacheAt) < _courierCacheTtl)
                return _courierCache;

            var result = await GalnorioHelper.ListCouriersAsync();
            // When the fetch fails, the previous list is kept and returned, or an empty list if
            // there has never been one.
            if (result.Ok && result.Data != null)
            {
                _courierCache = result.Data.Couriers ?? new List<GalnorioCourier>();
                _courierCacheAt = DateTime.Now;
            }
            return _courierCache ?? new List<GalnorioCourier>();
        }

        private static string NormalizePhone(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return "";
            // Only digits are kept, and then at most the last ten. For example, "+1 (555)
            // 010-2030" gives 15550102030, which has eleven digits and becomes 5550102030.
            var digits = new string(p.Where(char.IsDigit).ToArray());
            return digits.Length > 10 ? digits.Substring(digits.Length - 10) : digits;
        }

        public static async Task<string> ResolveCourierIdAsync(string staffId)
        {
            if (string.IsNullOrWhiteSpace(staffId)) return null;

            // The staff id comes from DelvryBoy and is looked up in the in-memory employee list.
            // An unknown id yields null.
            var staff = PelbevanPref._hrmModel?.EmployeeList?.FirstOrDefault(x => x.id_staff_reg == staffId);
            if (staff == null) return null;

            // A courier id already stored on the staff record wins, and no courier list is
            // fetched.
            if (!string.IsNullOrWhiteSpace(staff.HRMmore.GalnorioCourierId))
                return staff.HRMmore.GalnorioCourierId;

            var staffPhone = NormalizePhone(staff.Mobile);
            // Phones with fewer than six digits, including an empty one, are never matched.
            if (staffPhone.Length < 6) return null;

            var couriers = await GetCouriersCachedAsync();
            // Only active couriers whose Status equals ACCEPTED, compared case-insensitively, and
            // whose normalized phone equals the staff phone can match. The first such courier is
            // taken.
            var match = couriers.FirstOrDefault(c => c.IsActive
                && string.Equals(c.Status, Accepted, StringComparison.OrdinalIgnoreCase)
                && NormalizePhone(c.Phone) == staffPhone);
            if (match == null) return null;

            // Storing the id on the staff record lets later calls return at the stored-id check
            // above.
            staff.HRMmore.GalnorioCourierId = match.Id;
            return match.Id;
        }

        public static async Task PushDeliveryBoyAssignmentAsync(SalesModel.OrderT orderx)
        {
            try
            {
                // Each guard returns without error. Only Galnorio orders with a remote order id and
                // an assigned delivery staff id are pushed, and only while Galnorio is enabled.
                if (orderx == null) return;
                // Via is trimmed and compared case-insensitively, so " galnorio " qualifies.
                if (!string.Equals(orderx.Via?.Trim(), "Galnorio", StringComparison.OrdinalIgnoreCase)) return;
                if (string.IsNullOrWhiteSpace(orderx.ViaRef)) return;
                if (string.IsNullOrWhiteSpace(orderx.DelvryBoy)) return;
                if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable) return;

                var courierId = await ResolveCourierIdAsync(orderx.DelvryBoy);
                if (string.IsNullOrWhiteSpace(courierId)) return;

                // ViaRef is the remote order id, and the resolved courier id is assigned to it.
                await GalnorioHelper.AssignOrderCourierAsync(orderx.ViaRef, courierId);
            }
            catch (Exception) { }
        }

        /// <summary>Replaces the row for (Table, RefNo) in the moredetails metadata table by deleting and re-inserting it.</summary>
        public static async Task PersistMoredetailsAsync(string refNo, string table, string mode, SalesModel.InvMoreDetails md)
        {
            if (string.IsNullOrWhiteSpace(refNo) || string.IsNullOrWhiteSpace(table) || md == null) return;
            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(md, ZendeRixHelper.JsonSettings);
                // The delete and the insert go in one command, so this method leaves one row per
                // Table and RefNo pair. A null mode is stored as an empty string.
                await PelbeVanDb.MySQLWorkAsync(
                    "DELETE FROM `moredetails` WHERE `Table` = @t AND `RefNo` = @r; " +
                    "INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES (@j, @t, @m, @r);",
                    new Dictionary<string, object> { { "@j", json }, { "@t", table }, { "@m", mode ?? "" }, { "@r", refNo } }, "", "");
            }
            catch (Exception) { }
        }

        public static async Task<SalesModel.InvMoreDetails> LoadMoredetailsAsync(string refNo, string table)
        {
            if (string.IsNullOrWhiteSpace(refNo) || string.IsNullOrWhiteSpace(table)) return null;
            try
            {
                var json = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `MoreDetails` FROM `moredetails` WHERE `Table` = @t AND `RefNo` = @r LIMIT 1",
                    new Dictionary<string, object> { { "@t", table }, { "@r", refNo } }, "");
                // A missing row, empty text or invalid JSON returns null. The catch also returns
                // null, so callers cannot tell a failure apart from absent data.
                if (string.IsNullOrWhiteSpace(json) || !ZendeRixHelper.IsValidJson(json)) return null;
                return Newtonsoft.Json.JsonConvert.DeserializeObject<SalesModel.InvMoreDetails>(json);
            }
            catch (Exception) { return null; }
        }
    }
}
