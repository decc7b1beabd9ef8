/*
 * Shows RFID requests stored as JSON in the moredetails table, filtered by the status picked in
 * listStatus. On load it binds _RfidList, reads the stored history of its current request, appends
 * a new history entry for the logged-in user, then calls LoadStatus. Closing the status dropdown
 * reruns the query, builds a fresh RfidQReqList from the matching rows and swaps it in as
 * DataContext, so later status reads come from that new list.
 */
using MySqlConnector;
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Sales.Booking
{
    /// <summary>
    /// Interaction logic for rfidReq.xaml
    /// </summary>
    public partial class rfidReq : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Initial DataContext; its RFIDList is reused as the deserialization target for every row
        /// in LoadRequest and is the request that LoadMoredetails and History work on.
        /// </summary>
        RfidQReqList _RfidList = new RfidQReqList();
        public rfidReq()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = _RfidList;
            // History is awaited before LoadStatus, so the new history entry is added before
            // statuses load.
            await History();
            _RfidList.LoadStatus();
        }

        private async void LoadRequest()
        {
            try
            {
                string _status = "";
                // With nothing selected the status stays empty; otherwise it comes from whichever
                // list is bound now, falling back to _RfidList if DataContext isn't an
                // RfidQReqList.
                if (listStatus.SelectedItem != null) _status = ((this.DataContext as RfidQReqList) ?? _RfidList).RequestStatus;
                // Rows whose JSON is invalid give a null status and never match; both sides are
                // lowercased, so "Pending" matches a stored "pending".
                string _qry = $@"select m.*, c.Name from moredetails m left outer join customer c on c.id = RefNo where `mode` = 'Rfid_request' and
                        lower((case when json_valid(m.moredetails) then m.moredetails->>'$.status' else null end)) = @status;";
                var _params = new Dictionary<string, object> { { "@status", _status.ToLower() } };
                var _RFIDList = new RfidQReqList();
                _RFIDList.RequestStatus = _status;
                var hasRows = false;
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(_qry, r => new RfidRequestRow
                {
                    MoreDetails = r["MoreDetails"] is DBNull ? "" : r["MoreDetails"].ToString(),
                    Id = r["id"] is DBNull ? "" : r["id"].ToString(),
                    RefNo = r["RefNo"] is DBNull ? "" : r["RefNo"].ToString(),
                    Name = r["Name"] is DBNull ? "" : r["Name"].ToString()
                }, "", _params))
                {
                    hasRows = true;
                    if (ZendeRixHelper.IsValidJson(row.MoreDetails))
                        _RfidList.RFIDList = JsonConvert.DeserializeObject<RFIDModelList>(row.MoreDetails);
                    // Each row overwrites the shared RFIDList, so the id, customer number and name
                    // are reapplied every time.
                    _RfidList.RFIDList.id = row.Id;
                    _RfidList.RFIDList.cusid = row.RefNo;
                    _RfidList.RFIDList.CusName = row.Name;

                    if(_RfidList.RFIDList.member != null)
                    {
                        // All is used only for its side effect; the lambda returns true so every
                        // member is visited and labelled "Active" or "Disable".
                        _RfidList.RFIDList.member.Where(x => x.active == true).All(y => { y.Status = "Active";return true; });
                        _RfidList.RFIDList.member.Where(x => x.active == false).All(y =>{y.Status = "Disable"; return true;});
                    }
                    // A shallow copy is stored because the shared RFIDList is overwritten by the
                    // next row.
                    _RFIDList.reqList.Add(_RfidList.RFIDList.ShallowCopy());
                }
                
                if (hasRows)
                {
                    this.DataContext = _RFIDList;
                    listOrdersTable.Items.Refresh();

                }
                else
                {
                    // Reached when no row matches the status; the bound list and table are left
                    // unchanged.
                    MessageBox1.ShowN("Data was null");
                }
                   
            }
            catch (Exception e)
            {
                MessageBox1.ShowE(e.Message);
            }
        }

        private async Task LoadMoredetails()
        {
            if(_RfidList.RFIDList != null)
            {
                // json_table expands the History array of the request with this id into one row
                // per entry.
                var _qry = $@"SELECT j.`time`,j.`user`,j.`status` FROM moredetails,json_table(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.History' else null end, '$[*]' columns(`time` varchar(20) path '$.time',
                        `user` varchar(20) path '$.user', `status` varchar(20) path '$.status'))j where id = @id and `mode` = 'Rfid_request'";
                var _params = new Dictionary<string, object> { { "@id", _RfidList.RFIDList.id } };
                var _history = new RFIDHistory();

                var hasRows = false;
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(_qry, r => new RfidHistoryRow
                {
                    Time = r["time"] is DBNull ? "" : r["time"].ToString(),
                    User = r["user"] is DBNull ? "" : r["user"].ToString(),
                    Status = r["status"] is DBNull ? "" : r["status"].ToString()
                }, "", _params))
                {
                    // Every row overwrites the same object, so only the last row's values are
                    // added, once, after the loop.
                    hasRows = true;
                    _history.time = row.Time;
                    _history.status = row.Status;
                    _history.user = row.User;
                }
                // With no stored history nothing is added.
                if (!hasRows) return;
                _RfidList.RFIDList.History.Add(_history);
            }
        }

        private async Task History()
        {
            await LoadMoredetails();
            // Records the text in listStatus, the current local time in yyyy-MM-dd HH:mm:ss form
            // and the logged-in user id.
            _RfidList.RFIDList.History.Add(new RFIDHistory 
            {  
                status = listStatus.Text, 
                time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 
                user = PelbevanPref._runtime.LoginData.userId 
            });
        }

        private void listStatus_DropDownClosed(object sender, EventArgs e)
        {
            // LoadRequest is async void, so it is not awaited here; its own try/catch shows any
            // error.
            LoadRequest();
        }

        private void listStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
