using System.Collections.ObjectModel;
using System.Data;

namespace ZendeRix.Models
{
    /// <summary>
    /// A lead import from a spreadsheet: the sheet's rows (dtExcel), the columns of the leads
    /// table (mdDbCols) and which sheet column fills which table column (cols).
    /// </summary>
    public class MainClass
    {
        public DataTable dtExcel { get; set; } = new DataTable();
        public ObservableCollection<excelCols> cols { get; set; } = new();
        public ObservableCollection<dbCols> mdDbCols { get; set; } = new();
    }
}
