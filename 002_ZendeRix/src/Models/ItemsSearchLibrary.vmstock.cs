namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        /// <summary>
        /// The search text of an entry, its central sync id, and the purchase bill a purchase
        /// return search tagged it with.
        /// </summary>
        public partial class ItemsSearchLibrary
        {
            /// <summary>The purchase bill line the entry was found on (purchase return search).</summary>
            public PurchaseDetails purchaseDetails { get; set; }

            /// <summary>The purchase bill (InvNo) a variant entry was found on.</summary>
            public string InvNo { get; set; } = "";

            /// <summary>The central sync id: the variant's own, else the item's.</summary>
            public string CentralSyncId =>
                IsVariant && !string.IsNullOrEmpty(Variant?.CentralSyncId) ? Variant.CentralSyncId : Item?.moredetails?.CentralSyncId ?? "";

            /// <summary>
            /// What a search key is matched against: name, sub name, alias, barcode and UID, each
            /// upper-cased without spaces, joined by '|' (e.g. "RED TEA" gives "REDTEA|...").
            /// </summary>
            public string ItemSearchCaps =>
                string.Join("|", new[] { Name, SubName, NameAli, Barcode, UID }
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Select(s => s.Replace(" ", "").ToUpperInvariant()));
        }
    }
}
