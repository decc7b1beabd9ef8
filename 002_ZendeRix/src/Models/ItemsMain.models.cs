using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class ItemsMain
        {
            private LargeQueryModel.StockGrouped? _tempStockView;

            /// <summary>The item's stock movements and totals as the last stock report built them.</summary>
            [JsonIgnore]
            public LargeQueryModel.StockGrouped TempStockView
            {
                get => _tempStockView ??= new LargeQueryModel.StockGrouped { UID = uidx, uidx = uidx, SelectedItem = this };
                set => _tempStockView = value;
            }

            /// <summary>
            /// Stock rows without a variant key (purchase returns saved before the item's variant
            /// was picked) are moved into the item's only variant, at the same location and batch;
            /// with none or several variants nothing changes.
            /// </summary>
            public void MergeOrphanPurchaseReturnStockIntoSingleVariant()
            {
                var rows = TempStockAvailable;
                static bool NoVariant(string v) => string.IsNullOrEmpty(v) || v == "0";
                var variantIds = rows.Where(r => !NoVariant(r.Variant_id)).Select(r => r.Variant_id).Distinct().ToList();
                if (variantIds.Count != 1) return;
                var orphans = rows.Where(r => NoVariant(r.Variant_id)).ToList();
                if (orphans.Count == 0) return;
                foreach (var o in orphans)
                {
                    var target = rows.FirstOrDefault(r => r.Variant_id == variantIds[0] && r.Loc_id == o.Loc_id && r.Batch_id == o.Batch_id);
                    if (target == null) { o.Variant_id = variantIds[0]; continue; }
                    target.Stock_in += o.Stock_in;
                    target.Stock_out += o.Stock_out;
                    target.Stock_in_hold += o.Stock_in_hold;
                    target.Stock_out_hold += o.Stock_out_hold;
                    rows.Remove(o);
                }
                InvalidateTempStockCache();
            }
        }
    }
}
