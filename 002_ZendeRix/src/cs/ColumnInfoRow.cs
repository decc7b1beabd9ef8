namespace ZendeRix.cs
{
    /// <summary>A row of SHOW COLUMNS: the column's name.</summary>
    public class ColumnInfoRow
    {
        public string? Field { get; set; }
    }
}
