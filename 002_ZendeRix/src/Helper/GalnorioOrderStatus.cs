using Newtonsoft.Json.Linq;
using ZendeRix.Models.SalesModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Helper;

/// <summary>
/// Canonical Galnorio-facing order status tokens and the helpers that push a
/// local status change back to Galnorio (call from the POS workflow whenever
/// an order transitions - place, make, ready, dispatch, deliver, reject).
///
/// The cloud's <c>galnorio_inbox_status</c> enum is smaller than PelbeVan's POS
/// enum, so we expose only the values the cloud understands. Any other local
/// status (e.g. "Voided", "Cancelled") is not sent to the cloud -
/// the local invoice remains the source of truth.
/// </summary>
public static class GalnorioOrderStatus
{
	public const string New = "NEW";
	public const string Accepted = "ACCEPTED";
	public const string Rejected = "REJECTED";
	public const string Preparing = "PREPARING";
	public const string Ready = "READY";
	public const string Dispatched = "DISPATCHED";
	public const string Delivered = "DELIVERED";

	public static readonly string[] All =
	{
		New, Accepted, Rejected, Preparing, Ready, Dispatched, Delivered,
	};

	/// <summary>
	/// Static cache shared by every caller. It is refilled only when it is older than the TTL, or
	/// when it has never loaded.
	/// </summary>
	private static List<GalnorioCourier> _courierCache;
	private static DateTime _courierCacheAt = DateTime.MinValue;
	private static readonly TimeSpan _courierCacheTtl = TimeSpan.FromMinutes(10);

	/// <summary>
	/// Map a local PelbeVan order <c>status</c> to a Galnorio token.
	/// Returns <c>null</c> when the local status should not be sent (e.g. "Void",
	/// "Cancelled" or an unknown vendor-specific value) - callers should skip the
	/// push silently in that case.
	/// </summary>
	public static string MapPosStatusToCloud(string posStatus)
	{
		// A null status is treated as empty and maps to null. Matching trims and ignores case, so
		// " Placed " still maps to ACCEPTED.
		switch ((posStatus ?? "").Trim().ToLowerInvariant())
		{
			case "placed": return Accepted;
			case "making": return Preparing;
			case "ready": return Ready;
			case "finished": return Delivered;
			default: return null;
		}
	}

	/// <summary>
	/// One-stop helper for every POS code path that changes an order status.
	///
	/// Behaviour:
	/// 1. Sets <c>OrderStatus</c> + <c>status</c> on the local invoice (what the
	///    UI / stats / dashboards look at).
	/// 2. Appends a <c>SalesHistory</c> entry so the POS audit trail captures
	///    the transition - uses <c>Galnorio:&lt;status&gt;</c> as the mode tag so
	///    operators can tell it apart from chef/waiter timeline entries.
	///
	/// Caller is still expected to persist the order afterwards;
	/// this method only mutates in memory.
	/// </summary>
	public static void StampOrderStatus(OrderT orderx, string newStatus)
	{
		// A null order or a blank status leaves the invoice untouched and writes no history entry.
		if (orderx == null || string.IsNullOrWhiteSpace(newStatus)) return;

		orderx.OrderStatus = newStatus;
		orderx.status = newStatus;

		// History may be null, so it is created here so that the first transition is still
		// recorded.
		orderx.History ??= new List<SalesHistory>();
		orderx.History.Add(new SalesHistory
		{
			mode = $"Galnorio:{newStatus}",
			user = PelbevanPref._runtime?.LoginData?.userId ?? "",
			time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
			pelbevanId = PelbevanPref._runtime?._pelbevanVersionFileData?.id ?? 0,
		});
	}

	/// <summary>
	/// Just flips the inbox row's local <c>status</c> column - lets the UI
	/// (Order Board / Inbox tabs) mirror the inbound Galnorio state.
	/// </summary>
	public static async Task UpdateInboxStatusAsync(string galnorioEventOrEntityId, string newStatus)
	{
		// A blank id returns before any SQL runs. The WHERE matches either column, so passing an
		// order id updates every inbox event of that order.
		if (string.IsNullOrWhiteSpace(galnorioEventOrEntityId)) return;
		try
		{
			await PelbeVanDb.MySQLWorkAsync(
				"UPDATE `galnorio_inbox` SET `status` = @s WHERE `event_id` = @id OR `entity_id` = @id",
				new Dictionary<string, object> { ["@s"] = newStatus, ["@id"] = galnorioEventOrEntityId });
		}
		catch (Exception)
		{
			// table may not exist yet; safe to ignore - the local invoice is the source of truth
		}
	}

	/// <summary>
	/// Push a PelbeVan POS status change for a Galnorio-origin order back to the cloud.
	/// Always updates the local inbox row first (so the operator's Inbox tab
	/// reflects the state regardless of cloud reachability), then makes a best-effort
	/// REST call.
	/// </summary>
	/// <param name="galnorioOrderId">The cloud's canonical order id (<c>via_ref</c> in PelbeVan's invoice row).</param>
	/// <param name="newStatus">One of the <see cref="GalnorioOrderStatus"/> tokens.</param>
	/// <param name="note">Optional human-readable note appended to the cloud-side status log.</param>
	public static async Task PushOrderStatusAsync(string galnorioOrderId, string newStatus, string note = null)
	{
		if (string.IsNullOrWhiteSpace(galnorioOrderId)) return;

		// The inbox row is updated before the Enable check, so the local status changes even while
		// the integration is switched off.
		await UpdateInboxStatusAsync(galnorioOrderId, newStatus);

		if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable) return;

		try
		{
			await GalnorioHelper.UpdateOrderStatusAsync(galnorioOrderId, newStatus, note);
		}
		catch (Exception)
		{
			// best-effort; the local status is already stored
		}
	}

	private static async Task<List<GalnorioCourier>> GetCouriersCachedAsync()
	{
		if (_courierCache != null && DateTime.Now - _courierCacheAt < _courierCacheTtl)
			return _courierCache;
		var res = await GalnorioHelper.ListCouriersAsync();
		// After a failed fetch, the old list and timestamp are kept. Each later call then retries
		// the fetch until one succeeds, and meanwhile returns the stale list, or an empty one if
		// nothing ever loaded.
		if (res.Ok && res.Data != null)
		{
			_courierCache = res.Data.Couriers ?? new List<GalnorioCourier>();
			_courierCacheAt = DateTime.Now;
		}
		return _courierCache ?? new List<GalnorioCourier>();
	}

	/// <summary>
	/// Normalise a phone number for fuzzy comparison: strip every non-digit and
	/// keep only the trailing 10 digits so "+91 9123 45678" and
	/// "9123 45678" compare equal.
	/// </summary>
	private static string NormalizePhone(string p)
	{
		if (string.IsNullOrWhiteSpace(p)) return "";
		var digits = new string(p.Where(char.IsDigit).ToArray());
		// Example: "+91 98765 43210" gives the digits "919876543210" (12 digits), which are cut to
		// the last 10, "9876543210".
		if (digits.Length <= 10) return digits;
		return digits.Substring(digits.Length - 10);
	}

	/// <summary>
	/// Translate a PelbeVan staff <c>id_staff_reg</c> into the cloud's courier id.
	///
	/// We look in the staff row's <c>HRMmore.GalnorioCourierId</c>
	/// first (filled in by a previous lookup). On
	/// miss, we fall back to matching by phone against the cached courier list
	/// (10-min TTL) and back-fill the local field. Returns <c>null</c> when no
	/// match can be found - the caller treats that as "skip the push silently".
	/// </summary>
	public static async Task<string> ResolveCourierIdAsync(string staffId)
	{
		if (string.IsNullOrWhiteSpace(staffId)) return null;

		var staff = PelbevanPref._hrmModel?.EmployeeList?.FirstOrDefault(x => x.id_staff_reg == staffId);
		if (staff == null) return null;

		if (!string.IsNullOrWhiteSpace(staff.HRMmore.GalnorioCourierId))
			return staff.HRMmore.GalnorioCourierId;

		var staffPhone = NormalizePhone(staff.Mobile);
		// Fewer than 6 digits is too weak to match on. This also stops an empty staff number from
		// matching a courier whose phone normalises to "".
		if (staffPhone.Length < 6) return null;

		var couriers = await GetCouriersCachedAsync();
		// The courier must be active and have status ACCEPTED (compared ignoring case). When
		// several couriers share a number, the first in the list wins.
		var match = couriers.FirstOrDefault(c =>
			c.IsActive
			&& string.Equals(c.Status, Accepted, StringComparison.OrdinalIgnoreCase)
			&& NormalizePhone(c.Phone) == staffPhone);

		if (match == null) return null;

		// Written to the in-memory staff row, so the next call returns at the early check above
		// without a courier lookup.
		staff.HRMmore.GalnorioCourierId = match.Id;
		return match.Id;
	}

	/// <summary>
	/// Persist the assigned delivery boy to Galnorio. Called from every POS
	/// code path that edits an existing order (Cart Bill / Update, Delivery
	/// Assign modal, etc.) so the cloud stays in sync with what the operator
	/// sees locally.
	///
	/// No-ops silently when ANY of these are true:
	///   - the invoice is not Galnorio-origin (<c>via</c> != "Galnorio")
	///   - <c>via_ref</c> is empty (no cloud id to assign against)
	///   - <c>DelvryBoy</c> id is empty (operator removed the assignment)
	///   - the courier id cannot be resolved from the staff row
	/// </summary>
	public static async Task PushDeliveryBoyAssignmentAsync(OrderT orderx)
	{
		// The whole body is guarded. A failure in the courier lookup or in the cloud call never
		// reaches the caller.
		try
		{
			if (orderx == null) return;
			// Via is trimmed and compared ignoring case, so " galnorio " counts as Galnorio-origin.
			if (!string.Equals(orderx.Via?.Trim(), "Galnorio", StringComparison.OrdinalIgnoreCase)) return;
			if (string.IsNullOrWhiteSpace(orderx.ViaRef)) return;
			if (string.IsNullOrWhiteSpace(orderx.DelvryBoy)) return; // deliberate un-assign - nothing to push

			// Checked after the cheap field tests and before any network lookup.
			if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable) return;

			var courierId = await ResolveCourierIdAsync(orderx.DelvryBoy);
			if (string.IsNullOrWhiteSpace(courierId))
				return; // staff not yet linked to a cloud courier; safe to skip quietly

			await GalnorioHelper.AssignOrderCourierAsync(orderx.ViaRef, courierId);
		}
		catch (Exception)
		{
			// best-effort; the local assignment is already stored
		}
	}

	/// <summary>
	/// Write the Galnorio <c>moredetails</c> blob to the per-order table,
	/// replacing any existing row for the same <c>(Table, RefNo)</c>.
	/// </summary>
	public static async Task PersistMoredetailsAsync(
		string refNo,
		string table,
		string mode,
		InvMoreDetails md)
	{
		if (string.IsNullOrWhiteSpace(refNo) || string.IsNullOrWhiteSpace(table) || md == null) return;
		try
		{
			var jsonString = JsonConvert.SerializeObject(md, ZendeRixHelper.JsonSettings);

			// Upsert as DELETE then INSERT in a single command.
			await PelbeVanDb.MySQLWorkAsync(
				"DELETE FROM `moredetails` WHERE `Table` = @t AND `RefNo` = @r; " +
				"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES (@j, @t, @m, @r);",
				new Dictionary<string, object>
				{
					["@j"] = jsonString,
					["@t"] = table,
					["@m"] = mode ?? "",
					["@r"] = refNo,
				});
		}
		catch (Exception)
		{
			// silently ignore - persistence is best-effort
		}
	}

	/// <summary>
	/// Latest <c>moredetails</c> blob for an order, or <c>null</c> when nothing
	/// is stored or the stored value is not valid JSON.
	/// </summary>
	public static async Task<InvMoreDetails> LoadMoredetailsAsync(string refNo, string table)
	{
		if (string.IsNullOrWhiteSpace(refNo) || string.IsNullOrWhiteSpace(table))
			return null;
		try
		{
			var raw = await PelbeVanDb.MySQLStringAsync(
				"SELECT `MoreDetails` FROM `moredetails` WHERE `Table` = @t AND `RefNo` = @r LIMIT 1",
				new Dictionary<string, object>
				{
					["@t"] = table,
					["@r"] = refNo,
				}, "");
			// Empty or malformed JSON yields null instead of throwing.
			if (string.IsNullOrWhiteSpace(raw) || !ZendeRixHelper.IsValidJson(raw)) return null;
			return JsonConvert.DeserializeObject<InvMoreDetails>(raw);
		}
		catch (Exception) { return null; }
	}
}

