namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        /// <summary>The central server's stock answer for an item: its total stock over all branches (as text).</summary>
        public class centralstock_Result
        {
            public string totalStock { get; set; } = "";
        }
    }
}
