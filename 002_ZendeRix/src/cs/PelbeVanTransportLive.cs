using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    /// <summary>
    /// Cross-device live sync for the TRANSPORT driver form. The transport tables are MySQL-ONLY (no local
    /// mirror), so the driver's poll reads a STAMP off MySQL — counts + MAX(updated_at) of the three
    /// transport tables — and reloads only when it changes.
    ///
    /// `Raise(tripNo)` lets in-process writers wake subscribers immediately after a commit;
    /// polling the stamp stays as the cross-process fallback.
    /// </summary>
    public static class PelbeVanTransportLive
    {
        /// <summary>
        /// Fires whenever a transport-driver write commits. Subscribers receive the affected
        /// TripNo so the wakeup can be routed only to the driver who owns that trip.
        /// </summary>
        public static event Action<string>? Changed;

        /// <summary>Caller-side push entry point. Call this after a confirmed MySQL commit.
        /// Safe to call with a null/empty trip.</summary>
        public static void Raise(string tripNo)
        {
            // The handler list is read once, so a subscriber leaving at the same moment cannot
            // cause a null call. Null trips reach subscribers as "". If one handler throws, the
            // handlers after it are not called, and the exception stays here instead of failing
            // the commit path.
            try { Changed?.Invoke(tripNo ?? ""); } catch { /* subscriber fault must not break caller */ }
        }

        /// <summary>
        /// Cheap change-signature. Any write to a transport row changes at least one MAX(updated_at)
        /// or a COUNT. A null result is returned as "".
        /// </summary>
        public static async Task<string> StampAsync(string cs = "") =>
            await PelbeVanDb.MySQLStringAsync(
                "SELECT CONCAT_WS('|', " +
                "(SELECT COUNT(*) FROM `transport_trip`), (SELECT COALESCE(MAX(`updated_at`),'') FROM `transport_trip`), " +
                "(SELECT COUNT(*) FROM `transport_order`), (SELECT COALESCE(MAX(`updated_at`),'') FROM `transport_order`), " +
                "(SELECT COUNT(*) FROM `transport_permit`), (SELECT COALESCE(MAX(`updated_at`),'') FROM `transport_permit`));",
                null, cs) ?? "";

        /// <summary>
        /// Per-trip DRIVER-event stamp, scoped to one TripNo so the SQL stays cheap when many
        /// trips are active.
        /// </summary>
        /// <param name="tripNo">the trip being driven. Empty returns "". Each event-bearing column
        /// (status, start_odo, end_odo, arrive_reading, depart_reading, site_arrival, site_departure,
        /// pod_received, pod_file, the Stamps detail) is concatenated into one string so any change
        /// in any of them changes the stamp.</param>
        /// <param name="cs">optional MySQL connection string override.</param>
        public static async Task<string> TripDriverStampAsync(string tripNo, string cs = "")
        {
            // A null or empty trip gets "" without a query. A null result from the query also
            // becomes "", so both cases give the same stamp and the caller sees no change.
            if (string.IsNullOrEmpty(tripNo)) return "";
            // CONCAT_WS skips NULL arguments. The COALESCE wrappers turn the nullable columns into
            // '', so a null value still takes its place between the '|' separators and the fields
            // after it do not shift.
            const string sql =
                "SELECT CONCAT_WS('|', " +
                    "`status`, `start_odo`, `end_odo`, `arrive_reading`, `depart_reading`, " +
                    "COALESCE(`site_arrival`,''), COALESCE(`site_departure`,''), " +
                    "`pod_received`, `pod_file`, " +
                    "COALESCE(CAST(`moredetails`->'$.Stamps' AS CHAR),'')" +
                ") FROM `transport_trip` WHERE `trip_no` = @t;";
            // The trip number is bound as a parameter, not spliced into the SQL text.
            return await PelbeVanDb.MySQLStringAsync(sql, new Dictionary<string, object> { ["@t"] = tripNo }, cs) ?? "";
        }
    }
}
