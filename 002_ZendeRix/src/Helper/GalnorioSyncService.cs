using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Helper;

/// <summary>
/// Periodically polls Galnorio for new sync events (orders, products,
/// service requests) and either merges them into the running POS tables or
/// raises events so the operator is notified.
///
/// The hosting POS is expected to call <see cref="Start"/>; closing the POS
/// should also call <see cref="Stop"/> so the timer is disposed.
///
/// Concurrency notes: every tick is single-flight via <see cref="_running"/>;
/// overlapping ticks are silently dropped.
/// </summary>
public static class GalnorioSyncService
{
	/// <summary>
	/// _gate serialises Start and Stop. _running is a 0/1 flag that is only changed through
	/// Interlocked.
	/// </summary>
	private static readonly object _gate = new object();
	private static Timer _timer;
	private static int _running;

	/// <summary>
	/// Fired for ORDER events. Hosting code typically forwards to the POS so the
	/// new order appears in its order list / running-orders OrderBoard.
	///
	/// When the order payload carries a non-empty
	/// <see cref="GalnorioOrderPayload.ParentOrderId"/> and running-order merging
	/// is enabled, the items are first spliced into PelbeVan's own running order
	/// via <see cref="PwaApiServer.AppendGalnorioRunningOrderAsync"/>, a KOT is
	/// printed for the new lines, and the inbox row is marked
	/// <c>ACCEPTED</c>. <see cref="NewOrderReceived"/> is then NOT raised for
	/// that event. The append is treated as success when it returns a non-empty
	/// RefNo. Any failure falls back to raising this event so the operator can
	/// still act.
	/// </summary>
	public static event Action<GalnorioSyncEvent, GalnorioOrderPayload> NewOrderReceived;

	/// <summary>Fired for SERVICE_REQUEST events (water / tissue / cutlery follow-ups).</summary>
	public static event Action<GalnorioSyncEvent, GalnorioServiceRequestPayload> ServiceRequestReceived;

	/// <summary>
	/// Fired AFTER a cloud ORDER event with <c>ParentOrderId</c> is successfully
	/// appended to PelbeVan's running order and the matching KOT print has
	/// completed. The hosting code typically uses this to refresh its order list.
	///
	/// The string argument is the PelbeVan RefNo of the running
	/// order that received the items.
	/// </summary>
	public static event Action<string, GalnorioOrderPayload> RunningOrderAppended;

	/// <summary>
	/// Start polling at the configured interval. No-op when Galnorio is disabled.
	/// Idempotent: calling Start twice replaces the previous timer.
	/// </summary>
	public static void Start()
	{
		lock (_gate)
		{
			// Stop takes the same lock. Monitor locks are re-entrant, so this nested call does not
			// block.
			Stop();
			if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable)
				return;
			// The interval has a floor of 10 seconds. For example, PullInterval 3 gives 10 s. The
			// first tick comes 2 s after Start.
			var interval = TimeSpan.FromSeconds(Math.Max(10, SettingsModel._PelbevanSet.ecom.galnorio.PullInterval));
			// The callback discards the task and returns at once. Overlapping ticks are rejected
			// inside TickAsync.
			_timer = new Timer(_ => _ = TickAsync(), null, TimeSpan.FromSeconds(2), interval);
		}
	}

	/// <summary>
	/// Self-contained auto-poll wiring, safe to call repeatedly (the
	/// subscription is made only once via <see cref="_autoPollWired"/>).
	///
	/// 1. Subscribe to the Galnorio settings' <c>PropertyChanged</c> so a live
	///    Enable / PullInterval edit restarts the poller.
	/// 2. Call <see cref="Start"/> once unconditionally - it self-checks
	///    <c>Enable</c> and no-ops when off.
	/// </summary>
	public static void StartAutoPollIfEnabled()
	{
		// The handler is attached at most once, even if this method is called repeatedly or
		// concurrently.
		if (Interlocked.CompareExchange(ref _autoPollWired, 1, 0) == 0)
		{
			SettingsModel._PelbevanSet.ecom.galnorio.PropertyChanged += (_, args) =>
			{
				// Selective restart - only PullInterval / Enable affect the timer.
				if (args.PropertyName == "Enable"
					|| args.PropertyName == "PullInterval")
				{
					Start();
				}
			};
		}
		// This runs on every call, so each call recreates the timer.
		Start();
	}

	private static int _autoPollWired;

	/// <summary>Stop the periodic poller. Safe to call multiple times.</summary>
	public static void Stop()
	{
		lock (_gate)
		{
			_timer?.Dispose();
			_timer = null;
		}
	}

	/// <summary>
	/// One polling round: pull, dispatch each event to a typed handler, then
	/// ack the successfully-handled ids. Failed handlers leave their event in
	/// the queue for the next tick.
	/// </summary>
	public static async Task TickAsync(CancellationToken cancellationToken = default)
	{
		// A tick that starts while another is running is dropped, not queued.
		if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
		try
		{
			if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable)
				return;

			var pull = await GalnorioHelper.PullAsync(cancellationToken);
			if (!pull.Ok || pull.Data == null) return;

			var events = pull.Data.Events ?? new List<GalnorioSyncEvent>();
			// This is the size of the pulled batch, counted before any event is handled.
			SettingsModel._PelbevanSet.ecom.galnorio.PendingCount = events.Count;
			SettingsModel._PelbevanSet.ecom.galnorio.LastSyncAt = DateTime.Now;

			if (events.Count == 0) return;

			var ackIds = new List<string>(events.Count);
			foreach (var ev in events)
			{
				try
				{
					// Only events whose handler returned true are acked. An event whose handler
					// returns false or throws stays in the cloud queue.
					if (await DispatchAsync(ev, cancellationToken)) ackIds.Add(ev.Id);
				}
				catch (Exception)
				{
					// Swallow per-event errors so a single bad event doesn't
					// stall the rest of the batch. The event will resurface
					// on the next tick.
				}
			}

			if (ackIds.Count > 0) await GalnorioHelper.AckAsync(ackIds, cancellationToken);
		}
		finally
		{
			// The flag is reset on every exit path, including early returns. Otherwise polling
			// would stop for good.
			Interlocked.Exchange(ref _running, 0);
		}
	}

	private static async Task<bool> DispatchAsync(GalnorioSyncEvent ev, CancellationToken ct)
	{
		// Matching ignores case. A null EntityType goes to UnknownHandler.
		switch ((ev.EntityType ?? "").ToUpperInvariant())
		{
			case "ORDER":
			{
				var payload = ev.PayloadAs<GalnorioOrderPayload>();
				if (payload == null) return true; // malformed payload - safe to ack so it doesn't loop forever
				return await OrderHandler(ev, payload, ct);
			}
			case "PRODUCT":
			{
				var payload = ev.PayloadAs<GalnorioProductPayload>();
				if (payload == null) return true;
				return await ProductHandler(ev, payload, ct);
			}
			case "SERVICE_REQUEST":
			{
				var payload = ev.PayloadAs<GalnorioServiceRequestPayload>();
				if (payload == null) return true;
				// Persist to galnorio_inbox FIRST so the data stays retrievable
				// later. If the inbox row is not committed we leave the event
				// for the next tick.
				if (!await PersistInboxAsync(ev)) return false;
				// With ServiceAlerts off, the request is still stored and acked; only the
				// notification is skipped.
				if (SettingsModel._PelbevanSet.ecom.galnorio.ServiceAlerts)
				{
					try { ServiceRequestReceived?.Invoke(ev, payload); }
					catch { /* swallow GUI errors */ }
				}
				return true;
			}
			default:
				return await UnknownHandler(ev, ct);
		}
	}

	/// <summary>
	/// Function pointers let callers (and tests) swap any handler without subclassing.
	///
	/// Before raising <see cref="NewOrderReceived"/>, the default order handler
	/// tries to merge the new lines into a running dine-in order if
	/// <c>Payload.ParentOrderId</c> is set. When that succeeds, the event is
	/// NOT raised, and the inbox row is stamped <c>ACCEPTED</c>.
	/// </summary>
	public static Func<GalnorioSyncEvent, GalnorioOrderPayload, CancellationToken, Task<bool>> OrderHandler { get; set; } = DefaultOrderHandler;
	public static Func<GalnorioSyncEvent, GalnorioProductPayload, CancellationToken, Task<bool>> ProductHandler { get; set; } = DefaultProductHandler;
	/// <summary>
	/// The default acks unknown entity types without storing them locally.
	/// </summary>
	public static Func<GalnorioSyncEvent, CancellationToken, Task<bool>> UnknownHandler { get; set; } = (_, _) => Task.FromResult(true);

	private static async Task<bool> DefaultOrderHandler(GalnorioSyncEvent ev, GalnorioOrderPayload p, CancellationToken ct)
	{
		// 1) Always persist to galnorio_inbox FIRST so the inbound data is
		//    retrievable later regardless of whether a GUI subscriber is
		//    wired. If the local write fails, leave the event un-acked -
		//    next tick retries.
		if (!await PersistInboxAsync(ev)) return false;

		// 1.5) If this event (pulled again) or another for the same entity already
		// carries a processed status in galnorio_inbox, copy that status onto this
		// row and stop here.
		try
		{
			// MAX over status strings compares alphabetically. If both READY and DELIVERED exist,
			// READY is copied. COALESCE yields '' when no other event has a processed status.
			var existingStatus = await PelbeVanDb.MySQLStringAsync(
				"SELECT COALESCE(MAX(`status`),'') FROM `galnorio_inbox` " +
				"WHERE `entity_type` = 'ORDER' AND `entity_id` = @eid " +
				"  AND `status` IN ('ACCEPTED','PREPARING','READY','DISPATCHED','DELIVERED','REJECTED')",
				new Dictionary<string, object>
				{
					["@eid"] = ev.EntityId ?? "",
				});
			if (!string.IsNullOrWhiteSpace(existingStatus))
			{
				await PelbeVanDb.MySQLWorkAsync(
					"UPDATE `galnorio_inbox` SET `status` = @s WHERE `event_id` = @evid",
					new Dictionary<string, object>
					{
						["@s"]   = existingStatus,
						["@evid"] = ev.Id ?? "",
					});
				// A repeated event for an order that was already handled is acked without
				// appending, printing or notifying.
				return true;
			}
		}
		catch (Exception) { /* fall through - treat as fresh placement */ }

		// 2) Running-order append: when this is a follow-up on an existing
		//    dine-in, splice the new items into PelbeVan's running order and
		//    print a KOT. On success we skip NewOrderReceived entirely.
		if (!string.IsNullOrWhiteSpace(p.ParentOrderId) && SettingsModel._PelbevanSet.ecom.galnorio.RunningOrders)
		{
			try
			{
				var refno = await TryAppendRunningOrderAsync(ev, p);
				if (!string.IsNullOrEmpty(refno))
					return true; // raise nothing - operator sees it via OrderBoard
			}
			catch (Exception)
			{
				// fall through to event-fire path on any helper error so the
				// operator still gets notified.
			}
		}

		// 3) Best-effort UI notification. The event is already persisted.
		try { NewOrderReceived?.Invoke(ev, p); }
		catch { /* swallow GUI errors */ }
		return true;
	}

	/// <summary>
	/// Append cloud items to PelbeVan's native running order and follow up with the
	/// matching KOT print. Returns the PelbeVan RefNo when the operation succeeded,
	/// otherwise an empty string.
	/// </summary>
	private static async Task<string> TryAppendRunningOrderAsync(GalnorioSyncEvent ev, GalnorioOrderPayload p)
	{
		// Re-map the cloud-shaped items (productId/variantId/qty/price) into
		// PelbeVan's local item identifiers. We look up each cloud line's local
		// `uidx` + canonical `Name` from the item list via the per-item
		// <c>moredetails.ecom.Galnorio.id</c> key.
		if (p.Items == null || p.Items.Count == 0) return "";

		var mapped = new List<(string uidxLocal, string nameLocal, double qty, double price, string varLocal)>(p.Items.Count);
		foreach (var item in p.Items)
		{
			// A cloud line whose ProductId matches no local item is skipped. If only some lines
			// match, only those are appended.
			var match = ItemsModel._itemList?.ItemList?.FirstOrDefault(x =>
				x?.moredetails?.ecom?.Galnorio?.id == item.ProductId);
			if (match == null || string.IsNullOrWhiteSpace(match.uidx))
			{
				continue;
			}
			// The variant id is kept only when it differs from the matched item's uidx.
			string varLocal = !string.IsNullOrWhiteSpace(item.VariantId) && item.VariantId != match.uidx
				? item.VariantId
				: "";
			// An unparseable UnitPrice becomes 0.
			mapped.Add((match.uidx, match.Name, item.Quantity, (double)DecimalString.ParseOrZero(item.UnitPrice), varLocal));
		}
		if (mapped.Count == 0) return "";

		// An empty RefNo makes the caller fall back to raising NewOrderReceived.
		var refno = await PwaApiServer.AppendGalnorioRunningOrderAsync(p.ParentOrderId, mapped);
		if (string.IsNullOrEmpty(refno)) return "";

		// Stamp the inbox row ACCEPTED so the operator's inbox reflects
		// that the cloud order has been processed locally.
		await GalnorioOrderStatus.UpdateInboxStatusAsync(ev.Id, GalnorioOrderStatus.Accepted);

		// Fire-and-forget accept towards the cloud.
		GalnorioHelper.AcceptOrderAsync(ev.EntityId, refno);

		// KOT print for the appended lines.
		await PelbeVanInvoiceHelper.printRunningKot(refno);

		// Surface the success event so the hosting POS view can refresh.
		try { RunningOrderAppended?.Invoke(refno, p); }
		catch { /* swallow GUI errors */ }

		return refno;
	}

	/// <summary>
	/// Default product handler: stores the event in <c>galnorio_inbox</c> and
	/// acks it once the row is committed. The hosting POS can swap in a
	/// custom <see cref="ProductHandler"/>.
	/// </summary>
	private static Task<bool> DefaultProductHandler(GalnorioSyncEvent ev, GalnorioProductPayload p, CancellationToken ct)
		=> PersistInboxAsync(ev);

	/// <summary>
	/// Idempotent insert into <c>galnorio_inbox</c> keyed on <c>event_id</c>,
	/// so re-pulling the same event won't double-write. Returns <c>true</c> when
	/// the row is committed (so the caller can ack the event); <c>false</c> on
	/// any DB error so the event stays in the cloud queue until the next tick.
	/// The payload is stored in the <c>moredetails</c> column.
	/// </summary>
	private static async Task<bool> PersistInboxAsync(GalnorioSyncEvent ev)
	{
		try
		{
			// A missing payload is stored as "{}".
			var jsonPayload = ev.Payload?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}";
			var parameters = new Dictionary<string, object>
			{
				["@eventId"]    = ev.Id ?? "",
				["@entityType"] = ev.EntityType ?? "",
				["@entityId"]   = ev.EntityId ?? "",
				["@payload"]    = jsonPayload,
			};
			return await PelbeVanDb.MySQLWorkAsync(
				@"INSERT INTO `galnorio_inbox`
					(`event_id`, `entity_type`, `entity_id`, `status`, `received_at`, `moredetails`)
					VALUES (@eventId, @entityType, @entityId, 'NEW', NOW(), @payload)
					ON DUPLICATE KEY UPDATE `received_at` = VALUES(`received_at`);",
				parameters);
		}
		catch (Exception)
		{
			return false;
		}
	}
}
