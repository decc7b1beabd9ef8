namespace ZendeRix.cs
{
    /// <summary>What a <see cref="Logger"/> entry is about; the name is the entry's title.</summary>
    public enum LogType
    {
        ItemStockUpdate,
    }
}
