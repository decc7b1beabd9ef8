using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// The cost centre tree page (001 Pages/Finance/CostCenterView): the centres of
    /// PelbevanPref._CostCentreList, the one picked in the tree, and adding or editing a centre in
    /// the cost centre window.
    /// </summary>
    public partial class CostcentreVM : ObservableObject
    {
        /// <summary>The top-level centres, each with its children.</summary>
        public ObservableCollection<Costcentre> CostCentres => PelbevanPref._CostCentreList.Data;

        /// <summary>The centre picked in the tree; null when none is.</summary>
        [ObservableProperty] public partial Costcentre? SelectedRow { get; set; }

        public CostcentreVM()
        {
            _ = LoadCostCentres();
        }

        public async Task LoadCostCentres(bool force = true) => await PelbevanPref._CostCentreList.LoadCostCentre(force);

        /// <summary>Opens the cost centre window for a new centre, then reads the tree again.</summary>
        public ICommand AddBtn => new ZendeRix.Models.RelayCommand(async _ =>
        {
            PelbeVanMainHelper2.GetService().OpenCostCenter(new Costcentre());
            await LoadCostCentres();
        });

        /// <summary>Opens the picked centre for editing (on a copy), then reads the tree again.</summary>
        public ICommand EditBtn => new ZendeRix.Models.RelayCommand(async _ =>
        {
            if (SelectedRow == null) return;
            var copy = SelectedRow.ShallowCopy();
            copy.editing = true;
            PelbeVanMainHelper2.GetService().OpenCostCenter(copy);
            await LoadCostCentres();
        });
    }
}
