using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Stock
{
    /// <summary>Pack conversions (a pack unit and how many of the item's unit it holds) sent online.</summary>
    public static class PackConversionVM
    {
        /// <summary>Sends the conversion to the online item feed.</summary>
        public static Task SendPackConversion(UoMValue unit) => FireBase_API.SendPackConversion(unit);
    }
}
