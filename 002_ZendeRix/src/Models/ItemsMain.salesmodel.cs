using Newtonsoft.Json;
using ZendeRix.Constants;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        /// <summary>How a bill's load tells service items and their UID (InvoiceMainDatas: the buying price of a service line).</summary>
        public partial class ItemsMain
        {
            /// <summary>The item is a service (porc).</summary>
            [JsonIgnore] public bool IsItemInService => porc == ItemsType.service;

            /// <summary>"Services" for a service item, else the item kind's name.</summary>
            [JsonIgnore] public string ItemServicesTxt => IsItemInService ? "Services" : porc.ToString();

            /// <summary>The item's UID as a bill line stores it.</summary>
            [JsonIgnore] public string ExtractedUID => uidx;
        }
    }
}
