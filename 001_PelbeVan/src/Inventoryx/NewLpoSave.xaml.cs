/*
 * Splits the inventory list of the NewLPO window that opened it into one group per supplier and
 * shows those groups in listOrdersTable. The constructor binds the window to that source list, and
 * the grouping runs once, when the window loads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PelbeVan.Inventoryx
{
    /// <summary>
    /// Interaction logic for NewLpoSave.xaml
    /// </summary>
    public partial class NewLpoSave : Window
    {
        public NewLPO lpo;
        /// <summary>
        /// Filled by LoadLpo with one entry per distinct supplier, in the order each supplier first
        /// appears in the source Data.
        /// </summary>
        public List<ZendeRix.Models.InvetoryModel.InvetoryList> _invList = new List<ZendeRix.Models.InvetoryModel.InvetoryList>();
        public NewLpoSave(NewLPO Lpo)
        {
            InitializeComponent();
            lpo = Lpo;
            this.DataContext = lpo._invetorylist;
        }
        private void LoadLpo()
        {
            // Distinct uses the default equality of Supplier; for rows with suppliers A, B, A it
            // yields A then B, and A's group gets both A rows.
            foreach (var _item in lpo._invetorylist.Data.Select(x => x.Supplier).Distinct())
            {
                ZendeRix.Models.InvetoryModel.InvetoryList _new = new ZendeRix.Models.InvetoryModel.InvetoryList();
                _new.Supplier = _item;
                foreach (var _item2 in lpo._invetorylist.Data.Where(x => x.Supplier == _item).ToList())
                {
                    _new.Data.Add(_item2.ShallowCopy());
                }
                _invList.Add(_new.ShallowCopy());
            }

            listOrdersTable.ItemsSource = _invList;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadLpo();
        }

        private void savelpobtn_Click(object sender, RoutedEventArgs e)
        {

        }

        private void saveprintlpobtn_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
