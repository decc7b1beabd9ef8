namespace ZendeRix.cs
{
    /// <summary>
    /// Body of the Valtero "pelbevan_products_add" post: the store key, its secret and the item
    /// list as JSON text.
    /// </summary>
    public class bh<T1, T2, T3>
    {
        public T1 key { get; set; }
        public T2 secret { get; set; }
        public T3 data { get; set; }

        public bh(T1 key, T2 secret, T3 data)
        {
            this.key = key;
            this.secret = secret;
            this.data = data;
        }
    }
}
