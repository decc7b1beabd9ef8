namespace ZendeRix.Models
{
    /// <summary>
    /// A file attached to a purchase (OrderT.Files): its name, where it is kept, who added it and
    /// when. A file added before the document is saved waits in the pending folder (IsPending)
    /// until OrderT.MoveFiles puts it under the document's number.
    /// </summary>
    public class AttachmentFiles
    {
        public string FileName { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string UserId { get; set; } = "";
        public DateTime AddedOn { get; set; } = DateTime.Now;
        public bool IsPending { get; set; }

        public AttachmentFiles ShallowCopy() => (AttachmentFiles)MemberwiseClone();
    }
}
