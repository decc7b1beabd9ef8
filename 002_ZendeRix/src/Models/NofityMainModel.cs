using System.Collections.ObjectModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One notification group of the bell (job card reminders, reorder, stock, expiry, ageing ...):
    /// its kind (mode), title, count and up to a page of rows.
    /// </summary>
    public class NofityMainModel
    {
        public string mode { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>How many matches there are (may exceed the rows kept in Data).</summary>
        public double Num { get; set; }
        public string SubHead { get; set; } = "";
        public ObservableCollection<NofitySingleModel> Data { get; set; } = new();
    }
}
