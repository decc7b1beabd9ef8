namespace ZendeRix.Models
{
    public static partial class HrmStatic
    {        
        /// <summary>
        /// One process-wide instance; assigning a new one replaces it for every reader.
        /// </summary>
        public static StaffLoginListModel _staffLoginList { get; set; } = new();
    }
}
