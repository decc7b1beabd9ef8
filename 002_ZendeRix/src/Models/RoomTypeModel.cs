namespace ZendeRix.Models
{
    /// <summary>A room type (`room_type` row): name, how many guests it takes, its rate and notes.</summary>
    public class RoomTypeModel
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int Capacity { get; set; } = 1;
        public double Rate { get; set; }
        public string Notes { get; set; } = "";

        public override string ToString() => Name;
    }
}
