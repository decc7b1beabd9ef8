using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// A WhatsApp order message passed on by the WhatsApp service (PelbeVanTcpServer's Msg): the
    /// sender ("from", a number ending in "@c.us") and the ordered catalogue products.
    /// </summary>
    public class WhatsAppMessageResp
    {
        public string from { get; set; } = "";
        public WhatsAppOrderDetails orderDetails { get; set; }

        public WhatsAppMessageResp ShallowCopy()
        {
            return (WhatsAppMessageResp)MemberwiseClone();
        }
    }

    /// <summary>The products of a WhatsApp order.</summary>
    public class WhatsAppOrderDetails
    {
        public List<WhatsAppOrderProduct> Products { get; set; } = new();
    }

    /// <summary>
    /// One ordered product: its WhatsApp catalogue id and name, the quantity, and the item it is
    /// linked to here (by moredetails.ecom.WA.id), null while unlinked.
    /// </summary>
    public class WhatsAppOrderProduct
    {
        public string id { get; set; } = "";
        public string name { get; set; } = "";
        public decimal quantity { get; set; }

        [JsonIgnore]
        public ItemsModel.ItemsMain PelbeVanItems { get; set; }
    }
}
