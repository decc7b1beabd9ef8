/*
 * Backs the item master screen with three jobs: HSN code lookup, barcode product lookup and
 * keeping the department, main and sub category selections in step. Typing into HsnSearch triggers
 * a remote HSN search whose hits open a popup. Picking a hit writes its code back and sets the
 * sales tax rate. A barcode lookup fills blank item fields, creates missing categories, selects
 * them and reads dimensions, weights and an HSN code from the product specs. The canHsnSearch flag
 * is cleared around code-driven HsnSearch writes so they do not start a new remote search. The
 * _suppressCategorySelectionSync flag stops the selection handlers from writing into ItemTemp. A
 * department change clears a main and sub that do not belong to it, and a main change clears a sub
 * that does not belong to it.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.ClearTax;
using static ZendeRix.Models.ItemsModel;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace ZendeRix.VM.Stock
{
    public partial class ItemsMasterVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Adds any missing department, main and sub names to the in-memory category lists,
        /// matching without regard to case. The casing already stored in a list is reused as the
        /// key for the next level, so main "rice" under passed department "food" is filed under an
        /// existing "Food". When a list is null, the null-conditional Add does nothing for that
        /// level.
        /// </summary>
        private void EnsureItemCategoryNamesInLists(string deptName, string mainName, string subName)
        {
            if (!string.IsNullOrEmpty(deptName))
            {
                if (_itemCategory.DepartmentList == null || !_itemCategory.DepartmentList.Any(x => string.Equals(x.Category, deptName, StringComparison.OrdinalIgnoreCase)))
                {
                    _itemCategory.DepartmentList?.Add(new DepartmentModelSingle { Category = deptName, oldCategoryName = deptName });
                }
            }

            // Uses the stored department spelling when one matches, and otherwise the passed name.
            var deptKey = _itemCategory.DepartmentList?.FirstOrDefault(x => string.Equals(x.Category, deptName, StringComparison.OrdinalIgnoreCase))?.Category ?? deptName;
            if (!string.IsNullOrEmpty(deptKey) && !string.IsNullOrEmpty(mainName))
            {
                if (_itemCategory.CategoryList == null || !_itemCategory.CategoryList.Any(x =>
                        string.Equals(x.Category, deptKey, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.Main, mainName, StringComparison.OrdinalIgnoreCase)))
                {
                    _itemCategory.CategoryList?.Add(new CategorySingleModel { Category = deptKey, Main = mainName, OldMainName = mainName });
                    // OnChangeCategoryListTemp runs only after a main or sub entry is added, not
                    // after a department is added.
                    _itemCategory.OnChangeCategoryListTemp();
                }
            }

            // Same lookup for the main level: the stored spelling under deptKey if found,
            // otherwise the passed mainName.
            var mainKey = _itemCategory.CategoryList?.FirstOrDefault(x =>
                              string.Equals(x.Category, deptKey, StringComparison.OrdinalIgnoreCase) &&
                              string.Equals(x.Main, mainName, StringComparison.OrdinalIgnoreCase))?.Main ?? mainName;

            if (!string.IsNullOrEmpty(deptKey) && !string.IsNullOrEmpty(mainKey) && !string.IsNullOrEmpty(subName))
            {
                if (_itemCategory.SubCategoryList == null || !_itemCategory.SubCategoryList.Any(x =>
                        string.Equals(x.Category, deptKey, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.Main, mainKey, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.Sub, subName, StringComparison.OrdinalIgnoreCase)))
                {
                    _itemCategory.SubCategoryList?.Add(new SubCategorySingleModel { Category = deptKey, Main = mainKey, Sub = subName });
                    _itemCategory.OnChangeCategoryListTemp();
                }
            }
        }

        /// <summary>
        /// The setter ignores an unchanged value. It starts OnHsnSearchSearch without awaiting the
        /// returned task, so the setter returns before the remote search finishes.
        /// </summary>
        public string HsnSearch
        {
            get
            {
                return _hsnSearch;
            }
            set
            {
                if (_hsnSearch == value)
                    return;

                _hsnSearch = value;
                OnHsnSearchSearch();
            }
        }


        /// <summary>
        /// Raises the change notification and copies the text into ItemTemp.NameAli before the
        /// guards. Code-driven writes made with canHsnSearch cleared therefore still reach the UI
        /// and NameAli; only the remote request is skipped.
        /// </summary>
        public async Task OnHsnSearchSearch()
        {
            OnPropertyChanged(nameof(HsnSearch));
            ItemTemp.NameAli = HsnSearch;

            if (!canHsnSearch)
                return;

            if (string.IsNullOrEmpty(HsnSearch))
                return;
            // The await resumes after the response arrives; a newer keystroke may already have
            // started another search by then.
            HsnList = await ZendeRixHelper.RestPostClearTaxHsnSearch(HsnSearch);
            OnPropertyChanged(nameof(HsnList));

            // The popup opens only when the response carries at least one hit; a null response or
            // an empty results list closes it.
            if (HsnList != null && HsnList.resultsList != null && HsnList.resultsList.Any())
                HsnSearchPopupOpen = true;
            else
                HsnSearchPopupOpen = false;
        }

        public HsnModel.HsnModelResponse HsnList { get; set; }

        public bool HsnSearchPopupOpen
        {
            get
            {
                return _hsnSearchPopupOpen;
            }
            set
            {
                if (_hsnSearchPopupOpen == value)
                    return;

                _hsnSearchPopupOpen = value;
                OnPropertyChanged(nameof(HsnSearchPopupOpen));
            }
        }




        /// <summary>
        /// Reference comparison, so choosing the same hit object again does not rerun
        /// OnHsnSelected.
        /// </summary>
        public HsnModel.Hit SelectedHsn
        {
            get
            {
                return _selectedHsn;
            }
            set
            {
                if (_selectedHsn == value)
                    return;

                _selectedHsn = value;
                OnHsnSelected();
            }
        }

        /// <summary>
        /// Applies a picked HSN hit: shows its code in the search box, closes the popup and, for
        /// hits marked IsIndian, turns the rate text into a percentage for SalesTax and
        /// ItemTemp.VAT. Exceptions are only passed to the Debug message service.
        /// </summary>
        public void OnHsnSelected()
        {
            try
            {
                OnPropertyChanged(nameof(SelectedHsn));

                if (SelectedHsn == null)
                    return;

                // Clearing canHsnSearch around the write keeps the code from starting another
                // remote search and reopening the popup.
                canHsnSearch = false;
                HsnSearch = SelectedHsn.product_hsn_code;
                canHsnSearch = true;

                HsnSearchPopupOpen = false;
                if (!SelectedHsn.IsIndian)//now only show indian gst
                    return;

                // Rate parsing: "NIL" in any case gives 0, and "18%" becomes "18", which gives 18.
                // Text that is neither leaves per at 0.
                var ptaxrate = SelectedHsn.product_rate;
                double per = 0;
                if (ptaxrate.ToUpper() == "NIL")
                {
                    per = 0;
                }
                else if (ptaxrate.Contains("%"))
                {
                    ptaxrate = ptaxrate.Replace("%", "");
                    per = ptaxrate.ToDouble();
                }

                // The chained assignment gives SalesTax and ItemTemp.VAT the same value.
                SalesTax = ItemTemp.VAT = per;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, nameof(OnHsnSelected));
            }
        }



        /// <summary>
        /// Looks up ItemTemp.code remotely and fills only item fields the user left blank.
        /// _isBarcodeLoading drops any call made while a lookup is running, and the finally block
        /// resets it on every exit path.
        /// </summary>
        public async Task SearchBarcode()
        {
            if (_isBarcodeLoading)
                return;

            _isBarcodeLoading = true;

            try
            {
                if (string.IsNullOrEmpty(ItemTemp.code))
                {
                    _isBarcodeLoading = false;
                    return;
                }


                // ItemTemp.code must be set before calling this; an empty code returns above
                // without any request.
                _barcodeSearchResult = await ZendeRixHelper.RestGetScanBotBarcode(ItemTemp.code);

                // Runs right after the fetch, whatever came back, so any image URLs from an
                // earlier lookup are cleared before new data is applied.
                BarcodeDispose();

                if (_barcodeSearchResult == null)
                {
                    _isBarcodeLoading = false;
                    return;
                }
                if (_barcodeSearchResult.product == null)
                {
                    _isBarcodeLoading = false;
                    return;
                }
                if (string.IsNullOrEmpty(_barcodeSearchResult.product.name))
                {
                    _isBarcodeLoading = false;
                    return;
                }

                // An existing item name wins; the product name is used only when ItemName is
                // empty.
                ItemName = !string.IsNullOrEmpty(ItemName) ? ItemName : (_barcodeSearchResult.product.name ?? "");

                ItemTemp.Brand = !string.IsNullOrEmpty(ItemTemp.Brand) ? ItemTemp.Brand : (_barcodeSearchResult.product.brand ?? "");

                // Up to three category levels come from the first three path entries, and missing
                // levels become "". For example, path ["Food","Snacks"] gives cat1 "Food", cat2
                // "Snacks" and cat3 "".
                if (_barcodeSearchResult.product.categoryPath.Any())
                {
                    var cat1 = _barcodeSearchResult.product.categoryPath.Count() >= 1 ? _barcodeSearchResult.product.categoryPath[0] : "";
                    var cat2 = _barcodeSearchResult.product.categoryPath.Count() >= 2 ? _barcodeSearchResult.product.categoryPath[1] : "";
                    var cat3 = _barcodeSearchResult.product.categoryPath.Count() >= 3 ? _barcodeSearchResult.product.categoryPath[2] : "";

                    // Categories are created only when the item has no department yet. Each level
                    // is saved only if absent (compared in lower case), and a deeper level is
                    // created only when the item's own field at that level is also empty.
                    if (!string.IsNullOrEmpty(cat1) && string.IsNullOrEmpty(ItemTemp.Category))
                    {
                        if (_itemCategory.DepartmentList.FirstOrDefault(x => x.Category.ToLower() == cat1.ToLower()) == null)
                        {
                            var category = new DepartmentModelSingle { Category = cat1 };
                            await category.SaveCategory(false);
                        }

                        if (!string.IsNullOrEmpty(cat2) && string.IsNullOrEmpty(ItemTemp.main))
                        {
                            if (_itemCategory.CategoryList.FirstOrDefault(x => x.Category.ToLower() == cat1.ToLower() && x.Main.ToLower() == cat2.ToLower()) == null)
                            {
                                var category = new CategorySingleModel { Category = cat1, Main = cat2 };
                                await category.SaveMainCategory(false);
                            }

                            if (!string.IsNullOrEmpty(cat3) && string.IsNullOrEmpty(ItemTemp.sub))
                            {
                                if (_itemCategory.SubCategoryList.FirstOrDefault(x => x.Category.ToLower() == cat1.ToLower() && x.Main.ToLower() == cat2.ToLower() && x.Sub.ToLower() == cat3.ToLower()) == null)
                                {
                                    var category = new SubCategorySingleModel { Category = cat1, Main = cat2, Sub = cat3 };
                                    await category.SaveSubCategory(false);
                                }
                            }
                        }

                        // Reloads the category lists so that the selections below can find entries
                        // that were just saved.
                        await _itemCategory.LoadCategories();
                    }

                    // These lookups use exact, case-sensitive matches, unlike the lower-cased
                    // existence checks above. A list entry that differs only in case yields null,
                    // and the setter's TryKeep logic then decides what stays selected.
                    if (!string.IsNullOrEmpty(cat1))
                    {
                        SelectedDept = _itemCategory.DepartmentList.FirstOrDefault(x => x.Category == cat1);
                    }

                    if (!string.IsNullOrEmpty(cat2))
                    {
                        SelectedMain = _itemCategory.CategoryList.FirstOrDefault(x => x.Category == cat1 && x.Main == cat2);
                    }

                    if (!string.IsNullOrEmpty(cat3))
                    {
                        SelectedSub = _itemCategory.SubCategoryList.FirstOrDefault(x => x.Category == cat1 && x.Main == cat2 && x.Sub == cat3);
                    }
                }

                // Each spec is a list of strings, and List.Contains matches whole elements. A spec
                // is found only if one of its elements is exactly the label, such as "Dimensions".
                if (_barcodeSearchResult.product.specs != null && _barcodeSearchResult.product.specs.Any())
                {
                    var dimen = _barcodeSearchResult.product.specs.FirstOrDefault(x => x.Contains("Dimensions"));
                    SetDimentions(dimen);

                    var grossWt = _barcodeSearchResult.product.specs.FirstOrDefault(x => x.Contains("Gross weight"));
                    SetWeight(grossWt, "Gross weight");

                    var netwt = _barcodeSearchResult.product.specs.FirstOrDefault(x => x.Contains("Net weight"));
                    SetWeight(netwt, "Net weight");


                    var hsn = _barcodeSearchResult.product.specs.FirstOrDefault(x => x.Contains("HS code"));
                    SetHSN(hsn);
                }


                var imgUrl = _barcodeSearchResult.product.imageUrl ?? "";

                if (!string.IsNullOrEmpty(imgUrl))
                {
                    ItemTemp.moredetails.img.url.Add(imgUrl);
                    ItemTemp.moredetails.img.Fname = await PelbeVanItemHelper2.GetService().DownloadItemThumbnail(imgUrl);
                }



            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, nameof(SearchBarcode), 2);
            }
            finally
            {
                _isBarcodeLoading = false;
            }
        }

        /// <summary>
        /// Reads length, width, height and unit from a spec whose first element after the label is
        /// the value. For example, ["Dimensions","10 × 20 × 30 cm"] becomes "10×20×30cm", which
        /// gives l=10, w=20, h=30 and unit "cm". Nothing is written unless exactly three numbers
        /// are found.
        /// </summary>
        private void SetDimentions(List<string> dimen)
        {
            if (dimen == null)
                return;

            // RemoveAll changes the spec list held in _barcodeSearchResult itself, not a copy.
            dimen.RemoveAll(x => x.Contains("Dimensions"));

            string unit = "mm";
            double l = 0, w = 0, h = 0;

            string dim = dimen.FirstOrDefault();

            if (string.IsNullOrEmpty(dim))
                return;


            // Spaces are removed first so that the unit derived below is one compact token.
            dim = dim.Replace(" ", "");
            var nums = Regex.Matches(dim, @"([\d.]+)");

            if (nums.Count == 3)
            {
                l = double.Parse(nums[0].Value);
                w = double.Parse(nums[1].Value);
                h = double.Parse(nums[2].Value);

                // The unit is whatever is left after removing the number texts and the × and
                // upper-case X separators. Replace removes every occurrence, so "10×10×5cm" still
                // leaves "cm".
                unit = dim.Replace(nums[0].Value, "")
                      .Replace(nums[1].Value, "")
                      .Replace(nums[2].Value, "")
                      .Replace("×", "")
                      .Replace("X", "")
                      .Trim();

                ItemTemp.moredetails.StockDetails.DimenUnit = unit.ToLower();
                ItemTemp.moredetails.StockDetails.Length = l;
                ItemTemp.moredetails.StockDetails.Width = w;
                ItemTemp.moredetails.StockDetails.Height = h;
            }
        }

        /// <summary>
        /// Reads a single weight value and unit from a spec labelled with type. For example, ["Net
        /// weight","500 g"] becomes "500g", which gives NetWeight 500 and unit "g". Both weight
        /// types write the one WeightUnit field, so when both are present the net weight call, made
        /// second, sets the final unit.
        /// </summary>
        private void SetWeight(List<string> weight, string type)
        {
            if (weight == null)
                return;


            weight.RemoveAll(x => x.Contains(type));

            string unit = "g";
            double wght = 0;

            string wa = weight.FirstOrDefault();

            if (string.IsNullOrEmpty(wa))
                return;


            wa = wa.Replace(" ", "");
            var nums = Regex.Matches(wa, @"([\d.]+)");

            // Exactly one number is required; any other count leaves the weight fields untouched.
            if (nums.Count == 1)
            {
                wght = double.Parse(nums[0].Value);

                unit = wa.Replace(nums[0].Value, "")
                        .Trim();

                ItemTemp.moredetails.StockDetails.WeightUnit = unit.ToLower();

                // type must match one of these two literals exactly, or only the unit is stored.
                if (type == "Gross weight")
                    ItemTemp.moredetails.StockDetails.GrossWeight = wght;
                else if (type == "Net weight")
                    ItemTemp.moredetails.StockDetails.NetWeight = wght;
            }
        }

        /// <summary>
        /// Takes an HSN code from the barcode specs only when the HSN search box is still empty, so
        /// a code the user typed is kept.
        /// </summary>
        private void SetHSN(List<string> HSNList)
        {
            if (HSNList == null)
                return;

            if (!string.IsNullOrEmpty(HsnSearch))
                return;

            HSNList.RemoveAll(x => x.Contains("HS code"));

            string hsn = HSNList.FirstOrDefault();

            if (string.IsNullOrEmpty(hsn))
                return;

            // The write skips the remote search but still sets ItemTemp.NameAli through
            // OnHsnSearchSearch.
            canHsnSearch = false;
            HsnSearch = hsn;
            canHsnSearch = true;
        }

        /// <summary>
        /// Replaces null or empty name, description, brand and image file name with "", keeping any
        /// non-empty values. It always empties the image URL list.
        /// </summary>
        public void BarcodeDispose()
        {
            ItemName = string.IsNullOrEmpty(ItemName) ? "" : ItemName;
            ItemTemp.Description = string.IsNullOrEmpty(ItemTemp.Description) ? "" : ItemTemp.Description;
            ItemTemp.Brand = string.IsNullOrEmpty(ItemTemp.Brand) ? "" : ItemTemp.Brand;

            ItemTemp.moredetails.img.url.Clear();
            ItemTemp.moredetails.img.Fname = string.IsNullOrEmpty(ItemTemp.moredetails.img.Fname) ? "" : ItemTemp.moredetails.img.Fname;
        }



        /// <summary>
        /// Exposes the shared _itemCategory lists from ItemsModel. The selection handlers copy each
        /// selection into it even while sync is suppressed.
        /// </summary>
        public itemCategoryList TempCategories
        {
            get
            {
                return ItemsModel._itemCategory;
            }
        }

        //Category
        public DepartmentModelSingle SelectedDept
        {
            get => _selectedDept;
            set
            {
                // Avoid nulling selection during transient UI resets;
                // preserve existing stored department.
                if (value == null && TryKeepExistingDept())
                {
                    return;
                }

                // Reference equality; setting the same instance again does not rerun the change
                // handler.
                if (_selectedDept == value)
                    return;

                _selectedDept = value;
                OnSelectedDeptChanged();
            }
        }



        /// <summary>
        /// TempCategories is updated before the suppression check, so it tracks the selection even
        /// when ItemTemp is left alone. SelectedDeptName is raised again at the end because its
        /// getter reads ItemTemp.Category, which changes only after the first notification.
        /// </summary>
        public void OnSelectedDeptChanged()
        {
            OnPropertyChanged(nameof(SelectedDept));
            OnPropertyChanged(nameof(SelectedDeptName));

            TempCategories.SelectedDept = SelectedDept;
            if (_suppressCategorySelectionSync)
                return;

            ItemTemp.SelectedDept = SelectedDept;
            ItemTemp.Category = SelectedDept != null ? SelectedDept.Category : "";

            // The mismatch check must run after ItemTemp.Category is updated, because it validates
            // main against the new department.
            ClearMismatchedMainAndSubForCurrentDepartment();
            RestoreCategorySelections();

            OnPropertyChanged(nameof(SelectedDeptName));
        }



        //Main
        public CategorySingleModel SelectedMain
        {
            get => _selectedMain;
            set
            {
                // Avoid nulling selection during transient UI resets;
                // preserve existing stored main category.
                if (value == null && TryKeepExistingMain())
                {
                    return;
                }

                if (_selectedMain == value)
                    return;

                _selectedMain = value;
                OnSelectedMainChanged();
            }
        }


        /// <summary>
        /// Mirrors the department handler one level down: it updates ItemTemp.main, then drops a
        /// sub that does not belong to the new main before restoring selections.
        /// </summary>
        private void OnSelectedMainChanged()
        {
            OnPropertyChanged(nameof(SelectedMain));
            OnPropertyChanged(nameof(SelectedMainName));

            TempCategories.SelectedMain = SelectedMain;

            if (_suppressCategorySelectionSync)
                return;

            ItemTemp.SelectedMain = SelectedMain;
            ItemTemp.main = SelectedMain != null ? SelectedMain.Main : "";

            ClearMismatchedSubForCurrentMain();
            RestoreCategorySelections();

            OnPropertyChanged(nameof(SelectedMainName));
        }




        //Sub
        public SubCategorySingleModel SelectedSub
        {
            get => _selectedSub;
            set
            {
                // Avoid nulling selection during transient UI resets;
                // preserve existing stored sub category.
                if (value == null && TryKeepExistingSub())
                {
                    return;
                }

                if (_selectedSub == value)
                    return;

                _selectedSub = value;
                OnSelectedSubChanged();
            }
        }


        /// <summary>
        /// The sub is the last level, so there is nothing below it to clear and
        /// RestoreCategorySelections is not called.
        /// </summary>
        private void OnSelectedSubChanged()
        {
            OnPropertyChanged(nameof(SelectedSub));
            OnPropertyChanged(nameof(SelectedSubName));

            TempCategories.SelectedSub = SelectedSub;
            if (_suppressCategorySelectionSync)
                return;

            ItemTemp.SelectedSub = SelectedSub;
            ItemTemp.sub = SelectedSub != null ? SelectedSub.Sub : "";

            OnPropertyChanged(nameof(SelectedSubName));
        }




        /// <summary>
        /// The getter reads ItemTemp.Category, so the name shown follows the item rather than the
        /// selected object.
        /// </summary>
        public string SelectedDeptName
        {
            get
            {
                return ItemTemp?.Category ?? string.Empty;
            }
            set
            {
                if (_suppressCategorySelectionSync)
                    return;

                // Do not clear from UI while lists are loading.
                if (string.IsNullOrWhiteSpace(value))
                {
                    // While the category lists are loading, a blank value from the UI is refused
                    // and the notification is raised again so the control shows the stored
                    // department.
                    if (!string.IsNullOrEmpty(ItemTemp?.Category) && _itemCategory.isListLoading)
                    {
                        OnPropertyChanged(nameof(SelectedDeptName));
                        return;
                    }
                }

                var existing = ItemTemp?.Category ?? string.Empty;
                // allowClear is true when the department list is null or empty, and otherwise only
                // when the current category appears in it. For example, with list ["Food"] and
                // current "Toys", allowClear is false.
                bool allowClear = _itemCategory.DepartmentList?.Count > 0
                    ? _itemCategory.DepartmentList?.Any(x => string.Equals(x.Category, ItemTemp?.Category, StringComparison.OrdinalIgnoreCase)) == true
                    : true;

                if (!TrySetCategoryName(value, existing, allowClear, v =>
                    {
                        if (ItemTemp != null)
                            ItemTemp.Category = v;
                    }))
                {
                    return;
                }

                // The comparison ignores case, so changing "food" to "Food" keeps the current main
                // and sub.
                if (!string.Equals(existing, value ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    ClearMismatchedMainAndSubForCurrentDepartment();
                }

                RestoreCategorySelections();
            }
        }


        /// <summary>
        /// Same flow as SelectedDeptName one level down, except that there is no loading guard for
        /// blank values.
        /// </summary>
        public string SelectedMainName
        {
            get
            {
                return ItemTemp?.main ?? string.Empty;
            }
            set
            {
                if (_suppressCategorySelectionSync)
                    return;

                var existing = ItemTemp?.main ?? string.Empty;
                // allowClear here also needs the current department to match, so a main valid only
                // under another department counts as absent.
                bool allowClear = _itemCategory.CategoryList?.Count > 0
                    ? _itemCategory.CategoryList?.Any(x => string.Equals(x.Category, ItemTemp?.Category, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Main, ItemTemp?.main, StringComparison.OrdinalIgnoreCase)) == true
                    : true;

                if (!TrySetCategoryName(value, existing, allowClear, v =>
                    {
                        if (ItemTemp != null)
                            ItemTemp.main = v;
                    }))
                {
                    return;
                }

                if (!string.Equals(existing, value ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    ClearMismatchedSubForCurrentMain();
                }

                RestoreCategorySelections();
            }
        }


        /// <summary>
        /// Passes ItemTemp?.sub, which can be null, as the existing value; the other two setters
        /// pass "" instead. Nothing below the sub needs clearing.
        /// </summary>
        public string SelectedSubName
        {
            get
            {
                return ItemTemp?.sub ?? string.Empty;
            }
            set
            {
                if (_suppressCategorySelectionSync)
                    return;

                bool allowClear = _itemCategory.SubCategoryList?.Count > 0
                    ? _itemCategory.SubCategoryList?.Any(x =>
                        string.Equals(x.Category, ItemTemp?.Category, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.Main, ItemTemp?.main, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.Sub, ItemTemp?.sub, StringComparison.OrdinalIgnoreCase)) == true
                    : true;

                if (!TrySetCategoryName(value, ItemTemp?.sub, allowClear, v =>
                    {
                        if (ItemTemp != null)
                            ItemTemp.sub = v;
                    }))
                {
                    return;
                }

                RestoreCategorySelections();
            }
        }

        /// <summary>
        /// A main is kept only when both department and main are non-empty and that pair exists in
        /// CategoryList, compared without regard to case. A null list counts as no match. For
        /// example, department "Toys" with main "Rice", listed only under "Food", clears both main
        /// and sub.
        /// </summary>
        private void ClearMismatchedMainAndSubForCurrentDepartment()
        {
            if (ItemTemp == null)
                return;

            var dept = ItemTemp.Category ?? string.Empty;
            var main = ItemTemp.main ?? string.Empty;

            var validMain =
                !string.IsNullOrEmpty(dept) &&
                !string.IsNullOrEmpty(main) &&
                _itemCategory.CategoryList != null &&
                _itemCategory.CategoryList.Any(x =>
                    string.Equals(x.Category, dept, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Main, main, StringComparison.OrdinalIgnoreCase));

            if (!validMain)
            {
                ItemTemp.main = string.Empty;
                ItemTemp.sub = string.Empty;
                // The backing fields are set directly so the setters' keep-existing checks and
                // change handlers do not run; the four notifications then refresh the UI.
                _selectedMain = null;
                _selectedSub = null;
                TempCategories.SelectedMain = null;
                TempCategories.SelectedSub = null;
                OnPropertyChanged(nameof(SelectedMain));
                OnPropertyChanged(nameof(SelectedMainName));
                OnPropertyChanged(nameof(SelectedSub));
                OnPropertyChanged(nameof(SelectedSubName));
                return;
            }

            // A valid main still needs its sub checked against it, so that check is delegated.
            ClearMismatchedSubForCurrentMain();
        }

    }
}
