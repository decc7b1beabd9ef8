namespace ZendeRix.Models
{
    /// <summary>
    /// One module of the MIS dashboard (sales, purchases, money, ...) as it stood after its load:
    /// title, key, icon, the status lines of its tile and its total. Order keeps the modules in
    /// the order asked for, whatever order their loads finish in.
    /// </summary>
    public class MisModuleSnapshot
    {
        public string Title { get; set; } = "";
        public string Key { get; set; } = "";
        public string Icon { get; set; } = "";
        public double Total { get; set; }
        public int Order { get; set; }
        public List<MisStatusRow> Rows { get; set; } = new();

        /// <summary>Takes the filled status lines (Status1..12 with their values) of the model's tile.</summary>
        public static MisModuleSnapshot From(MainBussinessModel model, string title, string key, string icon, double subTotal)
        {
            var s = model.businessStatus;
            var pairs = new (string Status, double Value)[]
            {
                (s.Status1, s.Value1), (s.Status2, s.Value2), (s.Status3, s.Value3), (s.Status4, s.Value4),
                (s.Status5, s.Value5), (s.Status6, s.Value6), (s.Status7, s.Value7), (s.Status8, s.Value8),
                (s.Status9, s.Value9), (s.Status10, s.Value10), (s.Status11, s.Value11), (s.Status12, s.Value12)
            };
            return new MisModuleSnapshot
            {
                Title = title,
                Key = key,
                Icon = icon,
                Total = subTotal,
                Rows = pairs.Where(p => !string.IsNullOrEmpty(p.Status))
                            .Select(p => new MisStatusRow { Status = p.Status, Value = p.Value }).ToList()
            };
        }
    }
}
