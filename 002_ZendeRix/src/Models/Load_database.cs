/*
 * Maps a file column name to a database column name, and describes one database column by its
 * field, type, null, key and extra values.
 */
using System;

namespace ZendeRix.Models
{
    public class excelCols
    {
        public string fileCol { get; set; } = "";
        public string dbCol { get; set; } = "";
    }
    public class dbCols
    {
        public string Field { get; set; } = "";
        public string Type { get; set; } = "";
        public string Null { get; set; } = "";
        public string Key { get; set; } = "";
        public string Extra { get; set; } = "";
    }
}
