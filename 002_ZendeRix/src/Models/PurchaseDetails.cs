/*
 * Holds one past purchase of an item: invoice and bill numbers, date as text, quantity, buying
 * price, free quantity, tax and discount.
 */
namespace ZendeRix.Models
{
    public class PurchaseDetails
    {
        public string InvNo { get; set; } = "";
        public string BillNo { get; set; } = "";
        public string Date { get; set; } = "";
        public double Qty { get; set; }
        public double ItemBuyingPrice { get; set; }
        public double free { get; set; }
        public double Tax { get; set; }
        public double Discount { get; set; }
    }
}
