namespace ZendeRix.Models
{
    /// <summary>
    /// The session's link to the PelbeVan server (PelbevanPref._pelbevanServerComm). The holder is
    /// only created and dropped (SessionResetHelper); no member of it is read yet.
    /// </summary>
    public class PelbevanServerComm
    {
    }
}
