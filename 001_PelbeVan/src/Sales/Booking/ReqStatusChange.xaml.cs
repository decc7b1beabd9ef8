/*
 * Changes the status of an RFID request and saves the RFID assignments it implies into the
 * customer's record. The constructor keeps a ShallowCopy of the request. Window_Loaded binds the
 * status list and starts LoadCustomerRFID, which reads the customer's moredetails JSON into
 * cuslis, flags the requested members and binds cuslis. Save adds pending RFID entries, stores the
 * selected status, writes the request and the customer in one batch of two UPDATE statements, and
 * closes the host window. The chip delete handlers remove RFID entries from cuslis before a save.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using MySqlConnector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static ZendeRix.cs.PelbeVanDb;
using static ZendeRix.cs.ZendeRixHelper;

namespace PelbeVan.Sales.Booking
{
    /// <summary>
    /// Interaction logic for ReqStatusChange.xaml
    /// </summary>
    public partial class ReqStatusChange : UserControl
    {
        private RFIDModelList modelList;
        /// <summary>
        /// Starts as an empty object so the handlers work before, or without, a loaded customer.
        /// </summary>
        private CusMoreLis cuslis = new();
        public ReqStatusChange(string ID, RFIDModelList rFID)
        {
            InitializeComponent();
            modelList = rFID.ShallowCopy();
            
        }

        private void CloseTheWindow()
        {
            // GetWindow returns null when the control has no host window, and the ?. then skips
            // the close.
            var window = Window.GetWindow(this);
            window?.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (modelList != null)
            {
                // An empty status list is filled with defaults so the list always offers choices.
                if (modelList.statusList.rfidSats.Count == 0) modelList.statusList.StatusDefault();
                listStatus.ItemsSource = modelList.statusList.rfidSats;
                idx.Text = modelList.id;
                LoadCustomerRFID();

                

                // LoadCustomerRFID is not awaited, so this reads whatever DataContext holds before
                // the customer query completes, and keeps cuslis when it holds no customer details.
                cuslis = DataContext as CusMoreLis ?? cuslis;
            }
        }

        private async void LoadCustomerRFID()
        {
            if (modelList != null)
            {
                var nxt = false;
                // The customer is looked up by the request's cusid, escaped with MEs.
                var qSel = "SELECT * FROM customer where id = '" + MEs($"{modelList.cusid}") + "' ";
                // Only Moredetails is mapped, and a NULL column or a result that cannot be
                // deserialized falls back to an empty CusMoreLis.
                await foreach (var _cc in MySQLStreamAsync<ZendeRix.Models.Sealed.Customer>(qSel, r => new ZendeRix.Models.Sealed.Customer()
                {
                    Moredetails = TryDeserialize<CusMoreLis>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new CusMoreLis()


                }))
                {
                    nxt = true;
                    // The value is round-tripped through ToString and the JSON check. If it is not
                    // valid, cuslis keeps its earlier value, and with several rows the last valid
                    // one wins.
                    if (_cc.Moredetails.ToString().IsValidJson())
                    {
                        cuslis = JsonConvert.DeserializeObject<CusMoreLis>(_cc.Moredetails.ToString());
                    }
                }
                // Flags are set only when a customer row was found. A member is flagged when its
                // idx appears among the request's member ids, and All with an always-true lambda
                // visits every member.
                if (nxt)
                {
                    List<string> memList = new List<string>();
                    memList = modelList.member.Select(x => x.id).ToList();
                    if (memList.Count > 0)
                    {
                        cuslis.cusmores.members.All(x =>
                        {

                            if (memList.Contains(x.idx.ToString()))
                            {
                                x.RfidRequested = true;
                            }
                            return true;
                        });


                    }

                }

                // These lines run even when no row was found, so the default cuslis is what gets
                // bound then.
                cuslis.StatusChangeShown =true;
                DataContext = cuslis;
            }

        }

        private async Task Save()
        {
            try
            {


                // A pending customer-level RFID with a non-empty id is appended as a copy, and
                // Rfids is set to its id.
                if (!string.IsNullOrEmpty(cuslis.cusmores.rfid.id))
                {
                    cuslis.cusmores.RFID.Add(cuslis.cusmores.rfid.ShallowCopy());
                    cuslis.cusmores.Rfids = cuslis.cusmores.rfid.id;
                }

                // Each requested member gets RFID set from Rfi.id and a copy of Rfi added to its
                // own rfid list.
                cuslis.cusmores.members.Where(x => x.RfidRequested).All(x =>
                {
                    x.RFID = x.Rfi.id;
                    x.rfid.Add(x.Rfi.ShallowCopy());

                    return true;
                });

                // With no status selected, SelectedValue is null, so this throws, the catch shows
                // the message, and nothing is written.
                modelList.status = listStatus.SelectedValue.ToString();

                var serilizeModellist = JsonConvert.SerializeObject(modelList, ZendeRixHelper.JsonSettings);
                var serilizeModel = JsonConvert.SerializeObject(cuslis, ZendeRixHelper.JsonSettings);

                var qMore = $" UPDATE `moredetails` SET MoreDetails = '{MEs(serilizeModellist)}' WHERE id = '{MEs($"{modelList.id}")}'; ";
                var qCus = $" UPDATE `customer` SET moredetails = '{MEs(serilizeModel)}' WHERE id = '{MEs($"{modelList.cusid}")}' ";

                // Both UPDATEs go in one MySQLWorkAsync call. LastUpdated runs only on success,
                // while Dispose and closing always follow.
                var query = $" {qMore}{qCus} ";

                if (await MySQLWorkAsync($" {query} ","Done"))
                {
                    await CrmStatic._customerList.LastUpdated();

                }

                modelList.Dispose();
                cuslis.Dispose();
                CloseTheWindow();
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }
        }

        private async void savestatus_Click(object sender, RoutedEventArgs e)
        {
            await Save();
        }

        private void chipSlotSingle_DeleteClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = sender as Button;
                if (button is null) return;
                var id = button.DataContext as RFIDModel;
                if (cuslis is null) return;

                if (id is not null)
                {
                    // The chip's RFIDModel is removed from every member's rfid list, and then the
                    // member list is refreshed.
                    cuslis.cusmores.members.All(x =>
                    {
                        x.rfid.Remove(id);
                        return true;
                    });
                }

                ReqmeberList.Items.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }
        }

        private void chipSlotSingle_DeleteClick_1(object sender, RoutedEventArgs e)
        {
            var id = (sender as Button)?.DataContext as RFIDModel;
            if (cuslis is null) return;

            // This removes the entry from the customer-level RFID list instead of a member's list.
            if (id is not null) cuslis.cusmores.RFID.Remove(id) ;
            listItems.Items.Refresh();
        }
    }
}
