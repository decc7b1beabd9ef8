/*
 * Loads one preproduction record by id and shows its totals, agent, description and pre-production
 * lines. loaddata runs two queries that use the same escaped id. The first reads fields out of the
 * record's JSON moredetails column, joined to staff_register, and fills the totals boxes and the
 * bound _prep. The second reads the raw JSON and deserializes it into a new productionMore, whose
 * prePrd list feeds preproductlist. DataContext keeps the first _prep instance, which holds the
 * Agent and Des values. The _prep field is then replaced by the deserialized object.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.Constants;

using static ZendeRix.Models.PProduction;
using Newtonsoft.Json;
using ZendeRix.Models;
using PelbeVan.cs;


namespace PelbeVan.Inventoryx
{
    /// <summary>
    /// Interaction logic for PreProductionchk.xaml
    /// </summary>
    public partial class PreProductionchk : Window
    {
        productionMore _prep = new productionMore();
        PreProductionModel pre = new PreProductionModel();
        public PreProductionchk(string _id)
        {
            InitializeComponent();
            DataContext = _prep;
            loaddata(_id);
            subdata(_id);
        }

        private void subdata(string id)
        {
        }

        public void loaddata(string id)
        {
            try
            {
                // A null id becomes an empty string before escaping, and both queries interpolate
                // this value.
                string safeId = MySql.Data.MySqlClient.MySqlHelper.EscapeString(id ?? "");
                // Totals are rounded to 2 places and missing JSON keys come back as empty strings.
                // The left outer join keeps the record when no staff row matches the agentid.
                var dataTable = PelbeVanDb.MySQLSelectAda($"SELECT s.fname_staff as 'Agent',coalesce(round(p.moredetails->>'$.totalBp',2),'') as 'TBuying',coalesce(round(p.moredetails->>'$.totalSp',2),'') as 'TSelling', coalesce(p.moredetails->>'$.Description','') as 'Des' FROM preproduction p" +
                    $" left outer join staff_register s on s.idstaff_register = p.moredetails->>'$.agentid' where p.id = '{safeId}'", "");
                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    // When several rows come back, each one overwrites the boxes, so the last
                    // row's values remain.
                    foreach (DataRow item in dataTable.Rows)
                    {
                        TSelling.Text = item["TSelling"].ToString();
                        TBuying.Text = item["TBuying"].ToString();
                        _prep.agentid = item["Agent"].ToString();
                        _prep.Description = item["Des"].ToString();
                    }
                }
                string data = PelbeVanDb.MySQLString($"select moredetails from preproduction where id = '{safeId}' ");
                if (!string.IsNullOrEmpty(data))
                {
                    // If the JSON is not valid, _prep is not replaced, and the list binds to
                    // prePrd of the instance built at construction.
                    if (ZendeRixHelper.IsValidJson(data))
                    {
                        _prep = JsonConvert.DeserializeObject<productionMore>(data);
                    }
                    preproductlist.ItemsSource = _prep.prePrd;
                }
                else
                {
                    MessageBox1.ShowE("Data null");
                }
            }
            catch (Exception ex)
            {
                // Errors from either query or from deserialization are reported here, and the
                // window stays open.
                MessageBox1.ShowE(ex.Message, "error");
            }

        }
    }
}
