/*
 * Hosts maintenance buttons. One lists the poslog table. The other two move JSON from the
 * trancport column of estimate and sales_items into a moredetails column, stored as a serialized
 * InvMoreDetails. Each move reads every row with a non-empty trancport and writes the new value
 * back. It then blanks trancport so the row is not selected again, and shows "done" when the loop
 * ends.
 */
using System;
using System.Data;
using System.Linq;
using System.Linq;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using PelbeVan.cs;
using ZendeRix;
using System.ServiceProcess;
using ICSharpCode.SharpZipLib.Zip;
using MySql.Data.MySqlClient;

namespace PelbeVan.ViewModel.MORE
{
    /// <summary>
    /// Interaction logic for vmLoad.xaml
    /// </summary>
    public partial class vmLoad : UserControl
    {
        public vmLoad()
        {
            InitializeComponent();


        }

     
        private void Button_Click_183(object sender, RoutedEventArgs e)
        {
            // The whole poslog table is bound to logsss, with no filter.
            logsss.DataContext = PelbeVanDb.MySQLSelectAda("SELECT * from poslog");
        }

        private void Button_Click_232(object sender, RoutedEventArgs e)
        {
            // The trancport column of an estimate row holds a JSON DataSet, and only its Shipment
            // table is read.
            foreach (DataRow dr in PelbeVanDb.MySQLSelectAda($"select * from  estimate where `trancport`!=''").Rows)
            {
                string ts = dr["trancport"].ToString();



                Shipment shipment = new Shipment();
                // orderT is never filled in this method, so the stored Orderx is a freshly
                // constructed OrderT.
                OrderT orderT = new OrderT();

                DataSet transportData = JsonConvert.DeserializeObject<DataSet>(ts);
                // Every Shipment row writes into the same shipment object, so when there are
                // several rows the values of the last one are kept.
                foreach (DataRow dr1 in transportData.Tables["Shipment"].Rows)
                {
                    shipment.ShipmentVia = dr1["ShipmentVia"].ToString();
                    shipment.LpoNo = dr1["LpoNo"].ToString();
                    // DateTime.Parse throws on text it cannot read, which ends the whole loop;
                    // rows already updated keep their changes.
                    shipment.datep = DateTime.Parse(dr1["datep"].ToString());
                    shipment.Time =
                        (dr1["Time"].ToString());
                    shipment.TrnNo = (dr1["TrnNo"].ToString());
                    shipment.ShipmentDetails = (dr1["ShipmentDetails"].ToString());
                    shipment.InvoiceMemo = (dr1["InvoiceMemo"].ToString());
                    shipment.ShipmentCharge = ZendeRixHelper.ToDouble(dr1["ShipmentCharge"].ToString());
                }

                InvMoreDetails iis = new InvMoreDetails();
                iis.Shipmentx = shipment;
                iis.Orderx = orderT;

                // moredetails is written before trancport is cleared, so if this first update
                // fails the row keeps its trancport and the next run selects it again. The id and
                // the JSON are escaped before going into the quoted literals.
                PelbeVanDb.MySQLWork($"update estimate set moredetails= '{MySqlHelper.EscapeString(JsonConvert.SerializeObject(iis))}' where id='{MySqlHelper.EscapeString(dr["id"].ToString())}' ");
                PelbeVanDb.MySQLWork($"update estimate set trancport= '' where id='{MySqlHelper.EscapeString(dr["id"].ToString())}' ");
            }
            MessageBox1.ShowMD("done");
        }

        private void Button_Click_231(object sender, RoutedEventArgs e)
        {
            foreach (DataRow dr in PelbeVanDb.MySQLSelectAda($"select * from  sales_items where `trancport`!=''").Rows)
            {
                string ts = dr["trancport"].ToString();



                Shipment shipment = new Shipment();
                OrderT orderT = new OrderT();

                // Rows in sales_items already hold InvMoreDetails JSON, so it is deserialized
                // directly and its two parts are rewrapped through ShallowCopy.
                InvMoreDetails iis1 = JsonConvert.DeserializeObject<InvMoreDetails>(ts);
                shipment = iis1.Shipmentx.ShallowCopy();
                orderT = iis1.Orderx.ShallowCopy();

                InvMoreDetails iis = new InvMoreDetails();
                iis.Shipmentx = shipment;
                iis.Orderx = orderT;

                PelbeVanDb.MySQLWork($"update sales_items set moredetails= '{MySqlHelper.EscapeString(JsonConvert.SerializeObject(iis))}' where id='{MySqlHelper.EscapeString(dr["id"].ToString())}' ");
                PelbeVanDb.MySQLWork($"update sales_items set trancport= '' where id='{MySqlHelper.EscapeString(dr["id"].ToString())}' ");
            }
            MessageBox1.ShowMD("done");
        }


    }
}
