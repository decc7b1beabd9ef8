using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    /// <summary>
    /// The department / main / sub selection the item master shares through
    /// ItemsModel._itemCategory (ItemsMasterVM.TempCategories), the HSN tax bands its save reads,
    /// and the commit of category names the item master added to the lists.
    /// </summary>
    public partial class ItemCategoryList : INotifyPropertyChanged
    {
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
