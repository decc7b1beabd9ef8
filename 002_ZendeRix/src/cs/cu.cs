namespace ZendeRix.cs
{
    /// <summary>Body of the "pelbevan_ver_update" post: the system id, the schema version (digits only) and the day.</summary>
    public class cu<T1, T2, T3>
    {
        public T1 system_id { get; set; }
        public T2 version { get; set; }
        public T3 date { get; set; }

        public cu(T1 system_id, T2 version, T3 date)
        {
            this.system_id = system_id;
            this.version = version;
            this.date = date;
        }
    }
}
