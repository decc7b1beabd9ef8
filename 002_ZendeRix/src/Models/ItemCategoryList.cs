using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    /// <summary>
    /// The item departments (`category`), main categories (`maincat`) and sub categories
    /// (`subcat`), read once and reloaded when another change stamps CategoryUpdated
    /// (ItemsModel._itemCategory), with the kitchen printers a category can print to.
    /// </summary>
    public partial class ItemCategoryList : IDisposable, INotifyPropertyChanged
    {
        public ObservableCollection<ItemsModel.DepartmentModelSingle> DepartmentList { get; set; } = new();
        public ObservableCollection<ItemsModel.CategorySingleModel> CategoryList { get; set; } = new();
        public ObservableCollection<ItemsModel.SubCategorySingleModel> SubCategoryList { get; set; } = new();
        public ObservableCollection<PrinterConfigurationModel> PrinterConfigList { get; set; } = new();

        /// <summary>The departments (the same list as DepartmentList).</summary>
        public IEnumerable<ItemsModel.DepartmentModelSingle> Departments => DepartmentList;

        public bool isListLoading { get; set; }
        /// <summary>The CategoryUpdated stamp the lists were read at; null before the first load.</summary>
        public DateTime? LastUpdatedTime { get; set; }

        /// <summary>Stores the current time under CategoryUpdated, so lists read earlier reload on their next LoadCategories.</summary>
        public async Task LastUpdated()
        {
            await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("CategoryUpdated", PelbeVanHelper1.TimeToEpoch(DateTime.Now).ToString()));
            LastUpdatedTime = null;
        }

        /// <summary>Reads departments, main categories and sub categories again unless nothing changed since the last read.</summary>
        public async Task LoadCategories()
        {
            if (isListLoading) return;
            isListLoading = true;
            try
            {
                var stamp = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'CategoryUpdated' LIMIT 1;",
                    r => r.IsDBNull(0) ? "" : r.GetValue(0)?.ToString() ?? "");
                DateTime? updated = long.TryParse(stamp.FirstOrDefault(), out var epoch) ? DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime : null;
                if (LastUpdatedTime != null && updated == LastUpdatedTime && DepartmentList.Count > 0) return;

                var depts = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT `id`, `Discount`, `Category`, `Aliascat`, `Printer`, `printer_id`, `moredetails` FROM `category` ORDER BY `Category`;",
                    r => new ItemsModel.DepartmentModelSingle
                    {
                        id = r.GetValue(0)?.ToString() ?? "",
                        Discount = r.IsDBNull(1) ? 0 : r.GetDouble(1),
                        Category = r.IsDBNull(2) ? "" : r.GetString(2),
                        oldCategoryName = r.IsDBNull(2) ? "" : r.GetString(2),
                        AliasCat = r.IsDBNull(3) ? "" : r.GetString(3),
                        Printer = r.IsDBNull(4) ? "" : r.GetString(4),
                        PrinterId = r.IsDBNull(5) ? "" : r.GetValue(5)?.ToString() ?? "",
                        CatMoredetails = ZendeRixHelper.TryDeserialize<ItemsModel.CategoryMoreDetails>(r.IsDBNull(6) ? null : r.GetString(6)) ?? new ItemsModel.CategoryMoreDetails(),
                    });
                // In `maincat` the `category` column holds the main category and `main` its department.
                var mains = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT `id`, `main`, `category`, `printer`, `printer_id`, `moredetails` FROM `maincat` ORDER BY `category`;",
                    r => new ItemsModel.CategorySingleModel
                    {
                        Id = r.GetValue(0)?.ToString() ?? "",
                        Category = r.IsDBNull(1) ? "" : r.GetString(1),
                        Main = r.IsDBNull(2) ? "" : r.GetString(2),
                        OldMainName = r.IsDBNull(2) ? "" : r.GetString(2),
                        Printer = r.IsDBNull(3) ? "" : r.GetString(3),
                        PrinterId = r.IsDBNull(4) ? "" : r.GetValue(4)?.ToString() ?? "",
                        CatMoredetails = ZendeRixHelper.TryDeserialize<ItemsModel.CategoryMoreDetails>(r.IsDBNull(5) ? null : r.GetString(5)) ?? new ItemsModel.CategoryMoreDetails(),
                    });
                DepartmentList = new ObservableCollection<ItemsModel.DepartmentModelSingle>(depts);
                CategoryList = new ObservableCollection<ItemsModel.CategorySingleModel>(mains);
                await ReadSubCategories();
                LastUpdatedTime = updated;
            }
            finally
            {
                isListLoading = false;
            }
        }

        /// <summary>Reads the sub categories again.</summary>
        public async Task LoadSubCategories() => await ReadSubCategories();

        private async Task ReadSubCategories()
        {
            var subs = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`, `category`, `main`, `sub`, `printer`, `printer_id` FROM `subcat` ORDER BY `sub`;",
                r => new ItemsModel.SubCategorySingleModel
                {
                    Id = r.GetValue(0)?.ToString() ?? "",
                    Category = r.IsDBNull(1) ? "" : r.GetString(1),
                    Main = r.IsDBNull(2) ? "" : r.GetString(2),
                    Sub = r.IsDBNull(3) ? "" : r.GetString(3),
                    OldSubcatName = r.IsDBNull(3) ? "" : r.GetString(3),
                    Printer = r.IsDBNull(4) ? "" : r.GetString(4),
                    PrinterId = r.IsDBNull(5) ? "" : r.GetValue(5)?.ToString() ?? "",
                });
            SubCategoryList = new ObservableCollection<ItemsModel.SubCategorySingleModel>(subs);
        }

        /// <summary>Reads the active printer configurations a category can print to.</summary>
        public async Task LoadPrinterConfigList()
        {
            var list = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`, `Name`, `ServerHost`, `LocalPrinterName`, `Active` FROM `printer_configuration` WHERE `Active` = 1 ORDER BY `Name`;",
                r => new PrinterConfigurationModel
                {
                    Id = r.GetInt32("id"),
                    Name = r.GetString("Name"),
                    ServerHost = r.GetString("ServerHost"),
                    LocalPrinterName = r.GetString("LocalPrinterName"),
                    Active = r.GetBoolean("Active"),
                });
            PrinterConfigList = new ObservableCollection<PrinterConfigurationModel>(list);
        }

        /// <summary>The names of the printer configurations in a comma-separated id list, e.g. "Kitchen, Bar".</summary>
        public string ResolvePrinterConfigNames(string printerIds)
        {
            if (string.IsNullOrWhiteSpace(printerIds)) return "";
            var ids = printerIds.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            return string.Join(", ", ids.Select(id => PrinterConfigList.FirstOrDefault(p => p.Id.ToString() == id)?.Name ?? id));
        }

        /// <summary>
        /// The route fragment GalnoRio files a department under: the department's name in lower
        /// case with every run of other characters turned into one '-' ("Fresh Fruits" gives
        /// "fresh-fruits"); null for a name no department has.
        /// </summary>
        public string GetGalnorioRouteFragmentForDepartmentCategoryName(string departmentName)
        {
            var dept = DepartmentList.FirstOrDefault(d => string.Equals(d.Category, departmentName, StringComparison.OrdinalIgnoreCase));
            if (dept == null || string.IsNullOrWhiteSpace(dept.Category)) return null;
            var slug = System.Text.RegularExpressions.Regex.Replace(dept.Category.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            return slug.Length == 0 ? null : slug;
        }

        public void Dispose()
        {
            DepartmentList.Clear();
            CategoryList.Clear();
            SubCategoryList.Clear();
            PrinterConfigList.Clear();
            LastUpdatedTime = null;
        }

        // The department / main / sub selection the item master shares through
        // ItemsModel._itemCategory (ItemsMasterVM.TempCategories), the HSN tax bands its save reads,
        // and the commit of category names the item master added to the lists.
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>An HSN range and the tax rate that goes with it (both ends inclusive).</summary>
        public class GstTaxBand
        {
            public int HsnMin { get; set; }
            public int HsnMax { get; set; }
            public decimal Rate { get; set; }
        }

        /// <summary>HSN bands whose rate the item save fills in when the item has no tax rate.</summary>
        public List<GstTaxBand> GstTax { get; set; } = new();

        private ItemsModel.DepartmentModelSingle _selectedDept;

        private ItemsModel.CategorySingleModel _selectedMain;

        private ItemsModel.SubCategorySingleModel _selectedSub;

        public ItemsModel.DepartmentModelSingle SelectedDept
        {
            get => _selectedDept;
            set { if (ReferenceEquals(_selectedDept, value)) return; _selectedDept = value; OnSelectedDeptChanged(); }
        }

        public ItemsModel.CategorySingleModel SelectedMain
        {
            get => _selectedMain;
            set { if (ReferenceEquals(_selectedMain, value)) return; _selectedMain = value; OnPropertyChanged(); }
        }

        public ItemsModel.SubCategorySingleModel SelectedSub
        {
            get => _selectedSub;
            set { if (ReferenceEquals(_selectedSub, value)) return; _selectedSub = value; OnPropertyChanged(); }
        }

        /// <summary>Announces the department selection again (the main and sub lists depend on it).</summary>
        public void OnSelectedDeptChanged()
        {
            OnPropertyChanged(nameof(SelectedDept));
            OnChangeCategoryListTemp();
        }

        /// <summary>Announces that entries were added to the department, main or sub lists.</summary>
        public void OnChangeCategoryListTemp()
        {
            OnPropertyChanged(nameof(DepartmentList));
            OnPropertyChanged(nameof(CategoryList));
            OnPropertyChanged(nameof(SubCategoryList));
        }

        /// <summary>
        /// Starts a new main category under the named department: that department is selected
        /// (when listed) and the main and sub selections are emptied.
        /// </summary>
        public void BeginNewMainCategory(string departmentName)
        {
            SelectedDept = DepartmentList.FirstOrDefault(d => string.Equals(d.Category, departmentName, StringComparison.OrdinalIgnoreCase));
            SelectedMain = null;
            SelectedSub = null;
        }

        /// <summary>
        /// Stores the listed departments, main and sub categories that have no id yet (names the
        /// item master added to the lists, e.g. from a barcode lookup), then stamps the change so
        /// other lists reload.
        /// </summary>
        public async Task SaveCategoryChanges()
        {
            bool saved = false;
            foreach (var dept in DepartmentList.Where(d => string.IsNullOrEmpty(d.id) && !string.IsNullOrWhiteSpace(d.Category)).ToList())
                saved |= await dept.SaveCategory(false);
            foreach (var main in CategoryList.Where(m => string.IsNullOrEmpty(m.Id) && !string.IsNullOrWhiteSpace(m.Main)).ToList())
                saved |= await main.SaveMainCategory(false);
            foreach (var sub in SubCategoryList.Where(s => string.IsNullOrEmpty(s.Id) && !string.IsNullOrWhiteSpace(s.Sub)).ToList())
                saved |= await sub.SaveSubCategory(false);
            if (saved)
            {
                await LastUpdated();
                await LoadCategories();
                OnChangeCategoryListTemp();
            }
        }
    }
}
