using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Controls;
using ZendeRix.Controls.Invent;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Purchase;
using ZendeRix.VM.MainStock;
using ZendeRix.VM.Stock;

namespace ZendeRix.VM.Purchase
{
    
    public partial class InventoryVM : ObservableObject
    {
        /// <summary>
        /// Resolves a location name against the screen's location list and then the
        /// current branch's master Location list. Sets both the location display name and its LocId on the row.
        /// Unknown names keep the typed value.
        /// </summary>
        private void ApplyImportLocationToRow(InventoryData d, string locationName)
        {
            // A blank name leaves the row unchanged.
            if (string.IsNullOrWhiteSpace(locationName))
                return;

            locationName = locationName.Trim();
            // The typed text is stored first, so it stays when no location matches. LocationId is
            // then left as it was.
            d.InvDataMore.Location = locationName;

            var loc = locations?.FirstOrDefault(l =>
                          string.Equals(l.Location, locationName, StringComparison.OrdinalIgnoreCase));

            // The master list is searched only when the screen list has no match. Deleted
            // locations and those from other branches are skipped.
            loc ??= ZendeRix.Models.ItemsModel._locationList.locations?.FirstOrDefault(l =>
                          !l.IsDelete &&
                          ZendeRix.Models.ItemsModel.LocationListModel.IsInCurrentBranch(l) &&
                          string.Equals(l.Location, locationName, StringComparison.OrdinalIgnoreCase));

            if (loc != null)
            {
                // On a match the stored spelling replaces the typed casing.
                d.InvDataMore.Location = loc.Location;
                d.InvDataMore.LocationId = loc.LocId;
            }
        }

        private static string NormalizeImportUnit(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "NOS";
            var u = value.Trim();
            // "n", "no" and "nos" in any case all become NOS. Any other unit is kept trimmed, as
            // typed.
            if (string.Equals(u, "no", StringComparison.OrdinalIgnoreCase)
                || string.Equals(u, "nos", StringComparison.OrdinalIgnoreCase)
                || string.Equals(u, "n", StringComparison.OrdinalIgnoreCase))
                return "NOS";
            return u;
        }

        private static int FindHeaderColumn(Dictionary<string, int> headerMap, string canonicalHeader)
        {
            // A header with no alias entry matches only its own name. The method returns -1 when
            // nothing matches.
            if (!PurchaseExcelHeaderAliases.TryGetValue(canonicalHeader, out var aliases))
                aliases = new[] { canonicalHeader };

            foreach (var alias in aliases)
            {
                if (headerMap.TryGetValue(alias, out var col))
                    return col;
            }
            return -1;
        }
        private async Task OnDownloadPurchaseTemplateClicked(object obj)
        {
            // When Miscelle is null the comparison is false, so the download goes ahead.
            if (PelbevanPref._accessLimit.Miscelle?.ExportPower == false)
            {
                MessageBox2.GetService().Alert(
                    "Access Limited.",
                    "",
                    Constants.MessageType.Notification);
                return;
            }

            try
            {
                var path = await PelbeVanHelper2.GetService().OpenSaveFileDialog(
                    "Excel 2007 and later|*.xlsx",
                    "Purchase_Import_Template.xlsx");

                if (string.IsNullOrWhiteSpace(path))
                    return;

                // Make sure the item list is loaded for the hidden lookup sheet.
                if (ZendeRix.Models.ItemsModel._itemList?.ItemList == null ||
                    !ZendeRix.Models.ItemsModel._itemList.ItemList.Any())
                {
                    await ZendeRix.cs.PelbeVanItemHelper.LoadItems();
                }

                // Load categories so Dept/Category dropdowns are populated from live data.
                await ZendeRix.Models.ItemsModel._itemCategory.LoadCategories();
                var selectLists = GetPurchaseTemplateSelectLists();

                // The workbook is built and saved off the calling thread. The select lists are
                // gathered before this point.
                var savedPath = await Task.Run(() =>
                {
                    var masters = GetPurchaseTemplateMasterItems();
                    using var wb = BuildBlankPurchaseTemplateWithHiddenItemLookup(masters, selectLists);
                    return SavePurchaseWorkbookToPath(wb, path);
                });

                // A different returned path means the workbook went to another file. Paths are
                // compared in full form and without regard to case.
                var saved = savedPath == path ||
                            System.IO.Path.GetFullPath(savedPath).Equals(
                                System.IO.Path.GetFullPath(path),
                                StringComparison.OrdinalIgnoreCase);

                MessageBox2.GetService().ShowS(
                    saved
                        ? "Excel template downloaded successfully.\n" +
                          "1) Click Item Name and press Alt+↓ (or the dropdown arrow).\n" +
                          "2) Type to jump (e.g. tod), select the item — price/tax/unit/Dept/Category/Brand/etc. autofill.\n" +
                          "3) Or pick Dept first, then Category (filtered), then Sub category (filtered), then Brand.\n" +
                          "4) Enter Qty, then Import."
                        : $"File is open in another program.\nSaved as:\n{savedPath}",
                    "Download template",
                    2);
            }
            catch (IOException)
            {
                // An IOException here is reported as the target file being locked by another
                // program.
                MessageBox2.GetService().ShowE(
                    "Cannot save the template because the file is open in Excel or another program.\n" +
                    "Close the file and try again.",
                    "",
                    2);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(
                    ex.Message,
                    "",
                    2);
            }
        }


        /// <summary>Dept, Category (all within dept), Sub category per dept→category, Brand (with known items).</summary>
        private static PurchaseTemplateSelectLists GetPurchaseTemplateSelectLists()
        {
            var lists = new PurchaseTemplateSelectLists();

            // Departments come from DepartmentList names, trimmed and de-duplicated without regard
            // to case.
            var deptsFromCats = ZendeRix.Models.ItemsModel._itemCategory?.DepartmentList
                ?.Select(d => d.Category)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            lists.Depts.AddRange(deptsFromCats);

            // Every department gets a list, even one with no categories, so each one gets its own
            // Cat_N range.
            foreach (var dept in deptsFromCats)
                lists.CategoriesByDept[dept] = new List<string>();

            if (ZendeRix.Models.ItemsModel._itemCategory?.CategoryList != null)
            {
                foreach (var cat in ZendeRix.Models.ItemsModel._itemCategory.CategoryList)
                {
                    var dept = cat.Category?.Trim() ?? string.Empty;
                    var main = cat.Main?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(dept) || string.IsNullOrWhiteSpace(main))
                        continue;

                    // A department that appears only in CategoryList is added here, which is why
                    // Depts is sorted again below.
                    if (!lists.CategoriesByDept.TryGetValue(dept, out var catList))
                    {
                        catList = new List<string>();
                        lists.CategoriesByDept[dept] = catList;
                        if (!lists.Depts.Contains(dept, StringComparer.OrdinalIgnoreCase))
                            lists.Depts.Add(dept);
                    }

                    if (!catList.Contains(main, StringComparer.OrdinalIgnoreCase))
                        catList.Add(main);
                }
            }

            foreach (var kv in lists.CategoriesByDept)
                kv.Value.Sort(StringComparer.OrdinalIgnoreCase);

            if (ZendeRix.Models.ItemsModel._itemCategory?.SubCategoryList != null)
            {
                foreach (var sub in ZendeRix.Models.ItemsModel._itemCategory.SubCategoryList)
                {
                    var dept = sub.Category?.Trim() ?? string.Empty;
                    var cat = sub.Main?.Trim() ?? string.Empty;
                    var subName = sub.Sub?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(dept) || string.IsNullOrWhiteSpace(cat) || string.IsNullOrWhiteSpace(subName))
                        continue;

                    var key = PurchaseTemplateSelectLists.SubKey(dept, cat);
                    if (!lists.SubsByDeptCategory.TryGetValue(key, out var subs))
                    {
                        subs = new List<string>();
                        lists.SubsByDeptCategory[key] = subs;
                    }

                    if (!subs.Contains(subName, StringComparer.OrdinalIgnoreCase))
                        subs.Add(subName);
                }
            }

            foreach (var kv in lists.SubsByDeptCategory)
                kv.Value.Sort(StringComparer.OrdinalIgnoreCase);

            // This re-sort brings the departments appended in the category loop into order.
            lists.Depts.Sort(StringComparer.OrdinalIgnoreCase);

            var brandsFromItems = ZendeRix.Models.ItemsModel._itemList?.ItemList
                ?.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Brand))
                .Select(x => x.Brand.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            lists.Brands.AddRange(brandsFromItems);
            return lists;
        }

        /// <summary>
        /// Items to hide in <c>_ItemLookup</c> — parent/standalone lines only (matches app list behaviour).
        /// </summary>
        private static List<ZendeRix.Models.ItemsMain> GetPurchaseTemplateMasterItems()
        {
            // Only enabled, named items are kept where porc is 0 and that are not children,
            // variants or services. An item with no moredetails is kept.
            return ZendeRix.Models.ItemsModel._itemList?.ItemList
                       ?.Where(x =>
                           x != null &&
                           !x.IsDisable &&
                           !string.IsNullOrWhiteSpace(x.Name) &&
                           x.porc == 0 &&
                           (x.moredetails == null ||
                            (!x.moredetails.isChild && !x.moredetails.isVariant && !x.moredetails.isService)))
                       .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                       .ToList()
                   ?? new List<ZendeRix.Models.ItemsMain>();
        }

        /// <summary>
        /// Builds the purchase import template with a hidden item lookup sheet (one row per master item)
        /// and dependent dropdown lists.
        /// </summary>
        private XLWorkbook BuildBlankPurchaseTemplateWithHiddenItemLookup(
            List<ZendeRix.Models.ItemsMain> masters = null,
            PurchaseTemplateSelectLists selectLists = null)
        {
            var wb = new XLWorkbook();
            var wsPurchase = wb.Worksheets.Add("Purchase");
            var wsLookup = wb.Worksheets.Add("_ItemLookup");
            var wsLists = wb.Worksheets.Add("_Lists");

            // 1) Build the hidden item lookup sheet.
            var lookupHeaders = new[]
            {
                "Item Name", "UID", "HSN", "Dept", "Category", "Sub category", "Brand", "Part no",
                "Purchase price", "Purchase tax %", "Unit", "Is sale",
                "Selling price", "Sales tax %", "Online price", "MRP", "Location"
            };

            for (int i = 0; i < lookupHeaders.Length; i++)
            {
                var cell = wsLookup.Cell(1, i + 1);
                cell.SetValue(lookupHeaders[i]);
                cell.Style.Font.Bold = true;
            }

            // Both arguments are optional. Without select lists, only the Dept, Brand and
            // _EmptyList headers are written, and no dropdowns are added for D to G.
            masters ??= GetPurchaseTemplateMasterItems();
            selectLists ??= new PurchaseTemplateSelectLists();

            // 2) Fill one row per item for the lookup formulas.
            int moneyDp = Math.Max(
                0,
                PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2);
            var inclPurchase = InvSet.PurchaseIncl;
            var inclSale = InvSet.SaleIncl;

            int lookupRow = 2;
            foreach (var m in masters)
            {
                // The tax-inclusive price is used when either the global setting or the item's own
                // flag asks for it.
                var purchaseInclForRow = inclPurchase || m.BPInclTax;
                var saleInclForRow = inclSale || m.SPInclTax;

                // Prices are rounded to the currency decimals. These are floored at 0 above
                // because Math.Round rejects a negative digit count.
                var buyEx = purchaseInclForRow
                    ? Math.Round(m.BuyingPriceWtax, moneyDp)
                    : Math.Round(m.BuyingPrice, moneyDp);

                // The item's separate purchase tax is used only when PurchaseTaxDiff is set.
                // Otherwise the sales VAT is used.
                var purchaseTax = m.moredetails?.PurchaseTaxDiff == true
                    ? m.moredetails.PurchaseTax
                    : m.VAT;

                var sellEx = saleInclForRow
                    ? Math.Round(m.SellingPriceWtax, moneyDp)
                    : Math.Round(m.SellingPrice, moneyDp);

                var online = Math.Round(m.SellingPrice1, moneyDp);

                var unitText = string.IsNullOrWhiteSpace(m.Quantityin)
                    ? "NOS"
                    : m.Quantityin.Trim();

                // Columns match lookup header order: A Item Name … Q Location
                wsLookup.Cell(lookupRow, 1).SetValue(m.Name ?? string.Empty);
                wsLookup.Cell(lookupRow, 2).SetValue(m.uidx ?? string.Empty);
                wsLookup.Cell(lookupRow, 3).SetValue(m.NameAli ?? string.Empty);
                wsLookup.Cell(lookupRow, 4).SetValue(m.Category ?? string.Empty);
                wsLookup.Cell(lookupRow, 5).SetValue(m.main ?? string.Empty);
                wsLookup.Cell(lookupRow, 6).SetValue(m.sub ?? string.Empty);
                wsLookup.Cell(lookupRow, 7).SetValue(m.Brand ?? string.Empty);
                wsLookup.Cell(lookupRow, 8).SetValue(m.moredetails?.StockDetails?.Part ?? string.Empty);
                // Zero and negative amounts leave the lookup cell empty.
                if (buyEx > 0)
                    wsLookup.Cell(lookupRow, 9).SetValue(buyEx);
                if (purchaseTax > 0)
                    wsLookup.Cell(lookupRow, 10).SetValue(purchaseTax);
                wsLookup.Cell(lookupRow, 11).SetValue(unitText);
                wsLookup.Cell(lookupRow, 12).SetValue(m.AllowSales);
                if (sellEx > 0)
                    wsLookup.Cell(lookupRow, 13).SetValue(sellEx);
                if (m.VAT > 0)
                    wsLookup.Cell(lookupRow, 14).SetValue(m.VAT);
                if (online > 0)
                    wsLookup.Cell(lookupRow, 15).SetValue(online);
                if (m.MRP > 0)
                    wsLookup.Cell(lookupRow, 16).SetValue(Math.Round(m.MRP, moneyDp));
                // Every item gets the same location text.
                wsLookup.Cell(lookupRow, 17).SetValue("Main Stock");

                lookupRow++;
            }

            // The row count is kept at 2 or more, so with no items the ranges stay the valid
            // single row A2. With 120 items the last row is 121.
            int lastLookupRow = Math.Max(2, lookupRow - 1);
            int lastLookupCol = lookupHeaders.Length;

            // Dept → Category → Sub category dropdowns depend on each other via INDIRECT over named ranges on _Lists.
            AddPurchaseCascadeListsAndValidations(wb, wsPurchase, wsLists, selectLists, 500);

            // If a name cannot be added, the formulas and the Item Name dropdown use direct sheet
            // references instead.
            bool lookupNamedRanges = false;
            try
            {
                wb.DefinedNames.Add("ItemNames", wsLookup.Range(2, 1, lastLookupRow, 1));
                wb.DefinedNames.Add("ItemLookup", wsLookup.Range(2, 1, lastLookupRow, lastLookupCol));
                lookupNamedRanges = true;
            }
            catch
            {
                // Fall back to plain range refs in formulas below.
            }

            // This fallback is used only when the named ranges could not be added. With 17 columns
            // and 120 items it gives '_ItemLookup'!$A$2:$Q$121.
            string lookupRangeRef = lookupNamedRanges
                ? "ItemLookup"
                : "'_ItemLookup'" + $"!$A$2:${GetExcelColumnLetter(lastLookupCol)}${lastLookupRow}";

            // 3) Build visible import header.
            for (int i = 0; i < PurchaseExcelBaseHeaders.Length; i++)
            {
                var cell = wsPurchase.Cell(1, i + 1);
                cell.SetValue(PurchaseExcelBaseHeaders[i]);
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.LightGray;
            }
            // Column A is the only input the autofill formulas read, so it is set apart in a
            // different colour.
            wsPurchase.Cell(1, 1).Style.Fill.BackgroundColor = XLColor.LightYellow;

            // Autofill formulas for every data row (A is user-entered; mapped columns come from lookup).
            const int FormulaRows = 500;
            // Rows 2 to 501 get formulas. Keep this in step with the 500 passed to
            // AddPurchaseCascadeListsAndValidations, so the dropdowns cover the same rows.
            const int LastDataRow = FormulaRows + 1;
            var lookupColForPurchaseColumn = new[]
            {
                0, // A Item Name (user)
                2, // B UID
                3, // C HSN
                4, // D Dept
                5, // E Category
                6, // F Sub category
                7, // G Brand
                8, // H Part no
                0, // I Quantity (user)
                9, // J Purchase price
                10, // K Purchase tax %
                11, // L Unit
                0, // M Sale price (user)
                12, // N Is sale
                13, // O Selling price
                14, // P Sales tax %
                15, // Q Online price
                16, // R MRP
                17  // S Location
            };

            for (int r = 2; r <= LastDataRow; r++)
            {
                for (int c = 1; c <= PurchaseExcelBaseHeaders.Length; c++)
                {
                    // A zero marks a column the user fills in, and columns beyond the map are
                    // treated the same way. Either way the cell gets no formula.
                    var lookupCol = c - 1 < lookupColForPurchaseColumn.Length
                        ? lookupColForPurchaseColumn[c - 1]
                        : 0;
                    if (lookupCol <= 0)
                        continue;

                    var purchaseCell = wsPurchase.Cell(r, c);
                    // The formula shows a blank while A is empty and when the name is not in the
                    // lookup. FALSE forces an exact match. lookupCol counts from column A of the
                    // lookup range. D to G also carry dropdowns, so picking a value there replaces
                    // the formula in that one cell.
                    purchaseCell.FormulaA1 =
                        $"=IF($A{r}=\"\",\"\"," +
                        $"IFERROR(VLOOKUP($A{r},{lookupRangeRef},{lookupCol},FALSE),\"\"))";
                }
            }

            // Item Name dropdown from the lookup sheet.
            if (masters.Count > 0)
            {
                try
                {
                    // The dropdown is added only when there are items. With ShowErrorMessage off,
                    // a typed name that is not in the list is still accepted.
                    var dvCell = wsPurchase.Range($"A2:A{LastDataRow}").CreateDataValidation();
                    dvCell.IgnoreBlanks = true;
                    dvCell.InCellDropdown = true;
                    dvCell.ShowErrorMessage = false;
                    if (lookupNamedRanges)
                        dvCell.List("=ItemNames", inCellDropdown: true);
                    else
                        dvCell.List(wsLookup.Range(2, 1, lastLookupRow, 1), inCellDropdown: true);
                }
                catch
                {
                }
            }

            wsLookup.Columns().AdjustToContents();
            wsLists.Columns().AdjustToContents();
            wsPurchase.Columns().AdjustToContents();
            // The Item Name column is kept at least 28 wide even when it is empty.
            wsPurchase.Column(1).Width = Math.Max(wsPurchase.Column(1).Width, 28);

            // The sheets are hidden last, after the columns are sized. Position 1 makes the
            // purchase sheet the first tab.
            wsLookup.Visibility = XLWorksheetVisibility.Hidden;
            wsLists.Visibility = XLWorksheetVisibility.Hidden;
            wsPurchase.Position = 1;
            return wb;
        }

        /// <summary>
        /// Writes Dept, Brand and per-department category / sub category lists to <c>_Lists</c> (lists from column J on),
        /// names them and adds dependent dropdowns to the purchase sheet. Returns whether the named ranges were created.
        /// </summary>
        private static bool AddPurchaseCascadeListsAndValidations(
            XLWorkbook wb,
            IXLWorksheet purchaseWs,
            IXLWorksheet listsWs,
            PurchaseTemplateSelectLists selectLists,
            int formulaRows)
        {
            // Dept master list (_Lists A)
            listsWs.Cell(1, 1).SetValue("Dept");
            listsWs.Cell(1, 1).Style.Font.Bold = true;
            for (int i = 0; i < selectLists.Depts.Count; i++)
                listsWs.Cell(i + 2, 1).SetValue(selectLists.Depts[i]);

            // Brand master list (_Lists B, if any)
            listsWs.Cell(1, 2).SetValue("Brand");
            listsWs.Cell(1, 2).Style.Font.Bold = true;
            for (int i = 0; i < selectLists.Brands.Count; i++)
                listsWs.Cell(i + 2, 2).SetValue(selectLists.Brands[i]);

            // This is a single blank cell, named later. INDIRECT falls back to it when there is no
            // matching list.
            listsWs.Cell(1, 3).SetValue("_EmptyList");
            listsWs.Cell(2, 3).SetValue(string.Empty);

            // Per-list columns start at J, which leaves A to H for the master lists and maps. The
            // Cat_N columns come first and the Sub_N columns continue from the same counter, so
            // they never overlap.
            int nameCol = 10;                 // first list column (J)
            int nameRow = 0;
            var catRangeNameByDept = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var dept in selectLists.Depts)
            {
                selectLists.CategoriesByDept.TryGetValue(dept, out var cats);
                cats ??= new List<string>();
                nameRow++;
                // Names are numbered by department order rather than built from the department
                // text, so spaces or symbols in a name cannot make the defined name invalid.
                var rangeName = $"Cat_{nameRow}";

                listsWs.Cell(1, nameCol).SetValue(rangeName);
                listsWs.Cell(1, nameCol).Style.Font.Bold = true;
                var needRows = Math.Max(1, cats.Count);
                if (cats.Count == 0)
                    listsWs.Cell(2, nameCol).SetValue(string.Empty);
                else
                    for (int i = 0; i < cats.Count; i++)
                        listsWs.Cell(i + 2, nameCol).SetValue(cats[i]);

                try
                {
                    // For a department with no categories the range still spans one blank cell, so
                    // the name always resolves for INDIRECT.
                    wb.DefinedNames.Add(rangeName, listsWs.Range(2, nameCol, needRows+ 1, nameCol));
                }
                catch { }

                catRangeNameByDept[dept] = rangeName;
                nameCol++; // next dept in next column (J, K, L…)
            }

            // Sub-dependent staging:
            //  D/E = dept ↔ range, G/H = dept|cat key ↔ range name
            listsWs.Cell(1, 4).SetValue("DeptMap");
            listsWs.Cell(1, 5).SetValue("CatRange");
            listsWs.Cell(1, 4).Style.Font.Bold = true;
            listsWs.Cell(1, 5).Style.Font.Bold = true;
            for (int i = 0; i < selectLists.Depts.Count; i++)
            {
                var dept = selectLists.Depts[i];
                listsWs.Cell(i + 2, 4).SetValue(dept);
                // Every dept got a name in the loop above. The fallback only guards against a
                // missing entry.
                listsWs.Cell(i + 2, 5).SetValue(catRangeNameByDept.TryGetValue(dept, out var rn) ? rn : "_EmptyList");
            }

            int subIndex = 0;
            var subRanges = new List<(string key, string rangeName)>();
            // Sorting the keys gives a stable Sub_N numbering for the same data.
            var arrSubKeys = selectLists.SubsByDeptCategory.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var kv in arrSubKeys)
            {
                // An empty sub category list gets no column, no name and no map row.
                if (kv.Value == null || kv.Value.Count == 0)
                    continue;

                subIndex++;
                var rangeName = $"Sub_{subIndex}";
                listsWs.Cell(1, nameCol).SetValue(rangeName);
                listsWs.Cell(1, nameCol).Style.Font.Bold = true;
                for (int i = 0; i < kv.Value.Count; i++)
                    listsWs.Cell(i + 2, nameCol).SetValue(kv.Value[i]);

                try
                {
                    wb.DefinedNames.Add(rangeName, listsWs.Range(2, nameCol, kv.Value.Count + 1, nameCol));
                }
                catch { }

                subRanges.Add((kv.Key, rangeName));
                nameCol++; // each sub-category list in its own column
            }

            listsWs.Cell(1, 7).SetValue("SubMapKey");
            listsWs.Cell(1, 8).SetValue("SubRange");
            listsWs.Cell(1, 7).Style.Font.Bold = true;
            listsWs.Cell(1, 8).Style.Font.Bold = true;
            for (int i = 0; i < subRanges.Count; i++)
            {
                listsWs.Cell(i + 2, 7).SetValue(subRanges[i].key);
                listsWs.Cell(i + 2, 8).SetValue(subRanges[i].rangeName);
            }

            bool cascadeByFormula = false;
            try
            {
                // If any Add throws, cascadeByFormula stays false. Category and sub category then
                // get no dropdown, and Dept and Brand use direct ranges. Names added before the
                // failure stay in the workbook.
                wb.DefinedNames.Add("_EmptyList", listsWs.Range(2, 3, 2, 3));
                if (selectLists.Depts.Count > 0)
                {
                    // List ranges start at row 2 under the header, so the last row is count + 1.
                    wb.DefinedNames.Add("DeptList",  listsWs.Range(2, 1, selectLists.Depts.Count + 1, 1));
                    wb.DefinedNames.Add("DeptCatMap", listsWs.Range(2, 4, selectLists.Depts.Count + 1, 5));
                }
                if (subRanges.Count > 0)
                    wb.DefinedNames.Add("SubKeyMap", listsWs.Range(2, 7, subRanges.Count + 1, 8));
                if (selectLists.Brands.Count > 0)
                    wb.DefinedNames.Add("BrandList", listsWs.Range(2, 2, selectLists.Brands.Count + 1, 2));
                cascadeByFormula = true;
            }
            catch
            {
                cascadeByFormula = false;
            }

            if (selectLists.Depts.Count > 0)
            {
                try
                {
                    var dvDept = purchaseWs.Range($"D2:D{formulaRows + 1}").CreateDataValidation();
                    dvDept.IgnoreBlanks = true;
                    dvDept.InCellDropdown = true;
                    dvDept.ShowErrorMessage = false;
                    if (cascadeByFormula)
                        dvDept.List("=DeptList", inCellDropdown: true);
                    else
                        dvDept.List(listsWs.Range(2, 1, selectLists.Depts.Count + 1, 1), inCellDropdown: true);
                }
                catch { }
            }

            if (selectLists.Depts.Count > 0 && cascadeByFormula)
            {
                try
                {
                    var dvCat = purchaseWs.Range($"E2:E{formulaRows + 1}").CreateDataValidation();
                    dvCat.IgnoreBlanks = true;
                    dvCat.InCellDropdown = true;
                    dvCat.ShowErrorMessage = false;
                    // The list is resolved per row from Dept: VLOOKUP finds the Cat_N name for the
                    // chosen department in DeptCatMap, and INDIRECT turns that name into its
                    // range. A blank or unknown dept falls back to the one blank cell in
                    // _EmptyList, so the dropdown is empty rather than an error. $D2 is relative,
                    // so Excel shifts it for each row in the range.
                    dvCat.List("=INDIRECT(IFERROR(VLOOKUP($D2,DeptCatMap,2,FALSE),\"_EmptyList\"))", inCellDropdown: true);
                }
                catch { }
            }

            if (subRanges.Count > 0 && cascadeByFormula)
            {
                try
                {
                    var dvSub = purchaseWs.Range($"F2:F{formulaRows + 1}").CreateDataValidation();
                    dvSub.IgnoreBlanks = true;
                    dvSub.InCellDropdown = true;
                    dvSub.ShowErrorMessage = false;
                    // The sub category list is found by the text Dept|Category built from this
                    // row. It matches only keys in column G that have exactly that form. A pair
                    // with no sub categories has no key, so it falls back to _EmptyList.
                    dvSub.List("=INDIRECT(IFERROR(VLOOKUP($D2&\"|\"&$E2,SubKeyMap,2,FALSE),\"_EmptyList\"))", inCellDropdown: true);
                }
                catch { }
            }

            if (selectLists.Brands.Count > 0)
            {
                try
                {
                    var dvBrand = purchaseWs.Range($"G2:G{formulaRows + 1}").CreateDataValidation();
                    dvBrand.IgnoreBlanks = true;
                    dvBrand.InCellDropdown = true;
                    dvBrand.ShowErrorMessage = false;
                    if (cascadeByFormula)
                        dvBrand.List("=BrandList", inCellDropdown: true);
                    else
                        dvBrand.List(listsWs.Range(2, 2, selectLists.Brands.Count + 1, 2), inCellDropdown: true);
                }
                catch { }
            }

            return cascadeByFormula;
        }

        private static string GetExcelColumnLetter(int columnNumber)
        {
            // Zero and negative column numbers map to "A".
            if (columnNumber <= 0) return "A";
            var result = string.Empty;
            while (columnNumber > 0)
            {
                columnNumber--;
                // This is base-26 with no zero digit, which is why the number is decremented
                // before each digit. For example, 28 gives 27, which is 'B' with a carry of 1. The
                // 1 then gives 0, which is 'A', so the result is "AB". 26 gives "Z".
                var letter = (char)('A' + columnNumber % 26);
                result = letter + result;
                columnNumber /= 26;
            }
            return result;
        }

    }
}
