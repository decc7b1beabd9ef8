namespace ZendeRix.cs
{
    /// <summary>The one shared instance of <typeparamref name="T"/>, made on first use (the online store sync engines).</summary>
    public static class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> _instance = new(() => new T());

        public static T Instance => _instance.Value;
    }
}
