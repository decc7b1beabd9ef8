namespace ZendeRix.Models
{
    /// <summary>
    /// A file attached to a purchase (passed to OrderT.RemoveFiles by the purchase screen's delete
    /// button). No caller reads its members yet.
    /// </summary>
    public class AttachmentFiles
    {
    }
}
