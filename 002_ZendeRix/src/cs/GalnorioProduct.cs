namespace ZendeRix.cs
{
    /// <summary>
    /// A product as the GalnoRio products-add call takes it (001 ViewModel/ECOMMERS/ordereditem
    /// sends one item this way): the item's name, prices, unit and SKU, its category tags and up
    /// to five image addresses. Field names are the JSON names the call sends.
    /// </summary>
    public class GalnorioProduct
    {
        public string name { get; set; } = "";
        public int category_id { get; set; }
        public string tags { get; set; } = "";
        public string description { get; set; } = "";
        public double unit_price { get; set; }
        public double purchase_price { get; set; }
        public string unit { get; set; } = "";
        public int published { get; set; }
        public string colors { get; set; } = "[]";
        public string choice_options { get; set; } = "[]";
        public string[] imgurl { get; set; } = new string[0];
        public string sku { get; set; } = "";
    }
}
