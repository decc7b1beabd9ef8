using ZendeRix.Models;
using static ZendeRix.Models.BarcodeModel;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// Barcode labels of items: the label fields of a scan-library entry, and the item master's
    /// label queue (BarcodeModel._barcodeList, which the print reads).
    /// </summary>
    public static partial class PelbeVanItemHelper
    {
        /// <summary>
        /// The price as the code printed on labels, which staff can read and customers cannot:
        /// each digit of the price rounded to a whole number becomes a letter (1 = A ... 9 = I,
        /// 0 = J), so 1250 gives "ABEJ"; a negative price is coded by its size.
        /// </summary>
        public static string GetPriceCode(double price)
        {
            const string letters = "JABCDEFGHI";
            long whole = (long)Math.Round(Math.Abs(price), MidpointRounding.AwayFromZero);
            return new string(whole.ToString(System.Globalization.CultureInfo.InvariantCulture).Select(c => letters[c - '0']).ToArray());
        }

        /// <summary>
        /// Fills a label from a scan-library entry: the item's name, codes, prices and details, the
        /// child / variant / unit / batch the entry stands for, and <paramref name="qty"/> labels.
        /// </summary>
        public static void AddToBarcodeData(BarcodeSingle data, ItemsSearchLibrary itemLibrary, double qty)
        {
            if (data == null || itemLibrary?.Item == null) return;
            var item = itemLibrary.Item;
            var md = item.moredetails;

            data.UniqId = Guid.NewGuid().ToString("N");
            data.UID = item.uidx ?? "";
            data.CentralSyncId = md?.CentralSyncId ?? "";
            data.code = !string.IsNullOrEmpty(itemLibrary.Barcode) ? itemLibrary.Barcode : item.code ?? "";
            // A central sync id makes the label id the central prefix plus that id; otherwise the
            // code, and the uid when the item has no code.
            data.id = !string.IsNullOrEmpty(data.CentralSyncId)
                ? PelbevanPref._orgRules.CentralBarcodePrefix + data.CentralSyncId
                : (!string.IsNullOrEmpty(data.code) ? data.code : data.UID);
            data.name = item.Name ?? "";
            data.NameAli = item.NameAli ?? "";
            data.MRP = item.MRP;
            data.SP = item.SellingPrice;
            data.Tax = item.VAT;
            data.OP = item.SellingPrice1;
            data.WP = item.SellingPrice2;
            data.SPCtn = item.SellingPriceCtn;
            data.BuyingPrice = item.BuyingPrice;
            data.Supplier = item.Supplier ?? "";
            data.size = item.size ?? "";
            data.qtyin = item.Quantityin ?? "";
            data.Desc = item.Description ?? "";
            data.Description = item.Description ?? "";
            data.Brnd = item.Brand ?? "";
            data.Deprt = item.Category ?? "";
            data.Location = item.Location ?? "";
            data.ArticleNo = md?.StockDetails?.ArticleNo ?? "";
            data.Color = md?.StockDetails?.Colour ?? "";
            data.Pattern = md?.StockDetails?.Pattern ?? "";
            data.Nick = md?.StockDetails?.nick ?? "";
            data.VariantType = "";
            data.VariantName = "";
            data.BatchNo = "";
            data.BatchMfg = "";
            data.BatchExp = "";

            if (itemLibrary.IsChild && itemLibrary.Child != null)
            {
                if (!string.IsNullOrEmpty(itemLibrary.Child.Name)) data.name = itemLibrary.Child.Name;
                if (!string.IsNullOrEmpty(itemLibrary.Child.qtyin)) data.qtyin = itemLibrary.Child.qtyin;
                if (itemLibrary.Child.mrp > 0) data.MRP = itemLibrary.Child.mrp;
                if (itemLibrary.Child.price > 0) data.SP = itemLibrary.Child.price;
            }
            else if (itemLibrary.IsVariant && itemLibrary.Variant != null)
            {
                data.VariantType = itemLibrary.Variant.VType ?? "";
                data.VariantName = itemLibrary.Variant.VName ?? "";
                if (itemLibrary.Variant.VPrice > 0) data.SP = itemLibrary.Variant.VPrice;
            }
            else if (itemLibrary.IsUOM && itemLibrary.UOM != null)
            {
                if (!string.IsNullOrEmpty(itemLibrary.UOM.ToUQC)) data.qtyin = itemLibrary.UOM.ToUQC;
                if (itemLibrary.UOM.MRP > 0) data.MRP = itemLibrary.UOM.MRP;
                if (itemLibrary.UOM.Price > 0) data.SP = itemLibrary.UOM.Price;
            }
            if (itemLibrary.IsBatch && itemLibrary.Batch != null)
            {
                data.BatchNo = itemLibrary.Batch.BatchNo ?? "";
                data.BatchMfg = itemLibrary.Batch.Mfg?.ToString("dd-MM-yyyy") ?? "";
                data.BatchExp = itemLibrary.Batch.Exp?.ToString("dd-MM-yyyy") ?? "";
            }
            data.Qty = qty;
        }

        /// <summary>
        /// Puts the item master's labels on the shared label queue: the queue is emptied, then
        /// <paramref name="qty"/> labels of the item (its variant with <paramref name="variantCode"/>
        /// when given) are queued.
        /// </summary>
        public static Task AddBarcodeItem(ItemsMain item, string uid, int qty, string variantCode)
        {
            _barcodeList.Data.Clear();
            if (item == null || qty <= 0) return Task.CompletedTask;

            var search = ItemsModel._itemList?.ItemSearchList;
            ItemsSearchLibrary lib = null;
            if (search != null)
            {
                if (!string.IsNullOrEmpty(variantCode))
                    lib = search.FirstOrDefault(x => x.UID == uid && x.IsVariant && x.Variant?.VCode == variantCode);
                lib ??= search.FirstOrDefault(x => x.UID == uid && x.IsMain);
            }
            // An item not in the scan library yet (a new item) is labelled from the item itself.
            lib ??= new ItemsSearchLibrary { UID = uid ?? "", Name = item.Name ?? "", Item = item, IsMain = true };

            var data = new BarcodeSingle();
            AddToBarcodeData(data, lib, qty);
            _barcodeList.Data.Add(data.ShallowCopy());
            return Task.CompletedTask;
        }
    }
}
