/*
 * Adds a financier name to a JSON list stored in the pelbevan_pref row whose mode is
 * 'FinancierName'. The entry form binds to list.temp. On click, any stored list is read back, the
 * new name is appended, and the whole list is written back before the window closes.
 */
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static ZendeRix.cs.ZendeRixHelper;
using static ZendeRix.cs.PelbeVanDb;

namespace PelbeVan.Accounts
{
    /// <summary>
    /// Interaction logic for financieradd.xaml
    /// </summary>
    public partial class financieradd : Window
    {
        FinancierList list = new FinancierList();
        public financieradd(financierModel fm, bool editing = false)
        {
            InitializeComponent();
            // Binding to list.temp means the name typed in the form fills list.temp.FinancierName,
            // which cost_Click reads.
            this.DataContext = list.temp;
        }

        private void cost_Click(object sender, RoutedEventArgs e)
        {
            string data = "";
            list.more.Clear();
            if (!string.IsNullOrEmpty(list.temp.FinancierName))
            {
                // Any row text that IsValidJson rejects goes to the else branch, and a fresh list
                // is started there.
                var dbvalues = MySQLString("select `moredetails` from `pelbevan_pref` where `mode`='FinancierName'");
                if (dbvalues.IsValidJson())
                {
                    list.more = JsonConvert.DeserializeObject<ObservableCollection<financierModel>>(dbvalues);
                    // The new idx is one more than the stored count. With three saved financiers,
                    // the new entry gets idx 4.
                    list.more.Add(new financierModel() { FinancierName = list.temp.FinancierName, idx = list.more.Count() + 1 });
                    data = JsonConvert.SerializeObject(list.more);
                    // The old row is deleted in the same statement before the insert, so only one
                    // FinancierName row stays, holding the full updated list.
                    MySQLWork("Delete from pelbevan_pref where  mode='FinancierName'; insert  into `pelbevan_pref`  (`mode`,`moredetails`) values ( 'FinancierName','" + MEs(data) + "')", "inserted");
                    this.Close();
                }
                else
                {
                    list.more.Add(new financierModel() { FinancierName = list.temp.FinancierName, idx = 1 });
                    data = JsonConvert.SerializeObject(list.more);
                    MySQLWork("insert  into `pelbevan_pref`  (`mode`,`moredetails`) values ( 'FinancierName','" + MEs(data) + "')", "inserted");
                    this.Close();
                }
            }
            else MessageBox1.ShowS("Please Enter Name");
        }
    }
}
