namespace ZendeRix.Models.ecwid
{
    /// <summary>An Ecwid product combination (variant) as it is created or updated.</summary>
    public class variant
    {
        public class Variant
        {
            public string sku { get; set; } = "";
            public double price { get; set; }
            public double weight { get; set; }
            public bool unlimited { get; set; }
            public bool isShippingRequired { get; set; }
            public double costPrice { get; set; }
            public bool inStock { get; set; }
            public int quantity { get; set; }
            /// <summary>The option values that make this combination (Color = Red, Size = M ...).</summary>
            public List<Option> options { get; set; } = new List<Option>();
        }

        /// <summary>One option value of a combination.</summary>
        public class Option
        {
            public string name { get; set; } = "";
            public string value { get; set; } = "";

            public Option ShallowCopy() => (Option)MemberwiseClone();
        }
    }
}
