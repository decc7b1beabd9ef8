using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;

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
                SellingPriceWtax = row.SellingPriceWtax ?? ZendeRixHelper.TaxCalc(SellingPrice, VAT, isIndividual: true);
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
        }
    }
}
