namespace ZendeRix.cs
{
    /// <summary>
    /// Body of the Valtero "pelbevan_products_disable"/"pelbevan_products_enable" posts: the store
    /// key, its secret and the online product id.
    /// </summary>
    public class ce<T1, T2, T3>
    {
        public T1 key { get; set; }
        public T2 secret { get; set; }
        public T3 id { get; set; }

        public ce(T1 key, T2 secret, T3 id)
        {
            this.key = key;
            this.secret = secret;
            this.id = id;
        }
    }
}
