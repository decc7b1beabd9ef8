using System.Threading.Tasks;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class UIModel
    {
        public partial class PelbevanItems
        {
            /// <summary>
            /// The item's inventory flag on Valtero; StockUpdate sends it with the item's wooid.
            /// </summary>
            public int inventory { get; set; }

            /// <summary>
            /// The item's active flag on Valtero; StockUpdate sends it with the item's wooid.
            /// </summary>
            public int active { get; set; }
        }

        public partial class AllMainOnlineModel
        {
            /// <summary>
            /// Shows one status line of an online item sync. Level 4 is a failure; any other level
            /// is information.
            /// </summary>
            public Task Comms(string message, int level)
            {
                if (level == 4)
                {
                    MessageBox2.GetService().ShowE(message, "", 2);
                }
                else
                {
                    MessageBox2.GetService().ShowI(message, "", 2);
                }
                return Task.CompletedTask;
            }
        }
    }
}
