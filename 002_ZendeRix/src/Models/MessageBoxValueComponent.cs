/*
 * Holds a titled row of up to four values and reports how many of them are set.
 */
namespace ZendeRix.Models
{
    public class MessageBoxValueComponent
    {
        public string Title { get; set; }
        public object Value1 { get; set; }
        public object Value2 { get; set; }
        public object Value3 { get; set; }
        public object Value4 { get; set; }
        /// <summary>
        /// Recomputed on every read, so it always matches the current values.
        /// </summary>
        public int ColumnCount { get => FindValueCount(); }

        /// <summary>
        /// Counts non-null slots wherever they sit: with only Value1 and Value3 set, the result is
        /// 2.
        /// </summary>
        private int FindValueCount()
        {
            int co = 0;
            if (Value1 != null)
            { co++; }
            if (Value2 != null)
            { co++; }
            if (Value3 != null)
            { co++; }
            if (Value4 != null)
            { co++; }

            return co;
        }
    }
}
