namespace ZendeRix.Models
{
    /// <summary>
    /// The item attributes of the session (PelbevanPref._attributeList). The holder is only created
    /// and dropped (SessionResetHelper); no member of it is read yet.
    /// </summary>
    public class AttributeList
    {
    }
}
