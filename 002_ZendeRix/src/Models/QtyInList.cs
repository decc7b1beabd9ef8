using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The units items are sold in (PelbevanPref._qtyInList, the shared list of the unit editor):
    /// one `quntityin` row per unit code. SelectedUnit is the code being entered, PrevSelectedUnit
    /// the stored code an edit or delete applies to.
    /// </summary>
    public partial class QtyInList : ObservableObject
    {
        [ObservableProperty]
        public partial ObservableCollection<ItemsModel.UnitOfMeasure> UnitsInDB { get; set; } = new();

        [ObservableProperty]
        public partial string SelectedUnit { get; set; } = "";

        [ObservableProperty]
        public partial string PrevSelectedUnit { get; set; } = "";

        /// <summary>True while a stored unit is being edited (Update instead of Add).</summary>
        [ObservableProperty]
        public partial bool IsEdit { get; set; }

        /// <summary>Reads the stored unit codes.</summary>
        public async Task LoadUnitsInDB()
        {
            List<string> codes = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `Quntityin` FROM `quntityin` WHERE COALESCE(`Quntityin`, '') <> '' ORDER BY `Quntityin`;",
                r => r.SafeStr("Quntityin"));
            var list = new ObservableCollection<ItemsModel.UnitOfMeasure>();
            foreach (string code in codes)
                list.Add(new ItemsModel.UnitOfMeasure { UQCCode = code });
            UnitsInDB = list;
        }

        /// <summary>Stores SelectedUnit as a new unit; false when it is empty or already stored.</summary>
        public async Task<bool> AddQuantityIn()
        {
            string code = (SelectedUnit ?? "").Trim();
            if (code.Length == 0) return false;
            var p = new Dictionary<string, object> { ["@c"] = code };
            if (await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `quntityin` WHERE `Quntityin` = @c LIMIT 1;", p) == "1")
            {
                MessageBox2.GetService().ShowN("The unit " + code + " already exists", "", 2);
                return false;
            }
            bool ok = await PelbeVanDb.MySQLWorkAsync("INSERT INTO `quntityin` (`Quntityin`) VALUES (@c);", p, "Unit added");
            if (ok)
            {
                SelectedUnit = "";
                await LoadUnitsInDB();
            }
            return ok;
        }

        /// <summary>Renames the stored unit PrevSelectedUnit to SelectedUnit.</summary>
        public async Task<bool> UpdateQuantityIn()
        {
            string code = (SelectedUnit ?? "").Trim();
            if (code.Length == 0 || string.IsNullOrEmpty(PrevSelectedUnit)) return false;
            bool ok = await PelbeVanDb.MySQLWorkAsync("UPDATE `quntityin` SET `Quntityin` = @c WHERE `Quntityin` = @p;",
                new Dictionary<string, object> { ["@c"] = code, ["@p"] = PrevSelectedUnit }, "Unit updated");
            if (ok)
            {
                SelectedUnit = "";
                PrevSelectedUnit = "";
                IsEdit = false;
                await LoadUnitsInDB();
            }
            return ok;
        }

        /// <summary>Removes the stored unit PrevSelectedUnit.</summary>
        public async Task<bool> DeleteQuantityIn()
        {
            if (string.IsNullOrEmpty(PrevSelectedUnit)) return false;
            bool ok = await PelbeVanDb.MySQLWorkAsync("DELETE FROM `quntityin` WHERE `Quntityin` = @p;",
                new Dictionary<string, object> { ["@p"] = PrevSelectedUnit }, "Unit deleted");
            if (ok)
            {
                PrevSelectedUnit = "";
                IsEdit = false;
            }
            return ok;
        }
    }
}
