namespace ZendeRix.Models
{
    /// <summary>
    /// What the restaurant POS reads of a child code when it is picked from an item's children
    /// (InvoiceMainDatas.RestItemClick): the parent item's UID, the child's index among the
    /// parent's children, and whether it is a variant.
    /// </summary>
    public partial class CodeAdv
    {
        /// <summary>The UID of the item the child code belongs to ("" when only maincode is known).</summary>
        public string parentUID { get; set; } = "";
        /// <summary>The child's index among its parent's children.</summary>
        public string idx { get; set; } = "";
        /// <summary>The child is a variant of its parent (not a pack or alias code).</summary>
        public bool isVariant { get; set; }
    }
}
