using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;
using System.Collections.ObjectModel;
using System.Globalization;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        /// <summary>
        /// One row of the `items` table as the program works with it: the columns, the JSON
        /// `moredetails`, and the figures the screens derive from them. A new item carries a
        /// temporary UID (IsTempUID) until SaveToDB stores it under a fresh one.
        /// </summary>
        public partial class ItemsMain : ObservableObject, IDisposable
        {
            public ItemsMain() { }

            /// <summary>Builds the item from a stored row.</summary>
            public ItemsMain(Items row) { FromDB(row, false); }

            #region Columns of `items`
            [ObservableProperty] public partial string UID { get; set; } = "";
            [ObservableProperty] public partial string Name { get; set; } = "";
            [ObservableProperty] public partial string Quantityin { get; set; } = "";
            [ObservableProperty] public partial string Category { get; set; } = "";
            [ObservableProperty] public partial double BuyingPrice { get; set; }
            [ObservableProperty] public partial double SellingPrice { get; set; }
            [ObservableProperty] public partial double bundle { get; set; }
            [ObservableProperty] public partial string NameAli { get; set; } = "";
            [ObservableProperty] public partial string expdate { get; set; } = "";
            [ObservableProperty] public partial double VAT { get; set; }
            [ObservableProperty] public partial double Disc { get; set; }
            [ObservableProperty] public partial string Supplier { get; set; } = "";
            [ObservableProperty] public partial string Qty { get; set; } = "";
            [ObservableProperty] public partial double ReorderLevel { get; set; }
            [ObservableProperty] public partial string Location { get; set; } = "";
            [ObservableProperty] public partial string Description { get; set; } = "";
            [ObservableProperty] public partial string code { get; set; } = "";
            [ObservableProperty] public partial double MRP { get; set; }
            [ObservableProperty] public partial string i { get; set; } = "";
            [ObservableProperty] public partial string size { get; set; } = "";
            [ObservableProperty] public partial string company { get; set; } = "";
            [ObservableProperty] public partial string Brand { get; set; } = "";
            [ObservableProperty] public partial int UidLis { get; set; }
            [ObservableProperty] public partial string CodeAdv { get; set; } = "";
            [ObservableProperty] public partial double SellingPrice1 { get; set; }
            [ObservableProperty] public partial double SellingPrice2 { get; set; }
            [ObservableProperty] public partial double BuyingPriceCtn { get; set; }
            [ObservableProperty] public partial double SellingPriceCtn { get; set; }
            [ObservableProperty] public partial double Commission { get; set; }
            [ObservableProperty] public partial double dpr { get; set; }
            [ObservableProperty] public partial double dqty { get; set; }
            [ObservableProperty] public partial double dsr { get; set; }
            [ObservableProperty] public partial string ispromotion { get; set; } = "";
            [ObservableProperty] public partial double maxstock { get; set; }
            /// <summary>The stock figure the item search worked out (not saved).</summary>
            [ObservableProperty] [property: JsonIgnore] public partial double stockcalc { get; set; }
            [ObservableProperty] public partial string mfgdate { get; set; } = "";
            [ObservableProperty] public partial string plocation { get; set; } = "";
            [ObservableProperty] public partial double point { get; set; }
            [ObservableProperty] public partial double cost { get; set; }
            [ObservableProperty] public partial DateTime dated { get; set; } = DateTime.Now;
            [ObservableProperty] public partial string main { get; set; } = "";
            /// <summary>The kind of item; `porc` holds its name (goods, service, package ...).</summary>
            [ObservableProperty] public partial ItemsType porc { get; set; } = ItemsType.goods;
            [ObservableProperty] public partial string sub { get; set; } = "";
            [ObservableProperty] public partial string verify { get; set; } = "";
            /// <summary>Epoch seconds of the last change (`last_updated`).</summary>
            [ObservableProperty] public partial int LastUpdated { get; set; }
            /// <summary>"dis" marks a disabled item.</summary>
            [ObservableProperty] public partial string v { get; set; } = "";
            /// <summary>"y" marks an item sold by weight (exported to the weighing machine).</summary>
            [ObservableProperty] public partial string w { get; set; } = "";
            [ObservableProperty] public partial string plu { get; set; } = "";
            [ObservableProperty] public partial double MaxDisc { get; set; }
            [ObservableProperty] public partial string wooid { get; set; } = "";
            [ObservableProperty] public partial string parentid { get; set; } = "";
            [ObservableProperty] public partial string veriation { get; set; } = "";
            [ObservableProperty] public partial string printer { get; set; } = "";
            [ObservableProperty] public partial string printer_id { get; set; } = "";
            [ObservableProperty] public partial string wooid1 { get; set; } = "";
            /// <summary>"1" when the item is offered for sale, "0" when it is not.</summary>
            [ObservableProperty] public partial string isSale { get; set; } = "1";
            /// <summary>Selling price with tax at VAT.</summary>
            [ObservableProperty] public partial double SellingPriceWtax { get; set; }
            [ObservableProperty] public partial more_details moredetails { get; set; } = new();
            #endregion

            #region State held while editing or listing
            /// <summary>The UID is a placeholder; the item is not stored yet.</summary>
            [ObservableProperty] public partial bool IsTempUID { get; set; }
            [ObservableProperty] public partial bool IsNewItem { get; set; }
            [ObservableProperty] public partial bool IsUpdateItem { get; set; }
            [ObservableProperty] public partial bool IsEdit { get; set; }
            [ObservableProperty] public partial bool isSelected { get; set; }
            [ObservableProperty] public partial bool ChangeInInventory { get; set; }
            [ObservableProperty] public partial bool NewInventory { get; set; }
            [ObservableProperty] public partial bool IsManageVariantTypesOpen { get; set; }
            #endregion

            /// <summary>The item key as text; empty while no UID is set.</summary>
            [JsonIgnore] public string uidx => UID ?? "";

            /// <summary>The item's units of measure (its conversions).</summary>
            [JsonIgnore] public IEnumerable<UoMValue> UoMList => moredetails?.UoM ?? Enumerable.Empty<UoMValue>();

            /// <summary>Every known unit, each with the item's conversion into it (a 1:1 conversion from the item's unit when it has none).</summary>
            [JsonIgnore] public List<UnitOfMeasure> AvailableUoMList { get; private set; } = new();

            /// <summary>Builds AvailableUoMList again from the known units and the item's conversions.</summary>
            public void AvailableUoMListChange()
            {
                AvailableUoMList = ItemsModel._qtyInList.UnitsInDB.Select(u => new UnitOfMeasure
                {
                    UQCCode = u.UQCCode,
                    Name = u.Name,
                    UoM = UoMList.FirstOrDefault(x => string.Equals(x.ToUQC, u.UQCCode, StringComparison.OrdinalIgnoreCase))
                          ?? new UoMValue { FromUQC = Quantityin ?? "", ToUQC = u.UQCCode, Convert = 1 }
                }).ToList();
                OnPropertyChanged(nameof(AvailableUoMList));
            }

            /// <summary>Disabled items carry "dis" in `v`.</summary>
            [JsonIgnore] public bool IsDisable => string.Equals(v, "dis", StringComparison.OrdinalIgnoreCase);

            /// <summary>Offered for sale unless `isSale` is "0".</summary>
            [JsonIgnore] public bool AllowSales => isSale != "0";

            /// <summary>Purchase tax: the item's own purchase rate when it differs, else VAT.</summary>
            [JsonIgnore] public double PurchaseTaxPercent => moredetails != null && moredetails.PurchaseTaxDiff ? moredetails.PurchaseTax : VAT;

            /// <summary>Buying price with purchase tax.</summary>
            [JsonIgnore]
            public double BuyingPriceWtax
            {
                get => ZendeRixHelper.TaxCalc(BuyingPrice, PurchaseTaxPercent, isIndividual: true);
                set
                {
                    BuyingPrice = ZendeRixHelper.ReverseCalc(value, PurchaseTaxPercent);
                    OnPropertyChanged();
                }
            }

            /// <summary>Second and third selling prices with tax at VAT.</summary>
            [JsonIgnore]
            public double SellingPriceWtax1
            {
                get => ZendeRixHelper.TaxCalc(SellingPrice1, VAT, isIndividual: true);
                set { SellingPrice1 = ZendeRixHelper.ReverseCalc(value, VAT); OnPropertyChanged(); }
            }
            [JsonIgnore]
            public double SellingPriceWtax2
            {
                get => ZendeRixHelper.TaxCalc(SellingPrice2, VAT, isIndividual: true);
                set { SellingPrice2 = ZendeRixHelper.ReverseCalc(value, VAT); OnPropertyChanged(); }
            }

            /// <summary>Whether the entered buying and selling prices include tax.</summary>
            [ObservableProperty] public partial bool BPInclTax { get; set; }
            [ObservableProperty] public partial bool SPInclTax { get; set; }

            /// <summary>
            /// Keeps the selling price with tax in step when the tax rate changes.
            /// </summary>
            public void OnVATChanged()
            {
                SellingPriceWtax = ZendeRixHelper.TaxCalc(SellingPrice, VAT, isIndividual: true);
                OnPropertyChanged(nameof(BuyingPriceWtax));
                OnPropertyChanged(nameof(SellingPriceWtax1));
                OnPropertyChanged(nameof(SellingPriceWtax2));
            }

            /// <summary>A typed selling price moves the selling price with tax as a change of VAT does.</summary>
            partial void OnSellingPriceChanged(double value) => SellingPriceWtax = ZendeRixHelper.TaxCalc(value, VAT, isIndividual: true);

            /// <summary>
            /// A typed selling price with tax sets the selling price by the reverse tax
            /// calculation, as SellingPriceWtax1/2 do. The value the selling price itself sets
            /// (its TaxCalc) changes nothing, so the two don't set each other in a loop; a stored
            /// row's value is taken as it is (FromDB).
            /// </summary>
            partial void OnSellingPriceWtaxChanged(double value)
            {
                if (!_readingRow && value != ZendeRixHelper.TaxCalc(SellingPrice, VAT, isIndividual: true))
                    SellingPrice = ZendeRixHelper.ReverseCalc(value, VAT);
            }
            private bool _readingRow;

            /// <summary>
            /// A copy with its own moredetails (a deep copy through JSON), so editing the copy
            /// leaves the listed item untouched. With lockItem the copy is marked as edited.
            /// </summary>
            public ItemsMain ShallowCopy(bool lockItem = false)
            {
                var copy = (ItemsMain)MemberwiseClone();
                copy.moredetails = moredetails == null ? new more_details()
                    : JsonConvert.DeserializeObject<more_details>(JsonConvert.SerializeObject(moredetails)) ?? new more_details();
                if (lockItem) copy.IsEdit = true;
                return copy;
            }

            /// <summary>Fills the item from a stored `items` row.</summary>
            public void FromDB(Items row, bool notify)
            {
                if (row == null) return;
                UID = row.UID ?? "";
                Name = row.Name ?? "";
                Quantityin = row.Quantityin ?? "";
                Category = row.Category ?? "";
                BuyingPrice = row.BuyingPrice ?? 0;
                SellingPrice = row.SellingPrice ?? 0;
                bundle = row.Bundle ?? 0;
                NameAli = row.NameAli ?? "";
                expdate = row.Expdate ?? "";
                VAT = row.VAT ?? 0;
                Disc = row.Disc ?? 0;
                Supplier = row.Supplier ?? "";
                Qty = row.Qty ?? "";
                ReorderLevel = row.ReorderLevel ?? 0;
                Location = row.Location ?? "";
                Description = row.Description ?? "";
                code = row.Code ?? "";
                MRP = row.MRP ?? 0;
                i = row.I ?? "";
                size = row.Size ?? "";
                company = row.Company ?? "";
                Brand = row.Brand ?? "";
                UidLis = row.UidLis ?? 0;
                CodeAdv = row.CodeAdv ?? "";
                SellingPrice1 = row.SellingPrice1 ?? 0;
                SellingPrice2 = row.SellingPrice2 ?? 0;
                BuyingPriceCtn = row.BuyingPriceCtn ?? 0;
                SellingPriceCtn = row.SellingPriceCtn ?? 0;
                Commission = row.Commission ?? 0;
                dpr = row.Dpr ?? 0;
                dqty = row.Dqty ?? 0;
                dsr = row.Dsr ?? 0;
                ispromotion = row.Ispromotion ?? "";
                maxstock = row.Maxstock ?? 0;
                mfgdate = row.Mfgdate ?? "";
                plocation = row.Plocation ?? "";
                point = row.Point ?? 0;
                cost = row.Cost ?? 0;
                dated = row.Dated ?? DateTime.Now;
                main = row.Main ?? "";
                porc = Enum.TryParse<ItemsType>(row.Porc, true, out var kind) ? kind : ItemsType.goods;
                sub = row.Sub ?? "";
                verify = row.Verify ?? "";
                LastUpdated = int.TryParse(row.LastUpdated, out var lu) ? lu : 0;
                v = row.V ?? "";
                w = row.W ?? "";
                plu = row.Plu ?? "";
                MaxDisc = row.MaxDisc ?? 0;
                wooid = row.Wooid ?? "";
                parentid = row.Parentid ?? "";
                veriation = row.Veriation ?? "";
                printer = row.Printer ?? "";
                printer_id = row.PrinterId ?? "";
                wooid1 = row.Wooid1 ?? "";
                isSale = row.IsSale ?? "";
                moredetails = row.Moredetails ?? new more_details();
                _readingRow = true;
                SellingPriceWtax = row.SellingPriceWtax ?? ZendeRixHelper.TaxCalc(SellingPrice, VAT, isIndividual: true);
                _readingRow = false;
                IsTempUID = false;
                if (notify) OnPropertyChanged(string.Empty);
            }

            /// <summary>Reads the item with this UID from `items`; false when there is none.</summary>
            public async Task<bool> FromDB(string uid, bool notify = true)
            {
                var rows = await PelbeVanDb.MySQLSelectTAsync<Items>("SELECT * FROM `items` WHERE `UID` = @uid LIMIT 1;",
                    r => new Items
                    {
                        UID = r.SafeStr("UID"),
                        Name = r.SafeStr("Name"),
                        Quantityin = r.SafeStr("Quantityin"),
                        Category = r.SafeStr("Category"),
                        BuyingPrice = r.SafeDouble("BuyingPrice"),
                        SellingPrice = r.SafeDouble("SellingPrice"),
                        Bundle = r.SafeDouble("bundle"),
                        NameAli = r.SafeStr("NameAli"),
                        Expdate = r.SafeStr("expdate"),
                        VAT = r.SafeDouble("VAT"),
                        Disc = r.SafeDouble("Disc"),
                        Supplier = r.SafeStr("Supplier"),
                        Qty = r.SafeStr("Qty"),
                        ReorderLevel = r.SafeDouble("ReorderLevel"),
                        Location = r.SafeStr("Location"),
                        Description = r.SafeStr("Description"),
                        Code = r.SafeStr("code"),
                        MRP = r.SafeDouble("MRP"),
                        I = r.SafeStr("i"),
                        Size = r.SafeStr("size"),
                        Company = r.SafeStr("company"),
                        Brand = r.SafeStr("Brand"),
                        UidLis = r.SafeInt("UidLis"),
                        CodeAdv = r.SafeStr("CodeAdv"),
                        SellingPrice1 = r.SafeDouble("SellingPrice1"),
                        SellingPrice2 = r.SafeDouble("SellingPrice2"),
                        BuyingPriceCtn = r.SafeDouble("BuyingPriceCtn"),
                        SellingPriceCtn = r.SafeDouble("SellingPriceCtn"),
                        Commission = r.SafeDouble("Commission"),
                        Dpr = r.SafeDouble("dpr"),
                        Dqty = r.SafeDouble("dqty"),
                        Dsr = r.SafeDouble("dsr"),
                        Ispromotion = r.SafeStr("ispromotion"),
                        Maxstock = r.SafeDouble("maxstock"),
                        Mfgdate = r.SafeStr("mfgdate"),
                        Plocation = r.SafeStr("plocation"),
                        Point = r.SafeDouble("point"),
                        Cost = r.SafeDouble("cost"),
                        Main = r.SafeStr("main"),
                        Porc = r.SafeStr("porc"),
                        Sub = r.SafeStr("sub"),
                        Verify = r.SafeStr("verify"),
                        LastUpdated = r.SafeStr("last_updated"),
                        V = r.SafeStr("v"),
                        W = r.SafeStr("w"),
                        Plu = r.SafeStr("plu"),
                        MaxDisc = r.SafeDouble("MaxDisc"),
                        Wooid = r.SafeStr("wooid"),
                        Parentid = r.SafeStr("parentid"),
                        Veriation = r.SafeStr("veriation"),
                        Wooid1 = r.SafeStr("wooid1"),
                        IsSale = r.SafeStr("isSale"),
                        SellingPriceWtax = r.SafeDouble("SellingPriceWtax"),
                        Moredetails = ZendeRixHelper.TryDeserialize<more_details>(r.SafeStr("moredetails") is { Length: > 0 } j ? j : "{}") ?? new more_details(),
                    }, "", new Dictionary<string, object?> { ["@uid"] = uid ?? "" });
                if (rows.Count == 0) return false;
                FromDB(rows[0], notify);
                return true;
            }

            /// <summary>The column values written by SaveToDB and UpdateToDB.</summary>
            private Dictionary<string, object?> DbParameters(string uid) => new()
            {
                ["@UID"] = uid,
                ["@Name"] = Name ?? "",
                ["@Quantityin"] = Quantityin ?? "",
                ["@Category"] = Category ?? "",
                ["@BuyingPrice"] = BuyingPrice,
                ["@SellingPrice"] = SellingPrice,
                ["@bundle"] = bundle,
                ["@NameAli"] = NameAli ?? "",
                ["@expdate"] = expdate ?? "",
                ["@VAT"] = VAT,
                ["@Disc"] = Disc,
                ["@Supplier"] = Supplier ?? "",
                ["@ReorderLevel"] = ReorderLevel,
                ["@Location"] = Location ?? "",
                ["@Description"] = Description ?? "",
                ["@code"] = code ?? "",
                ["@MRP"] = MRP,
                ["@i"] = i ?? "",
                ["@size"] = size ?? "",
                ["@company"] = company ?? "",
                ["@Brand"] = Brand ?? "",
                ["@CodeAdv"] = CodeAdv ?? "",
                ["@SellingPrice1"] = SellingPrice1,
                ["@SellingPrice2"] = SellingPrice2,
                ["@BuyingPriceCtn"] = BuyingPriceCtn,
                ["@SellingPriceCtn"] = SellingPriceCtn,
                ["@Commission"] = Commission,
                ["@maxstock"] = maxstock,
                ["@mfgdate"] = mfgdate ?? "",
                ["@plocation"] = plocation ?? "",
                ["@point"] = point,
                ["@cost"] = cost,
                ["@main"] = main ?? "",
                ["@porc"] = porc.ToString(),
                ["@sub"] = sub ?? "",
                ["@verify"] = verify ?? "",
                ["@last_updated"] = LastUpdated.ToString(),
                ["@v"] = v ?? "",
                ["@w"] = w ?? "",
                ["@plu"] = plu ?? "",
                ["@MaxDisc"] = MaxDisc,
                ["@wooid"] = wooid ?? "",
                ["@parentid"] = parentid ?? "",
                ["@veriation"] = veriation ?? "",
                ["@wooid1"] = wooid1 ?? "",
                ["@moredetails"] = JsonConvert.SerializeObject(moredetails ?? new more_details()),
                ["@isSale"] = isSale ?? "",
                ["@SellingPriceWtax"] = SellingPriceWtax,
            };

            private const string DbColumns = "`Name`=@Name, `Quantityin`=@Quantityin, `Category`=@Category, `BuyingPrice`=@BuyingPrice, `SellingPrice`=@SellingPrice, `bundle`=@bundle, " +
                "`NameAli`=@NameAli, `expdate`=@expdate, `VAT`=@VAT, `Disc`=@Disc, `Supplier`=@Supplier, `ReorderLevel`=@ReorderLevel, `Location`=@Location, `Description`=@Description, " +
                "`code`=@code, `MRP`=@MRP, `i`=@i, `size`=@size, `company`=@company, `Brand`=@Brand, `CodeAdv`=@CodeAdv, `SellingPrice1`=@SellingPrice1, `SellingPrice2`=@SellingPrice2, " +
                "`BuyingPriceCtn`=@BuyingPriceCtn, `SellingPriceCtn`=@SellingPriceCtn, `Commission`=@Commission, `maxstock`=@maxstock, `mfgdate`=@mfgdate, `plocation`=@plocation, " +
                "`point`=@point, `cost`=@cost, `main`=@main, `porc`=@porc, `sub`=@sub, `verify`=@verify, `last_updated`=@last_updated, `v`=@v, `w`=@w, `plu`=@plu, `MaxDisc`=@MaxDisc, " +
                "`wooid`=@wooid, `parentid`=@parentid, `veriation`=@veriation, `wooid1`=@wooid1, `moredetails`=@moredetails, `isSale`=@isSale, `SellingPriceWtax`=@SellingPriceWtax";

            /// <summary>
            /// Stores a new item under a freshly allocated UID. Returns the new UID, or "Failed".
            /// refreshList puts the stored item into the loaded item list; sync stamps the change
            /// time so other counters pick it up.
            /// </summary>
            public async Task<string> SaveToDB(bool refreshList = false, bool sync = true)
            {
                try
                {
                    string uid = await ZendeRixHelper.AllocateNewItemUidAsync();
                    if (string.IsNullOrEmpty(uid)) return "Failed";
                    if (sync) LastUpdated = (int)DateTimeOffset.Now.ToUnixTimeSeconds();
                    var p = DbParameters(uid);
                    p["@dated"] = dated == default ? DateTime.Now : dated;
                    bool ok = await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` SET `UID`=@UID, `dated`=@dated, " + DbColumns + ";", p);
                    if (!ok) return "Failed";
                    UID = uid;
                    IsTempUID = false;
                    IsNewItem = false;
                    if (refreshList) ItemsModel._itemList?.AddOrReplace(this);
                    return uid;
                }
                catch
                {
                    return "Failed";
                }
            }

            /// <summary>
            /// Writes the item back to its row. refreshList replaces the listed copy; sync stamps
            /// the change time. skipReasonPrompt is for callers that update without the user
            /// (nothing is asked here either way).
            /// </summary>
            public async Task<bool> UpdateToDB(bool refreshList = false, bool sync = true, bool skipReasonPrompt = false)
            {
                if (IsTempUID || string.IsNullOrEmpty(UID)) return false;
                if (sync) LastUpdated = (int)DateTimeOffset.Now.ToUnixTimeSeconds();
                bool ok = await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET " + DbColumns + " WHERE `UID`=@UID;", DbParameters(UID));
                if (ok)
                {
                    IsUpdateItem = false;
                    if (refreshList) ItemsModel._itemList?.AddOrReplace(this);
                }
                return ok;
            }

            public void Dispose()
            {
                moredetails = new more_details();
            }

            public override string ToString() => Name ?? "";

            /// <summary>
            /// The item's average purchase cost as last worked out; null when it must be worked
            /// out again (the bill clears it when the item is sold).
            /// </summary>
            [JsonIgnore]
            public double? PurchaseAvgCost { get; set; }

            private List<StockAvailableModel>? _tempStockAvailable;

            /// <summary>
            /// The item's stock rows per location, batch and variant held in memory (the
            /// `stock_available` rows of this item as the stock reload reads them).
            /// </summary>
            [JsonIgnore]
            public List<StockAvailableModel> TempStockAvailable
            {
                get => _tempStockAvailable ??= new List<StockAvailableModel>();
                set { _tempStockAvailable = value; InvalidateTempStockCache(); }
            }

            /// <summary>Adds one stock row to <see cref="TempStockAvailable"/>.</summary>
            public void AddTempStockAvailable(StockAvailableModel row)
            {
                if (row == null) return;
                TempStockAvailable.Add(row);
                InvalidateTempStockCache();
            }

            /// <summary>Tells the views that the stock totals below changed.</summary>
            public void InvalidateTempStockCache()
            {
                OnPropertyChanged(nameof(TempStockAvailableStockIn));
                OnPropertyChanged(nameof(TempStockAvailableStockOut));
                OnPropertyChanged(nameof(TempStockAvailableStock));
                OnPropertyChanged(nameof(TempStockAvailableStockInHold));
                OnPropertyChanged(nameof(TempStockAvailableStockOutHold));
                OnPropertyChanged(nameof(TempStockForecast));
            }

            /// <summary>Stock in over all the item's rows.</summary>
            [JsonIgnore] public double TempStockAvailableStockIn => _tempStockAvailable?.Sum(x => x.Stock_in) ?? 0;

            /// <summary>Stock out over all the item's rows.</summary>
            [JsonIgnore] public double TempStockAvailableStockOut => _tempStockAvailable?.Sum(x => x.Stock_out) ?? 0;

            /// <summary>Stock on hand (in - out) over all the item's rows.</summary>
            [JsonIgnore] public double TempStockAvailableStock => _tempStockAvailable?.Sum(x => x.StockActual) ?? 0;

            /// <summary>Pending stock in (held documents) over all the item's rows.</summary>
            [JsonIgnore] public double TempStockAvailableStockInHold => _tempStockAvailable?.Sum(x => x.Stock_in_hold) ?? 0;

            /// <summary>Pending stock out (held documents) over all the item's rows.</summary>
            [JsonIgnore] public double TempStockAvailableStockOutHold => _tempStockAvailable?.Sum(x => x.Stock_out_hold) ?? 0;

            /// <summary>Stock on hand plus pending in minus pending out over all the item's rows.</summary>
            [JsonIgnore] public double TempStockForecast => _tempStockAvailable?.Sum(x => x.Stock_ForeCast) ?? 0;

            /// <summary>
            /// The item is weighed at a scale: it carries a PLU code, the number the scale prints
            /// on its labels.
            /// </summary>
            [JsonIgnore] public bool itemScaleItem => !string.IsNullOrWhiteSpace(plu);

            /// <summary>
            /// The batch this copy of the item stands for (an entry picked or scanned by batch);
            /// empty for the item itself.
            /// </summary>
            [JsonIgnore] public string BatchId => moredetails?.isBatch == true ? moredetails.Batch?.BatchNo ?? "" : "";

            /// <summary>The barcode of the item's single piece, matched by the stock-audit scan; no screen
            /// of this program sets one, so it is empty unless stored with the item.</summary>
            public string? piecebarcode { get; set; }

            /// <summary>The code stamped on the tags of a memberised item, matched by the price scan;
            /// empty unless stored with the item.</summary>
            public string? MemberishCode { get; set; }

            /// <summary>Selling price with the item's VAT and cess added (the price the counter charges).</summary>
            [JsonIgnore]
            public double SellingPriceIncCess =>
                ZendeRixHelper.TaxCalc(SellingPrice, VAT + (moredetails?.moreDetials?.Cess ?? 0), isIndividual: true);

            /// <summary>The last purchase cost with purchase tax.</summary>
            [JsonIgnore]
            public double LastPurchaseCostWithTax => ZendeRixHelper.TaxCalc(LastPurchaseCost, PurchaseTaxPercent, isIndividual: true);

            /// <summary>
            /// Reads the stored last purchase cost (moredetails.LastPurchaseCost of the item's `items`
            /// row) into LastPurchaseCost and moredetails. An item not stored keeps the cost its
            /// details hold.
            /// </summary>
            public async Task LoadLastPurchaseCostAsync()
            {
                double last = moredetails?.LastPurchaseCost ?? 0;
                if (!string.IsNullOrEmpty(uidx) && !IsTempUID)
                {
                    string stored = await PelbeVanDb.MySQLStringAsync(
                        "SELECT COALESCE(CAST(`moredetails`->>'$.LastPurchaseCost' AS DECIMAL(18,6)), 0) FROM `items` WHERE `UID` = @uid LIMIT 1;",
                        new Dictionary<string, object?> { ["@uid"] = uidx });
                    if (double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                        last = v;
                }
                LastPurchaseCost = last;
                if (moredetails != null) moredetails.LastPurchaseCost = last;
                OnPropertyChanged(nameof(LastPurchaseCostWithTax));
            }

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

            /// <summary>
            /// The item's stock lines as the stock report shows them: its TempStockAvailable lines
            /// (per location, batch and variant) that carry any stock in or out.
            /// </summary>
            [JsonIgnore]
            public List<StockAvailableModel> StockLinesView =>
                TempStockAvailable.Where(x => x.Stock_in != 0 || x.Stock_out != 0).ToList();

            /// <summary>
            /// Works out PurchaseAvgCost for the items that have none yet: the quantity-weighted
            /// average buying price of their purchases (returns, damage and disabled entries left
            /// out); 0 for an item never purchased.
            /// </summary>
            public static async Task LoadPurchaseAvgCostsAsync(IEnumerable<ItemsMain> items)
            {
                var pending = items?.Where(x => x != null && x.PurchaseAvgCost == null && !string.IsNullOrEmpty(x.UID))
                    .GroupBy(x => x.UID).ToDictionary(g => g.Key, g => g.ToList()) ?? new();
                if (pending.Count == 0) return;

                var parameters = new Dictionary<string, object?>();
                var names = new List<string>();
                int i = 0;
                foreach (var uid in pending.Keys)
                {
                    parameters[$"@u{i}"] = uid;
                    names.Add($"@u{i}");
                    i++;
                }
                string sql = "SELECT `uid`, SUM(`ItemBuyingPrice` * `Qty`) / NULLIF(SUM(`Qty`), 0) AS 'AvgCost' FROM `inventory` " +
                             "WHERE `Ref` != 'Disable' AND `Mode` NOT IN ('Return','Damage') AND `uid` IN (" + string.Join(",", names) + ") GROUP BY `uid`;";
                var found = new Dictionary<string, double>(StringComparer.Ordinal);
                await foreach (var (uid, avg) in PelbeVanDb.MySQLStreamAsync(sql,
                    r => (r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? 0d : Convert.ToDouble(r.GetValue(1))),
                    parameters: parameters))
                {
                    found[uid] = avg;
                }
                int dec = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
                foreach (var (uid, list) in pending)
                {
                    double avg = found.TryGetValue(uid, out var a) ? Math.Round(a, Math.Max(dec, 2)) : 0;
                    foreach (var item in list)
                        item.PurchaseAvgCost = avg;
                }
            }

            /// <summary>
            /// The line discount as an amount (an online order's discount per line, beside Disc as a
            /// percentage); Woo/OrderVerify fills it from the shop's order line.
            /// </summary>
            public double DiscAmnt { get; set; }

            // How a bill's load tells service items and their UID (InvoiceMainDatas: the buying price of a service line).
            /// <summary>The item is a service (porc).</summary>
            [JsonIgnore] public bool IsItemInService => porc == ItemsType.service;

            /// <summary>"Services" for a service item, else the item kind's name.</summary>
            [JsonIgnore] public string ItemServicesTxt => IsItemInService ? "Services" : porc.ToString();

            /// <summary>The item's UID as a bill line stores it.</summary>
            [JsonIgnore] public string ExtractedUID => uidx;

            /// <summary>The item's amount per POS order type (kept in more_details).</summary>
            [JsonIgnore]
            public ObservableCollection<ItemOrderTypeAmount> OrderTypeAmounts => (moredetails ??= new()).OrderTypeAmounts;

            /// <summary>
            /// Gives the item one amount row per POS order type of the organisation rules (new
            /// order types get a row with amount 0); rows already there keep their amounts.
            /// </summary>
            public void EnsureOrderTypeAmountsSeeded()
            {
                var types = PelbevanPref._orgRules?.POS?.OrderTypeList;
                if (types == null) return;
                var rows = OrderTypeAmounts;
                foreach (var type in types)
                {
                    if (string.IsNullOrEmpty(type?.Key)) continue;
                    if (rows.Any(r => string.Equals(r.OrderType, type.Key, StringComparison.OrdinalIgnoreCase))) continue;
                    rows.Add(new ItemOrderTypeAmount { OrderType = type.Key, DisplayName = type.DisplayName });
                }
            }

            /// <summary>
            /// Days from today to the item's expiry date (expdate); negative once it has expired,
            /// 0 when no date is set or it cannot be read. The PLU export writes it as the shelf life.
            /// </summary>
            [JsonIgnore]
            public int DateDiffDays
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(expdate)) return 0;
                    string[] formats = { "yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yyyy", "yyyy/MM/dd", "yyyy-MM-dd HH:mm:ss" };
                    if (!DateTime.TryParseExact(expdate.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exp)
                        && !DateTime.TryParse(expdate.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out exp))
                        return 0;
                    return (exp.Date - DateTime.Today).Days;
                }
            }

            /// <summary>Disables the item (`v` = 'dis'): it no longer shows in the item searches and lists.</summary>
            public async Task DisableItem()
            {
                if (string.IsNullOrEmpty(UID)) return;
                if (await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v` = 'dis' WHERE `UID` = @uid;",
                        new Dictionary<string, object?> { ["@uid"] = UID }, "Disabled"))
                    v = "dis";
            }

            // What the item master, the bulk item editor and the purchase screen keep on the item
            // while it is edited: the chosen department / main / sub entries, the UID being edited,
            // the last purchase cost, and the recalculations they trigger.
            private DepartmentModelSingle _selectedDept;

            private CategorySingleModel _selectedMain;

            private SubCategorySingleModel _selectedSub;

            private double _lastPurchaseCost;

            /// <summary>The department entry chosen for the item (Category holds its name).</summary>
            [JsonIgnore]
            public DepartmentModelSingle SelectedDept
            {
                get => _selectedDept;
                set { if (ReferenceEquals(_selectedDept, value)) return; _selectedDept = value; OnPropertyChanged(); }
            }

            /// <summary>The main category entry chosen for the item (main holds its name).</summary>
            [JsonIgnore]
            public CategorySingleModel SelectedMain
            {
                get => _selectedMain;
                set { if (ReferenceEquals(_selectedMain, value)) return; _selectedMain = value; OnPropertyChanged(); }
            }

            /// <summary>The sub category entry chosen for the item (sub holds its name).</summary>
            [JsonIgnore]
            public SubCategorySingleModel SelectedSub
            {
                get => _selectedSub;
                set { if (ReferenceEquals(_selectedSub, value)) return; _selectedSub = value; OnPropertyChanged(); }
            }

            /// <summary>Sets the department entry and the item's Category to its name (empty for null).</summary>
            public void ApplyBulkCategorySelection(DepartmentModelSingle dept)
            {
                SelectedDept = dept;
                Category = dept?.Category ?? string.Empty;
            }

            /// <summary>Sets the main category entry and the item's main to its name (empty for null).</summary>
            public void ApplyBulkMainSelection(CategorySingleModel main)
            {
                SelectedMain = main;
                this.main = main?.Main ?? string.Empty;
            }

            /// <summary>Sets the sub category entry and the item's sub to its name (empty for null).</summary>
            public void ApplyBulkSubSelection(SubCategorySingleModel sub)
            {
                SelectedSub = sub;
                this.sub = sub?.Sub ?? string.Empty;
            }

            /// <summary>The item sells at its MRP (the selling price may then stand above MRP).</summary>
            [JsonIgnore] public bool SellInMRP { get; set; }

            /// <summary>The pack the item is sold in: the unit and its conversion from the item's unit.</summary>
            [JsonIgnore] public UoMValue packingSale { get; set; } = new();

            /// <summary>The UID of the stored item being edited; empty for an item not stored yet.</summary>
            [JsonIgnore]
            public string EditUID => IsTempUID || IsNewItem ? string.Empty : uidx;

            /// <summary>The cost of the last purchase (kept in moredetails.LastPurchaseCost when saved).</summary>
            [JsonIgnore]
            public double LastPurchaseCost
            {
                get => _lastPurchaseCost;
                set { if (_lastPurchaseCost == value) return; _lastPurchaseCost = value; OnPropertyChanged(); }
            }

            /// <summary>The cost with purchase tax.</summary>
            [JsonIgnore]
            public double CostWTax => ZendeRixHelper.TaxCalc(cost, PurchaseTaxPercent, isIndividual: true);

            /// <summary>The item's variants are taxed at the item's VAT.</summary>
            public void SyncItemVariantTax()
            {
                if (moredetails?.itemVariant != null)
                    moredetails.itemVariant.VariantTax = VAT;
            }

            /// <summary>Raises a change for every property, so all bindings read the item again.</summary>
            public void RaiseAll() => OnPropertyChanged(string.Empty);

            /// <summary>The buying price or the purchase tax changed: the figures with tax follow.</summary>
            public void OnBuyingPriceChanged()
            {
                OnPropertyChanged(nameof(BuyingPrice));
                OnPropertyChanged(nameof(BuyingPriceWtax));
            }

            public void OnBuyingPriceWtaxChanged() => OnPropertyChanged(nameof(BuyingPriceWtax));

            public void OnCostWTaxChanged()
            {
                OnPropertyChanged(nameof(cost));
                OnPropertyChanged(nameof(CostWTax));
            }

            /// <summary>Builds the unit list again and tells the bindings.</summary>
            public void RefreshAvailableUoMList() => AvailableUoMListChange();

            /// <summary>
            /// The product GalnoRio is sent for this item (GalnorioItemSyncVM push): the item's
            /// GalnoRio details where set, else its own name, code and prices, with its department's
            /// GalnoRio category. Null for an item without GalnoRio details, UID or name.
            /// </summary>
            public async Task<GalnorioProductPushRequest> BuildGalnorioPushRequestAsync()
            {
                var g = moredetails?.ecom?.Galnorio;
                if (g == null || string.IsNullOrEmpty(uidx) || string.IsNullOrWhiteSpace(Name)) return null;
                if (ItemsModel._itemCategory.DepartmentList.Count == 0)
                    await ItemsModel._itemCategory.LoadCategories();
                var dept = ItemsModel._itemCategory.DepartmentList
                    .FirstOrDefault(d => string.Equals(d.Category, Category, StringComparison.OrdinalIgnoreCase));
                double mrp = g.Mrp > 0 ? g.Mrp : MRP;
                var images = new List<string>();
                if (!string.IsNullOrWhiteSpace(g.ImageUrl)) images.Add(g.ImageUrl);
                return new GalnorioProductPushRequest
                {
                    Id = string.IsNullOrWhiteSpace(g.id) ? null : g.id,
                    PelbevanUid = uidx,
                    Name = string.IsNullOrWhiteSpace(g.name) ? Name : g.name,
                    Description = string.IsNullOrWhiteSpace(g.Desc) ? Description ?? "" : g.Desc,
                    Sku = string.IsNullOrWhiteSpace(g.Sku) ? code ?? "" : g.Sku,
                    Barcode = code ?? "",
                    Price = g.Price > 0 ? g.Price : SellingPriceWtax,
                    Mrp = mrp > 0 ? mrp : null,
                    TaxPercent = VAT,
                    Stock = stockcalc,
                    Unit = Quantityin ?? "",
                    CategoryId = string.IsNullOrWhiteSpace(dept?.CatMoredetails?.GalnorioId) ? null : dept.CatMoredetails.GalnorioId,
                    Images = images,
                    IsActive = g.Allow && !IsDisable,
                };
            }

            /// <summary>The variants in moredetails changed: bindings on them read them again.</summary>
            public void NotifyVariantsChanged()
            {
                OnPropertyChanged(nameof(moredetails));
            }
        }
    }
}
