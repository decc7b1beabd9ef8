/*
 * Declares the nested record types the partial class works with: draft audit lines, the calling
 * actor's permission flags, an outlet item list stamped with a watermark and UTC check time, and
 * per-audit system versus counted quantities.
 */
namespace ZendeRix.Helper {
	public static partial class PwaStockAuditApi {
		// Record for the value semantics; init-settable so positional
		// construction + `with` edits keep working.
		private sealed record DraftLine(string Key, string Uid, string Name, double Due, string Unit, string Code, string ImageUrl, string Location, string Batch) {
			/// <summary>
			/// Each property is declared explicitly and initialized from the same-named positional
			/// parameter, replacing the generated one.
			/// </summary>
			public string Key { get; init; } = Key;
			public string Uid { get; init; } = Uid;
			public string Name { get; init; } = Name;
			public double Due { get; init; } = Due;
			public string Unit { get; init; } = Unit;
			public string Code { get; init; } = Code;
			public string ImageUrl { get; init; } = ImageUrl;
			public string Location { get; init; } = Location;
			public string Batch { get; init; } = Batch;
		}

		public sealed record HostCaller(string ActorId, string ActorName, bool CanPost, bool ShowCost, bool NarrationMandatory, bool CanCreateItem);

		private sealed record OutletItems(ZendeRix.Models.ItemsModel.ItemsMainList Items, string Watermark, System.DateTime CheckedAtUtc);

		private sealed record LineQty(int AuditId, string Uid, double System, double Counted);
	}
}
