using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// The warranty and guarantee a sold line carries: taken from the item master's terms
    /// (more_details.WarrantyGuarantee), with the end dates counted from the bill date, into the
    /// line's moredetails (wty, gty and WarrantyGuaranteeRemark) that the warranty report reads.
    /// </summary>
    public static class ItemWarrantyGuaranteeHelper
    {
        /// <summary>The item description popup (with the warranty terms) may be opened by this user.</summary>
        public static bool CanOpenItemDescriptionPopup => PelbevanPref._accessLimit?.stock?.ShowGuaranteeWarranty ?? true;

        /// <summary>This user may change the warranty terms on a bill line (the item-editing right).</summary>
        public static bool CanEditWarrantyGuaranteeOnSalesLine =>
            (PelbevanPref._accessLimit?.stock?.EditItem ?? true) && CanOpenItemDescriptionPopup;

        /// <summary>The line's own item's terms (the item kept on the line) applied at <paramref name="billDate"/>.</summary>
        public static void ApplyFromItemMaster(InvoiceData line, DateTime billDate, bool copyToEmptyFieldsOnly)
        {
            if (line == null) return;
            Apply(line, line.item_More?.WarrantyGuarantee, billDate, copyToEmptyFieldsOnly);
        }

        /// <summary>The terms of <paramref name="item"/> applied to <paramref name="line"/> at <paramref name="billDate"/>.</summary>
        public static void ApplyFromItemMaster(InvoiceData line, ItemsModel.ItemsMain item, DateTime billDate, bool copyToEmptyFieldsOnly)
        {
            if (line == null) return;
            Apply(line, item?.moredetails?.WarrantyGuarantee ?? line.item_More?.WarrantyGuarantee, billDate, copyToEmptyFieldsOnly);
        }

        /// <summary>
        /// Writes the end dates and the one-line summary of the terms onto the line. With
        /// <paramref name="copyToEmptyFieldsOnly"/> only fields still empty are filled, so values
        /// typed on the line stay. Terms that are off or empty clear nothing.
        /// </summary>
        private static void Apply(InvoiceData line, ItemsModel.WarrantyGuaranteeModel? terms, DateTime billDate, bool copyToEmptyFieldsOnly)
        {
            if (terms == null || !terms.HasData) return;
            var md = line.moreDetails;
            string wty = terms.ResolveWarrantyEndDate(billDate)?.ToString("yyyy-MM-dd") ?? "";
            string gty = terms.ResolveGuaranteeEndDate(billDate)?.ToString("yyyy-MM-dd") ?? "";
            string remark = terms.Summary ?? "";

            if (!copyToEmptyFieldsOnly || string.IsNullOrWhiteSpace(md.wty)) md.wty = wty;
            if (!copyToEmptyFieldsOnly || string.IsNullOrWhiteSpace(md.gty)) md.gty = gty;
            if (!copyToEmptyFieldsOnly || string.IsNullOrWhiteSpace(md.WarrantyGuaranteeRemark)) md.WarrantyGuaranteeRemark = remark;
        }
    }
}
