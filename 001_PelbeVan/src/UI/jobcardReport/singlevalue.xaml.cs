/*
 * Prepares one job card field for display. On Loaded it calls DeepCopy on the bound JobCardField
 * and works on the result. When the field takes its options from the database, it fills Listitems
 * from the supplier, customer or staff table. It then replaces an id stored in val with the
 * matching display name. Once loading finishes, the prepared object becomes the DataContext.
 */
using MySqlConnector;
using ZendeRix.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.jobcardReport
{
    public partial class singleValue : UserControl
    {
        public singleValue()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var _CustomFieldsModel = (DataContext as JobCardField).DeepCopy();
            if (_CustomFieldsModel.datafrom == "Database")
            {
                if (_CustomFieldsModel.dbdatas == "Supplier")
                {
                    _CustomFieldsModel.Listitems = await LoadToList("SupplierId", "Supplier", "supplier");
                }
                else if (_CustomFieldsModel.dbdatas == "Customer")
                {
                    _CustomFieldsModel.Listitems = await LoadToList("id", "Name", "customer");
                }
                else if (_CustomFieldsModel.dbdatas == "Staff")
                {
                    _CustomFieldsModel.Listitems = await LoadToList("idstaff_register", "fname_staff", "staff_register");
                }

                // Example: val "12" with an option {id "12", Name "Main Store"} becomes "Main
                // Store"; with no matching id, val keeps its stored text.
                var check = _CustomFieldsModel.Listitems.FirstOrDefault(x => x.id == _CustomFieldsModel.val);
                if (check != null)
                {
                    _CustomFieldsModel.val = check.Name;
                }
            }
            
            DataContext = _CustomFieldsModel;
        }

        public async Task<ObservableCollection<OptionsList>> LoadToList(string id, string col, string table)
        {
            ObservableCollection<OptionsList> _list = new ObservableCollection<OptionsList>();
            string wherestring = "";
            if("Active" == "Active")
            {
                // Rows whose status is Disabled are left out of the options.
                wherestring = " WHERE `status` != 'Disabled' ";
            }
            // Each row becomes an OptionsList, with DBNull turned into empty strings, ordered
            // ascending by the display column.
            await foreach (var dt in ZendeRix.cs.PelbeVanDb.MySQLStreamAsync<OptionsList>(
                    "SELECT `" + id + "`,`" + col + "` FROM  `" + table + "` "+ wherestring + " order by `" + col + "` asc ;",
                    r => new OptionsList { id = r[id] is System.DBNull ? "" : r[id].ToString(), Name = r[col] is System.DBNull ? "" : r[col].ToString() }
                ))
            {
                _list.Add(dt);
            }
            return _list;
        }
    }
}
