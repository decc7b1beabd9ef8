using System.Data;

namespace ZendeRix.Models
{
    /// <summary>One sheet of an Excel export: its heading and its rows.</summary>
    public class ExcelModel
    {
        public string Head { get; set; } = "";
        public DataTable table { get; set; } = new DataTable();
    }
}
