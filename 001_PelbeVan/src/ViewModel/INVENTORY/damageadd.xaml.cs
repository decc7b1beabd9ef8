using System.Windows;
using ZendeRix.Models;
using ZendeRix.VM.Stock;

namespace PelbeVan.ViewModel.INVENTORY
{
    /// <summary>
    /// Damage entry over DamageaddVM: a new entry, or the given stock line to change it.
    /// </summary>
    public partial class damageadd : Window
    {
        public damageadd(InvetoryModel.InvetoryList invetoryList)
        {
            InitializeComponent();
            var vm = new DamageaddVM();
            if (invetoryList != null) vm.LoadData(invetoryList);
            vm.CloseAction = Close;
            vm.quantityFocus = () => quantity.Focus();
            DataContext = vm;
        }
    }
}
