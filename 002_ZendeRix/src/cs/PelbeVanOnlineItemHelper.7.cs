namespace ZendeRix.cs
{
    public partial class PelbeVanOnlineItemHelper
    {
    }
}
