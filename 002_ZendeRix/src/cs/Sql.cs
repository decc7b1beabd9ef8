namespace ZendeRix.cs
{
    /// <summary>Reads MySQL column values into .NET forms where a row mapper needs them.</summary>
    public static class Sql
    {
        /// <summary>A TINYINT flag column: any value but 0 is true.</summary>
        public static bool ToBool(int value) => value != 0;
    }
}
