using System;
using System.IO;

namespace ZendeRix.cs
{
    /// <summary>Where item pictures live on this machine (the folder ItemImg reads them from).</summary>
    public static class ItemImageSync
    {
        /// <summary>&lt;LocalAppData&gt;\PelbeVan\pics</summary>
        public static string PicsFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan", "pics");
    }
}
