/*
 * Keeps this branch's items, stock transfers, stock levels and inter-branch sales in step with a
 * central sync REST service, and applies records pulled from that service to the local MySQL
 * database. Every outbound call goes through RestCentralPost, which checks that sync is enabled
 * and a branch id is configured, then posts JSON with credential headers and parses the reply.
 * SyncCentralDB copies new activity rows into the centralsyncactivity table, storing rows this
 * branch sent itself as accept and all other rows as pending. The Accept and Reject methods then
 * save, update or disable local records and move those rows to accept or reject. Static busy flags
 * make overlapping accept or disable calls return false at once, and shared static lists
 * (_itemList, _locationList, CentralSyncStatic._centralSync) supply the in-memory items, locations
 * and logs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.SupplierModel;
using ZendeRix.VM.Purchase;
using ZendeRix.VM.Stock;
using System.Data;

namespace ZendeRix.cs
{
    /// <summary>
    /// Holds no instance state: every member is static, so the busy flags below are shared by every
    /// caller in the process.
    /// </summary>
    public class PelbeVanCentralSyncHelper : ObservableObject
    {
        /// <summary>
        /// Endpoint names such as "additem" or "syncdata" are passed to RestRequest and resolved
        /// against this base when the shared client is built.
        /// </summary>
        public const string _baseUrl = "https://central-sync.example:8081/v2/centralsync/";
        /// <summary>
        /// One client is built once and reused by every request that RestCentralPost sends.
        /// </summary>
        private static readonly RestClient _restClient = new RestClient(_baseUrl);
        /// <summary>
        /// Guards both AcceptItem overloads. It is set before the work starts and cleared in a
        /// finally block, so a second call made while one is running returns false instead of
        /// waiting.
        /// </summary>
        private static bool IsAcceptItemLoading = false;
        /// <summary>
        /// Guards both AcceptStockTransfer overloads. The list overload clears it in finally; the
        /// single overload clears it by hand before each return.
        /// </summary>
        private static bool _isAcceptStockLoading = false;
        /// <summary>
        /// Guards DisableStockTransfer only. While it is set, a nested or concurrent disable
        /// returns false, and that call is then counted as a failed transfer.
        /// </summary>
        private static bool _isLoading = false;
        /// <summary>
        /// Guards AddInterBranchSale. While it is set, a second call returns the sale's current
        /// central id unchanged and sends nothing.
        /// </summary>
        private static bool _isAcceptInterBranchLoading = false;

        /// <summary>
        /// Decides whether an activity row came from this installation. The row's sincamob_id is
        /// checked against the runtime id, its name against the runtime Name, and its branch id
        /// against both the configured CentralSyncBranchId and the runtime branch_id. Any single
        /// match returns true; comparisons ignore case. A local value that is zero or blank is
        /// skipped, so with no local identity configured the result is always false. Example:
        /// runtime id 12 matches a sincamob_id of "12" because the int is turned into a string
        /// first.
        /// </summary>
        public static bool IsOutgoingFromThisBranch(string sincamobId, string sincamobName, string sincamobBranchId)
        {
            var info = PelbevanPref._runtime?._pelbevanVersionFileData;

            // An id of 0 means no runtime id is set. Skipping it keeps a row with sincamob_id "0"
            // from matching.
            if (info != null && info.id != 0)
            {
                if (string.Equals(sincamobId, info.id.ToString(), StringComparison.OrdinalIgnoreCase)) return true;
            }

            if (info != null && !string.IsNullOrWhiteSpace(info.Name))
            {
                if (string.Equals(sincamobName, info.Name, StringComparison.OrdinalIgnoreCase)) return true;
            }

            // Missing org rules give an empty string, which the next check skips.
            var branchId = PelbevanPref._orgRules?.CentralSyncBranchId ?? "";
            if (!string.IsNullOrWhiteSpace(branchId))
            {
                if (string.Equals(sincamobBranchId, branchId, StringComparison.OrdinalIgnoreCase)) return true;
            }

            // Both branch-id sources are tried, so a row matches when either the org rule or the
            // runtime data names its branch.
            if (info != null && !string.IsNullOrWhiteSpace(info.branch_id))
            {
                if (string.Equals(sincamobBranchId, info.branch_id, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        /// <summary>
        /// A null log passes three nulls. string.Equals with null against a non-blank local value
        /// is false, so a null log yields false.
        /// </summary>
        public static bool IsOutgoingFromThisBranch(CentralSyncActivityLogs? log)
        {
            return IsOutgoingFromThisBranch(log?.sincamob_id, log?.sincamob_name, log?.sincamob_branch_id);
        }

        /// <summary>
        /// Builds a SQL WHERE fragment from the same four identity checks as
        /// IsOutgoingFromThisBranch, so database queries and the in-memory test select the same
        /// rows. Each configured identifier adds one equality; these are joined with OR and the
        /// group is ANDed with a filter on the items and stocktransfer tables. Example: with only a
        /// runtime id and an org branch id set, the result has the shape "`central_table` IN
        /// ('items','stocktransfer') AND (`sincamob_id` = '…' OR `sincamob_branch_id` = '…')".
        /// </summary>
        public static string BuildOutgoingItemsAndStockTransferSqlWhere()
        {
            var info = PelbevanPref._runtime?._pelbevanVersionFileData;
            var filters = new List<string>();

            if (info != null && info.id != 0)
            {
                // Each local value passes through PelbeVanDb.MEs before it is placed between
                // quotes in the SQL text.
                filters.Add($"`sincamob_id` = '{PelbeVanDb.MEs(info.id.ToString())}'");
            }

            if (info != null && !string.IsNullOrWhiteSpace(info.Name))
            {
                filters.Add($"`sincamob_name` = '{PelbeVanDb.MEs(info.Name)}'");
            }

            var branchId = PelbevanPref._orgRules?.CentralSyncBranchId ?? "";
            if (!string.IsNullOrWhiteSpace(branchId))
            {
                filters.Add($"`sincamob_branch_id` = '{PelbeVanDb.MEs(branchId)}'");
            }

            // Both branch-id sources may add an equality on the same column. Inside an OR group a
            // repeated condition does not change the result.
            if (info != null && !string.IsNullOrWhiteSpace(info.branch_id))
            {
                filters.Add($"`sincamob_branch_id` = '{PelbeVanDb.MEs(info.branch_id)}'");
            }

            // With no identity at all an empty string is returned rather than a fragment with an
            // empty "()" group. Callers must handle "" as "no filter available".
            if (!filters.Any())
            {
                return "";
            }

            return $"`central_table` IN ('items','stocktransfer') AND ({string.Join(" OR ", filters)})";
        }

        //Rest Helper
        public static async Task<CentralSyncResponseModel> RestCentralPost(string api, object bodyObject)
        {
            // Returns a default-constructed model, never null, whenever no usable reply exists:
            // sync disabled, no branch id, non-JSON content, a null deserialization result, or an
            // exception. Callers therefore need to check its success flag.
            CentralSyncResponseModel response = new CentralSyncResponseModel();
            // The disabled and missing-branch checks run before any request is built, and each
            // shows the user a notice.
            if (!CentralSyncStatic._centralSync.IsEnabled)
            {
                MessageBox2.GetService().ShowN("Central Sync is not enabled", "Central Sync");
                return response;
            }
            if (string.IsNullOrEmpty(PelbevanPref._orgRules.CentralSyncBranchId))
            {
                MessageBox2.GetService().ShowN("Central Sync Branch ID is not configured in the Organization Rules. Please configure it first!", "Branch ID");
                return response;
            }
            try
            {
                // The api key and secret come from the runtime version data and the branch id from
                // org rules; all three travel as headers on every request.
                RestRequest restRequest = new RestRequest(api, Method.Post);
                restRequest.AddHeader("Content-Type", "application/json");
                restRequest.AddHeader("api_key", PelbevanPref._runtime._pelbevanVersionFileData.api_key);
                restRequest.AddHeader("api_secret", PelbevanPref._runtime._pelbevanVersionFileData.api_secret);
                restRequest.AddHeader("branch_id", PelbevanPref._orgRules.CentralSyncBranchId);
                // The body object is serialized with ZendeRixHelper.JsonSettings before it is
                // attached, so every endpoint receives the same JSON shape rules.
                restRequest.AddJsonBody(JsonConvert.SerializeObject(bodyObject, ZendeRixHelper.JsonSettings));
                RestResponse getResponse = await _restClient.ExecutePostAsync(restRequest);
                // An empty or non-JSON body, such as an error page, leaves the default model in
                // place instead of throwing during deserialization.
                if (ZendeRixHelper.IsValidJson(getResponse.Content))
                {
                    response = JsonConvert.DeserializeObject<CentralSyncResponseModel>(getResponse.Content ?? "{}") ?? new CentralSyncResponseModel();
                }
                return response;
            }
            catch (Exception ex)
            {
                // Exceptions are only written to the debug output, and the caller receives the
                // default model.
                MessageBox2.GetService().Debug(ex.Message);
                return response;
            }
        }
        /// <summary>
        /// Uploads one item and returns the central id the caller should store on it. A null item,
        /// or one without AddToCentralSync set, returns "" and sends nothing. An item without a
        /// CentralSyncId is sent as INSERT; one with an id is sent as UPDATE, with that id
        /// included. Example: a new item whose post succeeds with centralSyncId "C42" returns
        /// "C42"; if the post fails it returns its own empty id, which callers treat as an upload
        /// failure.
        /// </summary>
        public static async Task<string> AddItem(ItemsMain _item)
        {
            if (_item == null)
            {
                return "";
            }
            if (!_item.moredetails.AddToCentralSync)
            {
                return "";
            }
            string _sal = "INSERT";
            if (!string.IsNullOrEmpty(_item.moredetails.CentralSyncId))
            {
                _sal = "UPDATE";
            }
            CentralSyncResponseModel? response = null;
            if (_sal == "INSERT")
            {
                response = await RestCentralPost("additem", new
                {
                    item = _item,
                    sal = _sal,
                });
            }
            else if (_sal == "UPDATE")
            {
                response = await RestCentralPost("additem", new
                {
                    item = _item,
                    sal = _sal,
                    id = _item.moredetails.CentralSyncId,
                });
            }
            // This fallback is the item's existing id, so a failed UPDATE still returns the id the
            // item already had.
            string id = _item.moredetails.CentralSyncId;
            if (response == null)
            {
                return id;
            }
            if (!response.success)
            {
                return id;
            }
            // A successful reply with an empty centralSyncId keeps the existing id instead of
            // clearing it.
            if (!string.IsNullOrEmpty(response.centralSyncId))
            {
                id = response.centralSyncId;
            }
            return id;
        }

        /// <summary>
        /// Removes the org's CentralBarcodePrefix from the start of an id, ignoring case. Example:
        /// prefix "CS" turns "cs100" into "100"; ids without the prefix are returned unchanged.
        /// Null becomes "", and an empty id stays empty.
        /// </summary>
        private static string StripCentralSyncPrefix(string? centralSyncId)
        {
            if (string.IsNullOrEmpty(centralSyncId))
            {
                return centralSyncId ?? "";
            }

            // An empty or missing prefix skips stripping entirely.
            var prefix = PelbevanPref._orgRules.CentralBarcodePrefix;
            if (!string.IsNullOrEmpty(prefix) && centralSyncId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return centralSyncId.Substring(prefix.Length);
            }

            return centralSyncId;
        }

        /// <summary>
        /// Sends a stock transfer to the central service, but only when the destination location is
        /// central-synced and the transfer has lines. First it normalizes the ids on each line and
        /// its item and offers to upload any item that has no central id. It then posts as INSERT
        /// or UPDATE, or as DELETE from the old branch followed by UPDATE to the new one when the
        /// location changed. It returns true and stores the returned id on the shipment only when
        /// the final post succeeds.
        /// </summary>
        public static async Task<bool> AddStockTransfer(StockTransferVM _item)
        {
            if (_item.SelectedLocation == null)
            {
                return false;
            }

            if (!_item.SelectedLocation.locationMore.CentralSync)
            {
                return false;
            }
            if (!_item.list.Any())
            {
                return false;
            }
            bool _success = true;
            bool reloadItems = false;
            foreach (var _single in _item.list)
            {
                // Ids are stripped on both the line and its selected item, so the check below and
                // the posted body use ids without the barcode prefix.
                _single.moredetails.CentralSyncId = StripCentralSyncPrefix(_single.moredetails.CentralSyncId);
                if (_single.SelectedItem is not null)
                {
                    _single.SelectedItem.moredetails.CentralSyncId = StripCentralSyncPrefix(_single.SelectedItem.moredetails.CentralSyncId);
                }
                // One line without a selected item aborts the whole transfer before anything is
                // posted.
                if (_single.SelectedItem == null)
                {
                    _success = false;
                    break;
                }
                if (string.IsNullOrEmpty(_single.SelectedItem.moredetails.CentralSyncId))
                {
                    // Answering No leaves the line without a central id and the loop continues, so
                    // the transfer is still posted with that line.
                    if (await MessageBox2.GetService().ShowMD($"{_single.SelectedItem.Name} is not uploaded in cloud yet.\nDo you want to upload now?", $"Upload {_single.SelectedItem.Name}", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        _single.SelectedItem.moredetails.AddToCentralSync = true;
                        // The chained assignment writes the id returned by AddItem to both the
                        // selected item and the transfer line. An empty result means the upload
                        // failed and stops the transfer.
                        _single.moredetails.CentralSyncId = _single.SelectedItem.moredetails.CentralSyncId = await AddItem(_single.SelectedItem);
                        if (string.IsNullOrEmpty(_single.SelectedItem.moredetails.CentralSyncId))
                        {
                            MessageBox2.GetService().Debug($"Fail to upload {_single.SelectedItem.Name}");
                            _success = false;
                            break;
                        }
                        // After a one-second pause, the item is saved locally with
                        // AddToCentralSync set so its new central id is kept. reloadItems then
                        // makes the shared item list refresh once the transfer has posted.
                        await Task.Delay(1000);
                        _single.SelectedItem.moredetails.AddToCentralSync = true;
                        await _single.SelectedItem.UpdateToDB(false, true);
                        reloadItems = true;
                    }
                }
            }
            if (!_success)
            {
                return false;
            }
            // The prefix is stripped before the mode is chosen. An id equal to the prefix alone,
            // for example "CS" with prefix "CS", becomes "" and the transfer is sent as INSERT.
            _item.transMore.Shipmentx.CentralSyncId = StripCentralSyncPrefix(_item.transMore.Shipmentx.CentralSyncId);
            string _sal = "INSERT";
            if (!string.IsNullOrEmpty(_item.transMore.Shipmentx.CentralSyncId))
            {
                // An existing transfer whose location changed must be removed from the old branch
                // first, so it takes the DELETE path.
                if (_item.ChangeInLocation)
                {
                    _sal = "DELETE";
                }
                else
                {
                    _sal = "UPDATE";
                }
            }
            // The destination branch sent to the server is the selected location's SystemId, the
            // same key GetBranches fills from central branch_id.
            string _toBranch = _item.SelectedLocation.SystemId;
            CentralSyncResponseModel? response = null;
            if (_sal == "INSERT")
            {
                response = await RestCentralPost("addstocktransfer", new
                {
                    item = _item,
                    sal = _sal,
                    branchid = _toBranch,
                    id = "",
                });
            }
            else if (_sal == "UPDATE")
            {
                response = await RestCentralPost("addstocktransfer", new
                {
                    item = _item,
                    sal = _sal,
                    branchid = _toBranch,
                    id = _item.transMore.Shipmentx.CentralSyncId,
                });
            }
            else if (_sal == "DELETE")
            {
                // The old branch is found through PrevLocationId in the shared location list. If
                // it cannot be resolved, the method returns false without posting anything.
                var oldBranchId = _locationList.locations.FirstOrDefault(x => x.Id == _item.PrevLocationId)?.SystemId;
                if (string.IsNullOrEmpty(oldBranchId))
                {
                    return false;
                }
                // The first post removes the transfer from the old branch. Only when it succeeds
                // does the second post send the same id as UPDATE to the new branch, and that
                // second reply decides the result below.
                response = await RestCentralPost("addstocktransfer", new
                {
                    item = _item,
                    sal = _sal,
                    branchid = oldBranchId,
                    id = _item.transMore.Shipmentx.CentralSyncId,
                });
                if (response == null)
                {
                    return false;
                }
                if (!response.success)
                {
                    return false;
                }
                response = await RestCentralPost("addstocktransfer", new
                {
                    item = _item,
                    sal = "UPDATE",
                    branchid = _toBranch,
                    id = _item.transMore.Shipmentx.CentralSyncId,
                });
            }
            // The stripped shipment id is the fallback when a successful reply carries no id of
            // its own.
            string centralSyncId = _item.transMore.Shipmentx.CentralSyncId;
            if (response == null)
            {
                return false;
            }
            if (!response.success)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(response.centralSyncId))
            {
                centralSyncId = response.centralSyncId;
            }
            // Items are reloaded only after a successful post, and only when the loop uploaded at
            // least one item.
            if (reloadItems)
            {
                await PelbeVanItemHelper.LoadItems();
            }
            // The id is written back only on success. On any earlier false return the shipment
            // keeps its stripped id.
            _item.transMore.Shipmentx.CentralSyncId = centralSyncId;
            return true;
        }
        //Logs
        public static async Task SyncCentralDB()
        {
            // Asks the server for activity after the highest sync_id stored locally; COALESCE
            // makes that 0 when the table is empty, so the first run fetches everything. An empty,
            // null or failed reply stops here without touching the database.
            string query = $"SELECT COALESCE(MAX(`sync_id`),0) FROM `centralsyncactivity`;";
            var result = await PelbeVanDb.MySQLStringAsync(query);
            CentralSyncResponseModel? _logs = await RestCentralPost("syncdata", new
            {
                _lastSyncId = result,
            });
            if (_logs == null)
            {
                return;
            }
            if (_logs.data == null)
            {
                return;
            }
            if (!_logs.data.Any())
            {
                return;
            }
            // All fetched rows are written with one multi-row INSERT built from the value tuples
            // collected below.
            string insertLogQry = @" INSERT INTO `centralsyncactivity` ( `sync_id`, `sincamob_id`, `sincamob_name`,`sincamob_branch_id`, `central_sync_id`, `central_table`, `sync_mode`, `sync_data`, `sync_time`,`status`) VALUES ";
            List<string> _Qry = new List<string>();
            foreach (var item in _logs.data)
            {
                // Empty sync_data is stored as "{}", and carriage returns and line feeds are
                // removed before it goes into the SQL text.
                string _syncData = string.IsNullOrEmpty(item.sync_data) ? "{}" : item.sync_data;
                _syncData = _syncData.Replace("\r", "").Replace("\n", "");
                // Only items and stocktransfer rows can count as outgoing. An inter-branch sale
                // sent by this branch is therefore still stored as pending.
                bool _isOutgoing = (item.central_table == "items" || item.central_table == "stocktransfer") && IsOutgoingFromThisBranch(item);
                // Outgoing rows are stored as accept so this branch never reviews its own changes;
                // every other row starts as pending.
                item.status = _isOutgoing ? "accept" : "pending";
                // sync_time is written in the yyyy-MM-dd HH:mm:ss form that MySQL accepts as a
                // datetime literal. status here is only ever "accept" or "pending".
                _Qry.Add($"('{item.sync_id}','{PelbeVanDb.MEs(item.sincamob_id)}','{PelbeVanDb.MEs(item.sincamob_name)}','{PelbeVanDb.MEs(item.sincamob_branch_id)}','{PelbeVanDb.MEs(item.central_sync_id)}','{PelbeVanDb.MEs(item.central_table)}','{PelbeVanDb.MEs(item.sync_mode)}','{PelbeVanDb.MEs(_syncData)}','{item.sync_time:yyyy-MM-dd HH:mm:ss}','{item.status}')");
                if (!_isOutgoing)
                {
                    // Only incoming rows are added, as shallow copies, to the in-memory log list
                    // the review screens read.
                    CentralSyncStatic._centralSync.logs.Add(item.ShallowCopy());
                }
            }
            if (_Qry.Any())
            {
                await PelbeVanDb.MySQLWorkAsync(insertLogQry + string.Join(", ", _Qry) + "; ");
            }
        }
        public static async Task RejectItem(CentralSyncActivityLogsItems centralSyncActivityLogs)
        {
            // Acts only when the stored status is pending. A row that is already accepted or
            // rejected is left alone, which makes repeated calls harmless.
            string query = $"SELECT `status` FROM `centralsyncactivity` WHERE `sync_id` = '{centralSyncActivityLogs.sync_id}'";
            string _status = await PelbeVanDb.MySQLStringAsync(query);
            if (_status == "pending")
            {
                if (centralSyncActivityLogs._pendingItem != null)
                {
                    // The update is keyed by central_sync_id, so every activity row for the same
                    // central item is marked reject together, not just this sync_id.
                    string rejectQuery = $"UPDATE `centralsyncactivity` SET `status` = 'reject' WHERE `central_sync_id` = '{PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id)}'";
                    if (await PelbeVanDb.MySQLWorkAsync(rejectQuery))
                    {
                        centralSyncActivityLogs.status = "reject";
                        MessageBox2.GetService().ShowN($"{centralSyncActivityLogs._pendingItem.Name} rejected!", "Item Rejected");
                    }
                }
            }
        }
        /// <summary>
        /// Matches ignore case and skip items without a central id; the first match wins. FindItem,
        /// by contrast, matches case-sensitively.
        /// </summary>
        private static ItemsMain? FindLocalItemByCentralSyncId(string centralSyncId)
        {
            return _itemList.ItemList.FirstOrDefault(x => !string.IsNullOrEmpty(x.moredetails.CentralSyncId) && x.moredetails.CentralSyncId.Equals(centralSyncId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Accepts many item logs in one pass. It reads the stored rows for their central ids and
        /// handles only rows still pending or reject, matching each back to its log by sync_id. An
        /// unknown central id is saved as a new local item; a known one is updated in place using
        /// the existing local UID. Failures are shown together at the end, successes are marked
        /// accept in one UPDATE, and the result is true when at least one item was accepted.
        /// </summary>
        public static async Task<bool> AcceptItem(List<CentralSyncActivityLogsItems> centralSyncActivityLogs)
        {
            if (IsAcceptItemLoading)
            {
                return false;
            }
            if (centralSyncActivityLogs == null)
            {
                return false;
            }
            if (!centralSyncActivityLogs.Any())
            {
                return false;
            }
            IsAcceptItemLoading = true;
            try
            {
                // The query selects by central id, so it can return rows whose sync_id is not in
                // the list. Those find no log entry below and are skipped.
                string ids = string.Join(",", centralSyncActivityLogs.Select(x => $"'{PelbeVanDb.MEs(x.central_sync_id)}'"));
                string centralSyncIdCheck = $"SELECT `sync_id`,`status`,`central_sync_id` FROM `centralsyncactivity` WHERE `central_sync_id` IN ({ids})";
                List<string> _addFailed = new List<string>();
                List<string> _addSuccess = new List<string>();

                var _syncDatas = await PelbeVanDb.MySQLSelectTAsync<Centralsyncactivity>(centralSyncIdCheck, r => new Centralsyncactivity
                {
                    SyncId = r.GetInt32("sync_id"),
                    CentralSyncId = r.GetString("central_sync_id"),
                    Status = r.IsDBNull("status") ? "" : r.GetString("status"),
                });

                foreach (var _row in _syncDatas)
                {
                    // Rows already accepted are skipped, so running the same batch twice does not
                    // save items twice.
                    if (_row.Status != "pending" && _row.Status != "reject")
                    {
                        continue;
                    }

                    var _logItem = centralSyncActivityLogs.FirstOrDefault(x => x.sync_id == _row.SyncId);
                    if (_logItem == null || _logItem._pendingItem == null)
                    {
                        continue;
                    }

                    var _existingLocal = FindLocalItemByCentralSyncId(_logItem.central_sync_id);
                    // The central id is copied onto the incoming item and its UID cleared. The
                    // branch below then either keeps UID null for a new save or sets it to the
                    // local item's UID for an update.
                    _logItem._pendingItem.moredetails.CentralSyncId = _logItem.central_sync_id;
                    _logItem._pendingItem.UID = null;
                    if (_existingLocal == null)
                    {
                        var _addItem = _logItem._pendingItem;
                        _addItem.UID = null;
                        // A new item is saved with a temporary UID. SaveToDB signals failure with
                        // the string "Failed"; any other result counts as success.
                        _addItem.IsTempUID = true;
                        var _success = await _addItem.SaveToDB(false, true);
                        if (_success == "Failed")
                        {
                            _addFailed.Add(_addItem.Name);
                        }
                        else
                        {
                            _addSuccess.Add($"'{PelbeVanDb.MEs(_row.CentralSyncId)}'");
                            _logItem.status = "accept";
                        }
                    }
                    else
                    {
                        var existingUid = _existingLocal.UID;
                        // A matching local item without a UID cannot be updated, so it is listed
                        // as failed.
                        if (string.IsNullOrEmpty(existingUid))
                        {
                            _addFailed.Add(_logItem._pendingItem.Name);
                            continue;
                        }

                        var _addItem = _logItem._pendingItem;
                        _addItem.UID = existingUid;
                        var _success = await _addItem.UpdateToDB(false, true);
                        if (!_success)
                        {
                            _addFailed.Add(_addItem.Name);
                        }
                        else
                        {
                            _addSuccess.Add($"'{PelbeVanDb.MEs(_row.CentralSyncId)}'");
                            _logItem.status = "accept";
                        }
                    }
                    // Yields briefly between items so other work on the context can run during a
                    // long batch.
                    await Task.Delay(1);
                }

                if (_addFailed.Any())
                {
                    MessageBox2.GetService().Show("The following items failed to accept:\n" + string.Join("\n", _addFailed), "Some items failed");
                }

                if (_addSuccess.Any())
                {
                    // Only the central ids that succeeded are updated, and every stored row
                    // sharing one of those ids becomes accept.
                    await PelbeVanDb.MySQLWorkAsync($"UPDATE `centralsyncactivity` SET `status` = 'accept' WHERE `central_sync_id` IN ({string.Join(", ", _addSuccess)});");
                }

                return _addSuccess.Any();
            }
            finally
            {
                IsAcceptItemLoading = false;
            }
        }
        /// <summary>
        /// Single-log version of the bulk accept, with the same new-or-update decision. It reports
        /// each outcome in a message box and returns false at the first failure. The busy flag is
        /// set before the null check so the finally block always clears it.
        /// </summary>
        public static async Task<bool> AcceptItem(CentralSyncActivityLogsItems centralSyncActivityLogs)
        {
            if (IsAcceptItemLoading)
            {
                return false;
            }
            IsAcceptItemLoading = true;
            try
            {
                if (centralSyncActivityLogs == null)
                {
                    return false;
                }
                string query = $"SELECT `status` FROM `centralsyncactivity` WHERE `sync_id` = '{centralSyncActivityLogs.sync_id}'";
                string _status = await PelbeVanDb.MySQLStringAsync(query);
                // A rejected row can still be accepted later, because reject is allowed here
                // alongside pending.
                if (_status == "pending" || _status == "reject")
                {
                    if (centralSyncActivityLogs._pendingItem != null)
                    {
                        var _localItem = FindLocalItemByCentralSyncId(centralSyncActivityLogs.central_sync_id);
                        centralSyncActivityLogs._pendingItem.moredetails.CentralSyncId = centralSyncActivityLogs.central_sync_id;
                        centralSyncActivityLogs._pendingItem.UID = null;
                        string _msgHeader = "";
                        if (_localItem == null)
                        {
                            var _addItem = centralSyncActivityLogs._pendingItem;
                            _addItem.UID = null;
                            _addItem.IsTempUID = true;
                            var _success = await _addItem.SaveToDB(false, true);

                            if (_success == "Failed")
                            {
                                MessageBox2.GetService().Debug($"{_addItem.Name} failed to add to items list!", "Item adding failed");
                                MessageBox2.GetService().ShowE($"{_addItem.Name} failed to add to items list!", "Item adding failed");
                                return false;
                            }
                            _msgHeader = "Item added to items list";



                        }
                        else
                        {
                            var existingUid = _localItem.UID;
                            if (string.IsNullOrEmpty(existingUid))
                            {
                                MessageBox2.GetService().ShowE($"Could not find local item UID for {centralSyncActivityLogs._pendingItem.Name}. Please reload items and try again.", "Item updation failed");
                                return false;
                            }
                            var _addItem = centralSyncActivityLogs._pendingItem;
                            _addItem.UID = existingUid;
                            var _success = await _addItem.UpdateToDB(false, true);

                            if (!_success)
                            {
                                MessageBox2.GetService().Debug($"Failed to updated {_addItem.Name} in your items list!", "Item updation failed");
                                MessageBox2.GetService().ShowE($"Failed to updated {_addItem.Name} in your items list!", "Item updation failed");
                                return false;
                            }
                            _msgHeader = "Item updated in your items list";
                        }

                        // Marks every activity row with this central id as accept once the local
                        // save has succeeded.
                        string rejectQuery = $"UPDATE `centralsyncactivity` SET `status` = 'accept' WHERE `central_sync_id` = '{PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id)}'";
                        var result = await PelbeVanDb.MySQLWorkAsync(rejectQuery);
                        if (result)
                        {
                            centralSyncActivityLogs.status = "accept";
                            MessageBox2.GetService().ShowS($"{centralSyncActivityLogs._pendingItem.Name} accepted!", _msgHeader);
                        }
                        // Returns the status-update result, so an item saved locally whose status
                        // update failed still returns false.
                        return result;
                    }
                }
                return false;
            }
            finally
            {
                IsAcceptItemLoading = false;
            }
        }
        /// <summary>
        /// async void, so callers cannot await it or catch its errors. It rejects each log in
        /// itemsLog one after another and then reloads the pending logs once.
        /// </summary>
        public static async void RejectAllItem()
        {
            foreach (var _itemLog in CentralSyncStatic._centralSync.itemsLog)
            {
                await RejectItem(_itemLog);
            }
            await CentralSyncStatic._centralSync.LoadPendingLogs();
        }
        public static async void AcceptAllItem()
        {
            // ToList passes a snapshot of the logs, and the reloads below run only when at least
            // one item was accepted.
            if (!await AcceptItem(CentralSyncStatic._centralSync.itemsLog.ToList()))
            {
                return;
            }
            await CentralSyncStatic._centralSync.LoadPendingLogs();
            await PelbeVanItemHelper.LoadItems();
        }

        /// <summary>
        /// Re-posts every item flagged IsCentralSyncFailed and saves any returned id with IsEdit
        /// set. It then reloads items and the pending item logs and, when any are pending, offers
        /// to accept them all.
        /// </summary>
        public static async void UploadRemaingItems()
        {
            foreach (var _itemTemp in _itemList.ItemList.Where(x => x.moredetails.IsCentralSyncFailed))
            {
                var result = await AddItem(_itemTemp);
                // An empty result means the upload failed again, so that item is left as it is.
                if (!string.IsNullOrEmpty(result))
                {
                    _itemTemp.moredetails.CentralSyncId = result;
                    _itemTemp.IsEdit = true;
                    await _itemTemp.UpdateToDB(false, true);
                }
            }
            await PelbeVanItemHelper.LoadItems();
            // The status filter is switched to pending before the reload, so itemsLog and
            // ItemsLogCount reflect pending rows only.
            CentralSyncStatic._centralSync.SelectedStaus = "pending";
            await CentralSyncStatic._centralSync.LoadPendingLogs();
            bool _acceptAll = CentralSyncStatic._centralSync.itemsLog.Any();
            if (_acceptAll)
            {
                _acceptAll = await MessageBox2.GetService().ShowMD($"{CentralSyncStatic._centralSync.ItemsLogCount} items found pending in your items list.\nDo you want to accept all these items?", "Accept All!", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
            }
            if (_acceptAll)
            {
                // AcceptAllItem is async void; it reloads the items and logs itself when something
                // was accepted.
                AcceptAllItem();
            }
        }

        public static async Task GetBranches(LocationListModel _locations)
        {
            // Fetches the central branch list and adds each branch whose branch_id is not already
            // a SystemId in _locations. New entries are marked IsNew with CentralSync on; existing
            // entries are left untouched. Any failed or empty reply returns without changes.
            CentralSyncResponseModel? response = await RestCentralPost("getbranches", new { _table = "Branches" });
            if (response == null)
            {
                return;
            }
            if (!response.success)
            {
                return;
            }
            if (response.branches == null)
            {
                return;
            }
            if (!response.branches.Any())
            {
                return;
            }
            foreach (var _branch in response.branches)
            {
                if (!_locations.locations.Any(x => x.SystemId == _branch.branch_id))
                {
                    _locations.locations.Add(new LocationModel
                    {
                        IsNew = true,
                        Location = _branch.Name,
                        SystemId = _branch.branch_id,
                        locationMore = new LocationMoreModel
                        {
                            CentralSync = true,
                        }
                    });
                }
            }
            // Raised once after all additions so views bound to the active locations refresh a
            // single time.
            _locations.OnActiveLocationsChanged();
        }

        //Stock
        private static async Task<LocationModel?> FindBranch(string _branchId, string _locationName)
        {
            // Reloads the shared location list, then looks up the sender branch by SystemId among
            // active locations. If it is missing, the user may add it. The branch is then fetched
            // from central and saved, and null is returned on No or when central does not know the
            // branch.
            await _locationList.LocationList();
            var _location = _locationList.ActiveLocations.FirstOrDefault(x => x.SystemId == _branchId);
            if (_location == null)
            {
                if (await MessageBox2.GetService().ShowMD($"{_locationName} is not in your locations list.\nDo you want to add?", $"Location not added", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    //Make an api call to get the branch details
                    LocationListModel _locationsList = new LocationListModel();
                    // The fresh list starts empty, so every central branch lands in it as new;
                    // only the one matching _branchId is saved.
                    await GetBranches(_locationsList);
                    _location = _locationsList.ActiveLocations.FirstOrDefault(x => x.SystemId == _branchId);
                    if (_location != null)
                    {
                        await _location.SaveLocation();
                    }
                    else
                    {
                        return null;
                    }
                    return _location;
                }
                return null;
            }
            return _location;
        }
        private static async Task<ItemsMain?> FindItem(string centralSyncId, string itemName)
        {
            // Resolves a central id to a local item in three stages: the in-memory item list with
            // an exact, case-sensitive match, then the pending item logs in memory, then the
            // latest stored activity row. The last two ask the user and accept the item before
            // looking it up again. An empty id returns null at once.
            if (string.IsNullOrEmpty(centralSyncId))
            {
                return null;
            }
            var _itemsMain = _itemList.ItemList.FirstOrDefault(x => x.moredetails.CentralSyncId == centralSyncId);
            if (_itemsMain != null)
            {
                return _itemsMain;
            }
            var _inCentralLogs = CentralSyncStatic._centralSync.itemsLog.FirstOrDefault(x => x.central_sync_id == centralSyncId);
            if (_inCentralLogs != null)
            {
                if (await MessageBox2.GetService().ShowMD($"{itemName} found in central sync db.\nStatus : {_inCentralLogs.status}.\nDo you want to add to items list?", $"Not in Items list.", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // AcceptItem returns false while another accept is running, and then this
                    // lookup yields null as well.
                    if (await AcceptItem(_inCentralLogs))
                    {
                        return _itemList.ItemList.FirstOrDefault(x => x.moredetails.CentralSyncId == centralSyncId);
                    }
                    return null;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // Only the newest stored row for this central id is read, ordered by sync_id, and
                // only its row id and status.
                string _strCheck = $"SELECT `id`,`status` FROM `centralsyncactivity` WHERE `central_sync_id` = '{PelbeVanDb.MEs(centralSyncId)}' ORDER BY `sync_id` DESC LIMIT 1";
                var _result = await PelbeVanDb.MySQLSelectTAsync<Centralsyncactivity>(_strCheck, r => new Centralsyncactivity
                {
                    Id = r.GetInt32("id"),
                    Status = r.IsDBNull("status") ? "" : r.GetString("status")
                });
                if (_result.Count == 0)
                {
                    return null;
                }
                if (!string.IsNullOrEmpty(_result[0].Status))
                {
                    if (await MessageBox2.GetService().ShowMD($"{itemName} Found in central sync db.\nStatus : {_result[0].Status}.\nDo you want to add to items list?", $"Not in Items list.", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        CentralSyncActivityLogsItems _inCentralLogs1 = new CentralSyncActivityLogsItems();
                        // The full log is loaded by row id and accepted. The result of AcceptItem
                        // is ignored, and the lookup after it decides the outcome: null if nothing
                        // was added.
                        await _inCentralLogs1.LoadFromDb(_result[0].Id.ToString() ?? "");
                        await AcceptItem(_inCentralLogs1);
                        return _itemList.ItemList.FirstOrDefault(x => x.moredetails.CentralSyncId == centralSyncId);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            // Reached only when the stored row has an empty status; _itemsMain is null here, so
            // the result is null.
            return _itemsMain;
        }
        public static async Task<bool> AcceptStockTransfer(List<CentralSyncActivityLogsStockTransfer> centralSyncActivityLogs)
        {
            // Accepts many stock-transfer logs in one pass. Unlike the item version, it matches
            // stored rows by sync_id and handles only rows still pending or reject. Each
            // transfer's direction is switched to its inoutInvert value. UPDATE rows edit the
            // local transfer with the same central id, INSERT rows create a new one, and DELETE
            // rows disable it. The result is true once the batch has run, whatever each row's
            // outcome; false only for busy, null or empty input.
            if (_isAcceptStockLoading)
            {
                return false;
            }
            if (centralSyncActivityLogs == null)
            {
                return false;
            }
            if (!centralSyncActivityLogs.Any())
            {
                return false;
            }
            _isAcceptStockLoading = true;
            try
            {
                string ids = string.Join(",", centralSyncActivityLogs.Select(x => $"'{x.sync_id}'"));
                string centralSyncIdCheck = $"SELECT `sync_id`,`status`,`central_sync_id` FROM `centralsyncactivity` WHERE `sync_id` IN ({ids})";
                var _syncDatas = await PelbeVanDb.MySQLSelectTAsync<Centralsyncactivity>(centralSyncIdCheck, r => new Centralsyncactivity
                {
                    SyncId = r.GetInt32("sync_id"),
                    CentralSyncId = r.GetString("central_sync_id"),
                    Status = r.IsDBNull("status") ? "" : r.GetString("status"),
                });
                List<string> _failedItems = new List<string>();
                List<string> _successItems = new List<string>();
                foreach (var _row in _syncDatas)
                {
                    if (_row.Status != "pending" && _row.Status != "reject")
                    {
                        continue;
                    }

                    // Rows with a null SyncId compare as 0 through GetValueOrDefault.
                    var _logItem = centralSyncActivityLogs.FirstOrDefault(x => x.sync_id == _row.SyncId.GetValueOrDefault());
                    if (_logItem == null)
                    {
                        continue;
                    }

                    var _tempStock = _logItem._pendingItem;
                    if (_tempStock == null)
                    {
                        // A log without a payload is reported by its central id and skipped.
                        _failedItems.Add(_logItem.central_sync_id);
                        continue;
                    }
                    string _invertedinout = _tempStock.inoutInvert;
                    _tempStock.inout = _invertedinout;
                    if (_logItem.sync_mode == "UPDATE")
                    {
                        // The local transfer is found through the CentralSyncId stored in the
                        // moredetails JSON. If none exists, TransferID is empty, IsEditing stays
                        // false and the save below creates a new transfer.
                        _tempStock.TransferID = await PelbeVanDb.MySQLStringAsync($"SELECT `RefNo` FROM `moredetails` WHERE COALESCE(`MoreDetails`->>'$.Shipmentx.CentralSyncId','') = '{PelbeVanDb.MEs(_logItem.central_sync_id)}';");
                        _tempStock.IsEditing = !string.IsNullOrEmpty(_tempStock.TransferID);
                        // Loading the previous stock figures lets the edit replace the old stock
                        // effect instead of adding to it.
                        await _tempStock.ReloadPreviousStockAvailable(_tempStock.TransferID);
                    }
                    else if (_logItem.sync_mode == "INSERT")
                    {
                        _tempStock.IsEditing = false;
                    }
                    // A DELETE row always goes to the disable branch below. Other rows go through
                    // the save path when they carry lines.
                    if (_logItem.sync_mode != "DELETE" && _logItem._pendingItem.list.Any())
                    {
                        bool _allAdded = true;
                        //Find Location 
                        var _selectedLocation = await FindBranch(_logItem.sincamob_branch_id, _logItem.sincamob_name);
                        if (_selectedLocation == null)
                        {
                            MessageBox2.GetService().Debug("Location not found");
                            _allAdded = false;
                        }
                        else
                        {
                            //Find Item
                            foreach (var _single in _tempStock.list)
                            {
                                _single.inout = _invertedinout;
                                // bp and tx are read before SelectedItem is assigned and written
                                // back afterwards, so the sender's values replace whatever the
                                // assignment leaves. BPrice is then recomputed from them with
                                // TaxCalc.
                                double _bprice = _single.moredetails.bp;
                                double _tax = _single.moredetails.tx;
                                _single.SelectedItem = await FindItem(_single.moredetails.CentralSyncId, _single.itemname);
                                _single.moredetails.tx = _tax;
                                _single.BPrice = ZendeRixHelper.TaxCalc(_bprice, _tax, true);
                                _single.moredetails.bp = _bprice;
                                // The loop keeps going after a missing item, so every line still
                                // gets its lookup prompt before the row is marked failed.
                                if (_single.SelectedItem == null)
                                {
                                    MessageBox2.GetService().Debug("item not found");
                                    _allAdded = false;
                                }
                            }
                        }
                        if (!_allAdded)
                        {
                            _failedItems.Add(_logItem.central_sync_id);
                            continue;
                        }
                        //Save the stock transfer
                        _tempStock.SelectedLocation = _selectedLocation;
                        if (await _tempStock.SaveTransfer(false, false))
                        {
                            _successItems.Add($"'{PelbeVanDb.MEs(_logItem.central_sync_id)}'");
                        }
                        else
                        {
                            _failedItems.Add(_logItem.central_sync_id);
                        }
                    }
                    else if (_logItem.sync_mode == "DELETE")
                    {
                        // An empty RefNo makes DisableStockTransfer return false, so the row is
                        // listed as failed.
                        string _transferId = await PelbeVanDb.MySQLStringAsync($"SELECT `RefNo` FROM `moredetails` WHERE COALESCE(`MoreDetails`->>'$.Shipmentx.CentralSyncId','') = '{PelbeVanDb.MEs(_logItem.central_sync_id)}';");
                        if (await DisableStockTransfer(_transferId))
                        {
                            _successItems.Add($"'{PelbeVanDb.MEs(_logItem.central_sync_id)}'");
                        }
                        else
                        {
                            _failedItems.Add(_logItem.central_sync_id);
                        }
                    }
                    await Task.Delay(1);
                }

                if (_failedItems.Any())
                {
                    MessageBox2.GetService().Show("The following stock transfer failed to accept:\n" + string.Join("\n", _failedItems), "Some transfers failed");
                }

                if (_successItems.Any())
                {
                    // Only successful central ids are marked accept. Failed rows keep their status
                    // and show up again on the next load.
                    await PelbeVanDb.MySQLWorkAsync($"UPDATE `centralsyncactivity` SET `status` = 'accept' WHERE `central_sync_id` IN ({string.Join(", ", _successItems)});");
                }

                return true;
            }
            finally
            {
                _isAcceptStockLoading = false;
            }
        }
        public static async Task<bool> AcceptStockTransfer(CentralSyncActivityLogsStockTransfer centralSyncActivityLogs)
        {
            // Single-log version. It prepares and saves the same way but reports through message
            // boxes and reloads the pending logs itself. It returns true whenever a payload
            // existed and the status allowed accepting, even if the save failed; success only
            // controls the status update and the message. The busy flag is cleared by hand before
            // each return.
            if (_isAcceptStockLoading)
            {
                return false;
            }
            _isAcceptStockLoading = true;
            string query = $"SELECT `status` FROM `centralsyncactivity` WHERE `sync_id` = '{centralSyncActivityLogs.sync_id}'";
            string _status = await PelbeVanDb.MySQLStringAsync(query);
            if (_status == "pending" || _status == "reject")
            {
                if (centralSyncActivityLogs._pendingItem != null)
                {
                    bool success = false;
                    string _msgHeader = "";
                    var _tempStock = centralSyncActivityLogs._pendingItem;
                    string _invertedinout = _tempStock.inoutInvert;
                    _tempStock.inout = _invertedinout;
                    if (centralSyncActivityLogs.sync_mode == "UPDATE")
                    {
                        _tempStock.TransferID = await PelbeVanDb.MySQLStringAsync($"SELECT `RefNo` FROM `moredetails` WHERE COALESCE(`MoreDetails`->>'$.Shipmentx.CentralSyncId','') = '{PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id)}';");
                        _tempStock.IsEditing = !string.IsNullOrEmpty(_tempStock.TransferID);
                        await _tempStock.ReloadPreviousStockAvailable(_tempStock.TransferID);
                    }
                    else if (centralSyncActivityLogs.sync_mode == "INSERT")
                    {
                        _tempStock.IsEditing = false;
                    }
                    // An INSERT or UPDATE row with no lines, like any other mode that is not
                    // DELETE, leaves success false but still returns true below.
                    if (centralSyncActivityLogs.sync_mode != "DELETE" && centralSyncActivityLogs._pendingItem.list.Any())
                    {
                        bool _allAdded = true;
                        //Find Location 
                        var _selectedLocation = await FindBranch(centralSyncActivityLogs.sincamob_branch_id, centralSyncActivityLogs.sincamob_name);
                        if (_selectedLocation == null)
                        {
                            MessageBox2.GetService().Debug("Location not found");
                            _allAdded = false;
                        }
                        else
                        {
                            //Find Item
                            foreach (var _single in _tempStock.list)
                            {
                                _single.inout = _invertedinout;
                                double _bprice = _single.moredetails.bp;
                                double _tax = _single.moredetails.tx;
                                _single.SelectedItem = await FindItem(_single.moredetails.CentralSyncId, _single.itemname);
                                _single.moredetails.tx = _tax;
                                _single.BPrice = ZendeRixHelper.TaxCalc(_bprice, _tax, true);
                                _single.moredetails.bp = _bprice;
                                if (_single.SelectedItem == null)
                                {
                                    MessageBox2.GetService().Debug("item not found");
                                    _allAdded = false;
                                }
                            }
                        }
                        if (!_allAdded)
                        {
                            MessageBox2.GetService().Show("Error while saving data.\nPlease try again!", $"Failed to add Stock Transfer");
                            _isAcceptStockLoading = false;
                            return false;
                        }
                        //Save the stocktransfer
                        _tempStock.SelectedLocation = _selectedLocation;
                        success = await _tempStock.SaveTransfer(false, false);
                    }
                    else if (centralSyncActivityLogs.sync_mode == "DELETE")
                    {
                        string _transferId = await PelbeVanDb.MySQLStringAsync($"SELECT `RefNo` FROM `moredetails` WHERE COALESCE(`MoreDetails`->>'$.Shipmentx.CentralSyncId','') = '{PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id)}';");
                        success = await DisableStockTransfer(_transferId);
                    }
                    if (success)
                    {
                        string rejectQuery = $"UPDATE `centralsyncactivity` SET `status` = 'accept' WHERE `central_sync_id` = '{PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id)}'";
                        var result = await PelbeVanDb.MySQLWorkAsync(rejectQuery);
                        if (result)
                        {
                            centralSyncActivityLogs.status = "accept";
                            // The message uses the already inverted direction: "Out" reads as
                            // "from" the sender, anything else as "to".
                            string _inout = centralSyncActivityLogs._pendingItem.inout == "Out" ? "from" : "to";
                            MessageBox2.GetService().ShowS(($"Stock transfer {_inout} {centralSyncActivityLogs.sincamob_name} accepted!"), _msgHeader);
                        }
                    }
                    await CentralSyncStatic._centralSync.LoadPendingLogs();
                    _isAcceptStockLoading = false;
                    return true;
                }
            }
            _isAcceptStockLoading = false;
            return false;
        }
        public static async Task RejectStockTransfer(CentralSyncActivityLogsStockTransfer centralSyncActivityLogs, bool ReloadActivity)
        {
            // Rejects only when the stored status is pending, and marks every row sharing the
            // central id. ReloadActivity false lets a bulk reject reload the logs once at the end.
            string query = $"SELECT `status` FROM `centralsyncactivity` WHERE `sync_id` = '{centralSyncActivityLogs.sync_id}'";
            string _status = await PelbeVanDb.MySQLStringAsync(query);
            if (_status == "pending")
            {
                if (centralSyncActivityLogs._pendingItem != null)
                {
                    string rejectQuery = $"UPDATE `centralsyncactivity` SET `status` = 'reject' WHERE `central_sync_id` = '{PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id)}'";
                    if (await PelbeVanDb.MySQLWorkAsync(rejectQuery))
                    {
                        centralSyncActivityLogs.status = "reject";
                        string _inout = centralSyncActivityLogs._pendingItem.inout == "Out" ? "from" : "to";
                        MessageBox2.GetService().ShowN($"Stock transfer {_inout} {centralSyncActivityLogs.sincamob_name} rejected!", "Item Rejected");
                    }
                }
            }
            if (ReloadActivity)
            {
                await CentralSyncStatic._centralSync.LoadPendingLogs();
            }
        }
        public static async void AcceptAllStockTransfer()
        {
            // Passes a snapshot of the stock-transfer logs. The bulk call returns false only when
            // busy or given no logs, and then the reload is skipped.
            if (!await AcceptStockTransfer(CentralSyncStatic._centralSync.stockTransferLog.ToList()))
            {
                return;
            }
            await CentralSyncStatic._centralSync.LoadPendingLogs();
        }
        public static async void RejectAllStockTransfer()
        {
            // Each reject skips its own reload, and the logs are reloaded once after the loop.
            foreach (var _stockTransferLog in CentralSyncStatic._centralSync.stockTransferLog)
            {
                await RejectStockTransfer(_stockTransferLog, false);
            }
            await CentralSyncStatic._centralSync.LoadPendingLogs();
        }
        public static async Task<bool> DisableStockTransfer(string transferid)
        {
            // Marks a local transfer Disabled and reverses its stock effect. The transfer is
            // loaded first to get its previous stock rows and total price. After the status
            // update, a user-log entry is written and each stock row is negated and applied.
            // Example: Stock_in 5 becomes -5 and is applied against the earlier +5; zeros stay
            // zero. Returns false for an empty id, while busy, or when the status update fails.
            if (string.IsNullOrEmpty(transferid))
            {
                MessageBox2.GetService().Debug("Transfer ID is null or empty");
                return false;
            }
            if (_isLoading)
            {
                return false;
            }
            _isLoading = true;
            StockTransferVM _vmDisable = new StockTransferVM();
            _vmDisable.TransferID = transferid;
            _vmDisable.IsEditing = true;
            await _vmDisable.LoadStockTransfer(transferid);
            if (await PelbeVanDb.MySQLWorkAsync($"UPDATE `stocktransfer` SET `status`='Disabled' WHERE `transferid`='{PelbeVanDb.MEs(transferid)}';"))
            {
                await PelbeVanItemHelper.InsertUserLogs(transferid, _vmDisable.TotalTransferPrice, "Stock Transfer", "stocktransfer", "Disable", true, "", "", "", "");
                // All is used here as a loop: the lambda always returns true, so every row is
                // visited and negated in place.
                _vmDisable.PreviousStockAvailable.All(x =>
                {
                    x.Stock_in = x.Stock_in != 0 ? x.Stock_in * -1 : 0;
                    x.Stock_out = x.Stock_out != 0 ? x.Stock_out * -1 : 0;
                    x.Stock_in_hold = x.Stock_in_hold != 0 ? x.Stock_in_hold * -1 : 0;
                    x.Stock_out_hold = x.Stock_out_hold != 0 ? x.Stock_out_hold * -1 : 0;
                    return true;
                });
                await PelbeVanItemHelper.UpdateStockAvailable(_vmDisable.PreviousStockAvailable);
                _isLoading = false;
                return true;
            }
            MessageBox2.GetService().Debug($"Failed to disable stock transfer {transferid}");
            _isLoading = false;
            return false;
        }

        public static async void UpdateCentralStock(List<StockAvailableModel> stockUpdate)
        {
            // async void, so callers cannot await it. Before posting, each stock row gets its
            // item's central id, location name and variant name. Rows with no UID, an unknown item
            // or an item without a central id are skipped, and only rows with a central id are
            // sent. Exceptions are only logged.
            try
            {
                if (!CentralSyncStatic._centralSync.IsEnabled)
                {
                    return;
                }
                if (string.IsNullOrEmpty(PelbevanPref._orgRules.CentralSyncBranchId))
                {
                    return;
                }

                stockUpdate.All(x =>
                {
                    var uid = x.UID;
                    if (string.IsNullOrEmpty(uid))
                    {
                        return true;
                    }

                    var item = _itemList.ItemList.FirstOrDefault(y => y.uidx == uid);
                    if (item == null)
                    {
                        return true;
                    }

                    if (string.IsNullOrEmpty(item.moredetails.CentralSyncId))
                    {
                        return true;
                    }

                    x.CentralSyncId = item.moredetails.CentralSyncId;
                    if (!string.IsNullOrEmpty(x.Loc_id))
                    {
                        // The location name is looked up by LocId in the shared list, and is ""
                        // when not found.
                        x.CSLocation = _locationList.locations
                            .FirstOrDefault(y => y.LocId == x.Loc_id)?.Location ?? "";
                    }

                    if (!string.IsNullOrEmpty(x.Variant_id))
                    {
                        // The variant is matched by comparing its VIdx, turned into a string, with
                        // Variant_id; no match gives "".
                        x.CSVariant = _itemList.ItemSearchList
                            .FirstOrDefault(y => y.IsVariant && y.Variant.VIdx.ToString() == x.Variant_id)?.Variant?.VName ?? "";
                    }

                    return true;
                });

                await RestCentralPost("addbranchstockavailable", new
                {
                    data = stockUpdate.Where(x => !string.IsNullOrEmpty(x.CentralSyncId)),
                });
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "UpdateCentralStock");
            }

        }

        /// <summary>
        /// Sends this branch's full stock table to the reset endpoint. When ResetLocalStock is set,
        /// local stock is recomputed first so the upload reflects the fresh figures. Null
        /// quantities become 0, rows are enriched the same way as in UpdateCentralStock, and an
        /// empty table sends nothing.
        /// </summary>
        public static async void ResetCentralStock(bool ResetLocalStock)
        {
            try
            {
                if (!CentralSyncStatic._centralSync.IsEnabled)
                {
                    return;
                }
                if (string.IsNullOrEmpty(PelbevanPref._orgRules.CentralSyncBranchId))
                {
                    return;
                }
                if (ResetLocalStock)
                {
                    LargeQueryModel largeQueryModel = new LargeQueryModel();
                    await largeQueryModel.ReloadStockAvailable(true);
                }
                List<StockAvailableModel> stockAvailables = new List<StockAvailableModel>();
                const string stockAvailableQuery = "SELECT uid, loc_id, variant_id, batch_id, stock_in, stock_out, stock_in_hold, stock_out_hold FROM stock_available;";
                var _stockAvailables = await PelbeVanDb.MySQLSelectTAsync<StockAvailable>(stockAvailableQuery, r => new StockAvailable
                {
                    Uid = r.GetString("uid"),
                    LocId = r.GetString("loc_id"),
                    VariantId = r.IsDBNull("variant_id") ? "" : r.GetString("variant_id"),
                    BatchId = r.IsDBNull("batch_id") ? "" : r.GetString("batch_id"),
                    StockIn = r.IsDBNull("stock_in") ? null : r.GetDouble("stock_in"),
                    StockOut = r.IsDBNull("stock_out") ? null : r.GetDouble("stock_out"),
                    StockInHold = r.IsDBNull("stock_in_hold") ? null : r.GetDouble("stock_in_hold"),
                    StockOutHold = r.IsDBNull("stock_out_hold") ? null : r.GetDouble("stock_out_hold")
                });
                if (_stockAvailables.Count == 0)
                {
                    return;
                }
                foreach (var row in _stockAvailables)
                {
                    stockAvailables.Add(new StockAvailableModel
                    {
                        UID = row.Uid,
                        Loc_id = row.LocId,
                        Variant_id = row.VariantId,
                        Batch_id = row.BatchId,
                        Stock_in = row.StockIn.GetValueOrDefault(),
                        Stock_out = row.StockOut.GetValueOrDefault(),
                        Stock_in_hold = row.StockInHold.GetValueOrDefault(),
                        Stock_out_hold = row.StockOutHold.GetValueOrDefault()
                    });
                }
                stockAvailables.All(x =>
                {
                    var uid = x.UID;
                    if (string.IsNullOrEmpty(uid))
                    {
                        return true;
                    }

                    var item = _itemList.ItemList.FirstOrDefault(y => y.uidx == uid);
                    if (item == null)
                    {
                        return true;
                    }

                    if (string.IsNullOrEmpty(item.moredetails.CentralSyncId))
                    {
                        return true;
                    }

                    x.CentralSyncId = item.moredetails.CentralSyncId;
                    if (!string.IsNullOrEmpty(x.Loc_id))
                    {
                        x.CSLocation = _locationList.locations
                            .FirstOrDefault(y => y.LocId == x.Loc_id)?.Location ?? "";
                    }

                    if (!string.IsNullOrEmpty(x.Variant_id))
                    {
                        x.CSVariant = _itemList.ItemSearchList
                            .FirstOrDefault(y => y.IsVariant && y.Variant.VIdx.ToString() == x.Variant_id)?.Variant?.VName ?? "";
                    }

                    return true;
                });

                await RestCentralPost("resetbranchstockavailable", new
                {
                    data = stockAvailables.Where(x => !string.IsNullOrEmpty(x.CentralSyncId)),
                });
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "ResetCentralStock");
            }
        }
        public static async void UploadRemaingStockTrasfer()
        {
            // Finds transfers that have a non-empty locref but no central id in moredetails. The
            // LEFT JOIN and COALESCE also count transfers with no moredetails row at all as
            // missing an id, and GROUP BY yields one row per transfer. Each one is loaded and
            // saved again through SaveTransfer.
            string query1 = @"SELECT `transferid` FROM ( SELECT s.`transferid`, s.`locref`, m.`MoreDetails` FROM `stocktransfer` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo` = s.`transferid` AND m.`Table` = 'stocktransfer' AND m.`mode` = 'StockTransfer' GROUP BY s.`transferid`)x WHERE COALESCE(x.`MoreDetails`->>'$.Shipmentx.CentralSyncId', '') = '' AND `locref` != '';";
            // Rows are streamed, so each transfer is saved before the next id is read.
            await foreach (var transferId in PelbeVanDb.MySQLStreamAsync<string>(query1, r => r.IsDBNull("transferid") ? null : r.GetString("transferid")))
            {
                if (!string.IsNullOrWhiteSpace(transferId))
                {
                    var vm = new StockTransferVM();
                    await vm.LoadStockTransfer(transferId);
                    await vm.SaveTransfer(false, true);
                }
            }
        }
        public static async Task SearchCentralStock(string _CentralSyncId)
        {
            // Locations are reloaded before the request. IsLoading brackets the call, and the
            // reply is left in _response for the central-sync view to read.
            await _locationList.LocationList();
            CentralSyncStatic._centralSync.IsLoading = true;
            CentralSyncStatic._centralSync._response = await RestCentralPost("getbranchstockavailable", new
            {
                _centralSyncId = _CentralSyncId,
            });
            CentralSyncStatic._centralSync.IsLoading = false;
        }

        //Sales
        public static async Task<string> AddInterBranchSale(InvCentralSyncSummary invCentralSyncSummary)
        {
            // Posts an inter-branch sale to its target branch and returns the central id to keep.
            // Busy, non-InterBranch or targetless sales return the current id unchanged. UPDATE is
            // used when the sale is an update or already has an id. On success the new id is
            // written into the sale's moredetails JSON in the database, in the row matched by
            // table, invoice number and mode. The busy flag is cleared by hand on every return
            // path.
            if (_isAcceptInterBranchLoading)
            {
                return invCentralSyncSummary.MoreDetails.Shipmentx.CentralSyncId;
            }
            _isAcceptInterBranchLoading = true;
            if (invCentralSyncSummary.mode != BillMode.InterBranch)
            {
                _isAcceptInterBranchLoading = false;
                return invCentralSyncSummary.MoreDetails.Shipmentx.CentralSyncId;
            }
            if (string.IsNullOrEmpty(invCentralSyncSummary.CentralBranchId))
            {
                _isAcceptInterBranchLoading = false;
                return invCentralSyncSummary.MoreDetails.Shipmentx.CentralSyncId;
            }
            string _toBranch = invCentralSyncSummary.CentralBranchId;
            string _sal = "INSERT";
            if (invCentralSyncSummary.IsUpdate || !string.IsNullOrEmpty(invCentralSyncSummary.MoreDetails.Shipmentx.CentralSyncId))
            {
                _sal = "UPDATE";
            }
            CentralSyncResponseModel? response = null;
            if (_sal == "INSERT")
            {
                response = await RestCentralPost("addinterbranch", new
                {
                    item = invCentralSyncSummary,
                    sal = _sal,
                    branchid = _toBranch,
                });
            }
            else if (_sal == "UPDATE")
            {
                response = await RestCentralPost("addinterbranch", new
                {
                    item = invCentralSyncSummary,
                    sal = _sal,
                    branchid = _toBranch,
                    id = invCentralSyncSummary.MoreDetails.Shipmentx.CentralSyncId,
                });
            }
            // AddToCentralSync is set before the reply is checked but is written to the database
            // only on the success path below.
            invCentralSyncSummary.MoreDetails.Shipmentx.AddToCentralSync = true;
            string centralSyncId = invCentralSyncSummary.MoreDetails.Shipmentx.CentralSyncId;
            if (response == null)
            {
                _isAcceptInterBranchLoading = false;
                return centralSyncId;
            }
            if (!response.success)
            {
                _isAcceptInterBranchLoading = false;
                return centralSyncId;
            }
            if (!string.IsNullOrEmpty(response.centralSyncId))
            {
                centralSyncId = response.centralSyncId;
            }
            invCentralSyncSummary.MoreDetails.Shipmentx.CentralSyncId = centralSyncId;
            string _json = JsonConvert.SerializeObject(invCentralSyncSummary.MoreDetails, ZendeRixHelper.JsonSettings);
            // The whole MoreDetails object is serialized again with the shared settings, so the
            // stored JSON carries both the flag and the new id.
            await PelbeVanDb.MySQLWorkAsync($"UPDATE `moredetails` SET `MoreDetails` ='{PelbeVanDb.MEs(_json)}'  WHERE `Table`='{PelbeVanDb.MEs(invCentralSyncSummary.table)}' and `RefNo`='{PelbeVanDb.MEs(invCentralSyncSummary.invoiceno)}' and `mode`='{invCentralSyncSummary.mode}' ");
            _isAcceptInterBranchLoading = false;
            return centralSyncId;
        }
        public static async Task<bool> AcceptInterBranchSale(CentralSyncActivityLogsInterBranchSale centralSyncActivityLogs, bool ReloadActivity)
        {
            // Turns an incoming inter-branch sale into a local inter-branch purchase, with the
            // sender branch as supplier. Only INSERT rows are saved; any other mode leaves success
            // false but still returns true when the status allows. A missing location or item
            // returns false before anything is saved.
            if (centralSyncActivityLogs._pendingItem == null)
            {
                return false;
            }
            if (!centralSyncActivityLogs._pendingItem.sales_items.Any())
            {
                return false;
            }
            string query = $"SELECT `status` FROM `centralsyncactivity` WHERE `sync_id` = '{centralSyncActivityLogs.sync_id}'";
            string _status = await PelbeVanDb.MySQLStringAsync(query);
            if (_status == "pending" || _status == "reject")
            {
                if (centralSyncActivityLogs._pendingItem != null)
                {
                    bool success = false;
                    string _msgHeader = "";
                    if (centralSyncActivityLogs.sync_mode == "INSERT" && centralSyncActivityLogs._pendingItem.sales_items.Any())
                    {
                        bool _allAdded = true;
                        //Find Location 
                        var _selectedLocation = await FindBranch(centralSyncActivityLogs.sincamob_branch_id, centralSyncActivityLogs.sincamob_name);
                        InventoryVM _tempInventory = new InventoryVM();
                        if (_selectedLocation == null)
                        {
                            MessageBox2.GetService().Debug("Location not found");
                            _allAdded = false;
                            return false;
                        }

                        //Find Item
                        foreach (var _single in centralSyncActivityLogs._pendingItem.sales_items)
                        {
                            // Each line's item is resolved through FindItem and added to the
                            // purchase with AddData. A missing item only clears _allAdded, so the
                            // remaining lines still get their lookup prompts.
                            _tempInventory.tempData.Item = await FindItem(_single.moreDetails.CentralSyncId, _single.Name);
                            if (_tempInventory.tempData.Item == null)
                            {
                                MessageBox2.GetService().Debug("item not found");
                                _allAdded = false;
                            }
                            else
                            {
                                // Prices arrive tax-exclusive. The unit and its conversion come
                                // from the sender's qtyin so quantities keep the sender's unit of
                                // measure.
                                _tempInventory.tempData.PurchaseTaxIncl = false;
                                _tempInventory.tempData.MainUoMString = _single.qtyin.UoM;
                                _tempInventory.tempData.InvDataMore.UnitOfMain = new UoMValue { ToUQC = _single.qtyin.UoM, Convert = _single.qtyin.Conv };

                                _tempInventory.tempData.PurchaseAmt = _single.price;
                                _tempInventory.tempData.DiscountAmt = _single.DiscountAmount;
                                _tempInventory.tempData.PurchaseQty = _single.qty;
                                _tempInventory.tempData.PurchaseTax = _single.TotalTaxPercent;
                                await _tempInventory.AddData(true);
                            }
                        }
                        // Lines already added to _tempInventory are discarded here, because
                        // SaveInventory is never called.
                        if (!_allAdded)
                        {
                            MessageBox2.GetService().Show("Error while saving data.\nPlease try again!", $"Failed to add Stock Transfer");
                            return false;
                        }
                        //Save the stocktransfer
                        _tempInventory.invMore.BillNo = centralSyncActivityLogs._pendingItem.invoiceno;
                        _tempInventory.invMore.PDate = centralSyncActivityLogs._pendingItem.date;
                        _tempInventory.invMore.Shipment = centralSyncActivityLogs._pendingItem.MoreDetails.Shipmentx.ShipmentCharge;
                        _tempInventory.invMore.ccc = centralSyncActivityLogs._pendingItem.MoreDetails.PayX.ccc;
                        _tempInventory.invMore.PayX = centralSyncActivityLogs._pendingItem.MoreDetails.PayX.ShallowCopy();
                        // The sender location's Id serves as both supplier id and payee, so the
                        // purchase records which branch it came from.
                        _tempInventory.SupplierX = new Supplier_model() { SupplierId = _selectedLocation.Id, Supplier = _selectedLocation.Location };
                        _tempInventory.invMore.PayX.Payee = _selectedLocation.Id;
                        _tempInventory.invMore.ShipmentX = centralSyncActivityLogs._pendingItem.MoreDetails.Shipmentx.ShallowCopy();
                        _tempInventory._purchaseMode = PurchaseMode.InterBranchPurchase;
                        success = await _tempInventory.SaveInventory(false);
                    }
                    if (success)
                    {
                        string rejectQuery = $"UPDATE `centralsyncactivity` SET `status` = 'accept' WHERE `central_sync_id` = '{PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id)}'";
                        var result = await PelbeVanDb.MySQLWorkAsync(rejectQuery);
                        if (result)
                        {
                            centralSyncActivityLogs.status = "accept";
                            MessageBox2.GetService().ShowS(($"Inter Branch Sale from {centralSyncActivityLogs.sincamob_name} accepted!"), _msgHeader);
                        }
                    }
                    if (ReloadActivity)
                    {
                        await CentralSyncStatic._centralSync.LoadPendingLogs();
                    }
                    return true;
                }
            }
            return false;
        }
        public static async Task RejectInterBranchSale(CentralSyncActivityLogsInterBranchSale centralSyncActivityLogs, bool ReloadActivity)
        {
            // Rejects only a pending row and marks every row sharing its central id.
            // ReloadActivity false lets the bulk reject reload once.
            string query = $"SELECT `status` FROM `centralsyncactivity` WHERE `sync_id` = '{centralSyncActivityLogs.sync_id}'";
            string _status = await PelbeVanDb.MySQLStringAsync(query);
            if (_status == "pending")
            {
                if (centralSyncActivityLogs._pendingItem != null)
                {
                    string rejectQuery = $"UPDATE `centralsyncactivity` SET `status` = 'reject' WHERE `central_sync_id` = '{PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id)}'";
                    if (await PelbeVanDb.MySQLWorkAsync(rejectQuery))
                    {
                        centralSyncActivityLogs.status = "reject";
                        MessageBox2.GetService().ShowN($"Inter Branch Sale from {centralSyncActivityLogs.sincamob_name} rejected!", "Sales Rejected");
                    }
                }
            }
            if (ReloadActivity)
            {
                await CentralSyncStatic._centralSync.LoadPendingLogs();
            }
        }
        public static async void RejectAllIntraBranchSales()
        {
            // Each reject skips its own reload, and the logs are reloaded once after the loop.
            foreach (var _salesLog in CentralSyncStatic._centralSync.InterBranchSaleLog)
            {
                await RejectInterBranchSale(_salesLog, false);
            }
            await CentralSyncStatic._centralSync.LoadPendingLogs();
        }
        public static async void AcceptAllIntraBranchSales()
        {
            // Stops at the first sale that returns false: missing payload, no lines, a status
            // other than pending or reject, or an unresolved location or item. The logs are
            // reloaded even after a stop.
            foreach (var _salesLog in CentralSyncStatic._centralSync.InterBranchSaleLog)
            {
                bool _success = await AcceptInterBranchSale(_salesLog, false);
                if (!_success)
                {
                    break;
                }
            }
            await CentralSyncStatic._centralSync.LoadPendingLogs();
        }
    }
}
