namespace ZendeRix.Models
{
    /// <summary>A room of the room master (`room_master` row) with its type.</summary>
    public class RoomModel
    {
        public int Id { get; set; }
        public string RoomNo { get; set; } = "";
        public string Block { get; set; } = "";
        public string Floor { get; set; } = "";
        /// <summary>The room's type; null when it has none.</summary>
        public RoomTypeModel? SelectedType { get; set; }
        /// <summary>RoomStatuses.Active or RoomStatuses.Maintenance.</summary>
        public string Status { get; set; } = RoomStatuses.Active;
        public string Notes { get; set; } = "";

        /// <summary>Block, floor and type in one line for pickers, e.g. "Block A · Floor 1 · Deluxe" (blank parts left out).</summary>
        public string Detail => string.Join(" · ", new[]
        {
            string.IsNullOrWhiteSpace(Block) ? null : "Block " + Block.Trim(),
            string.IsNullOrWhiteSpace(Floor) ? null : "Floor " + Floor.Trim(),
            string.IsNullOrWhiteSpace(SelectedType?.Name) ? null : SelectedType!.Name.Trim()
        }.Where(p => p != null));

        public override string ToString() => RoomNo;
    }
}
