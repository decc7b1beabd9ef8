using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {
        /// <summary>
        /// The item catalogue reloaded in the background after stock or items changed (the screens
        /// start it without waiting): the same load as LoadItems.
        /// </summary>
        public static Task WorkerMethodAsync() => LoadItems();
    }
}
