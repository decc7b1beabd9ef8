/*
 * Keeps this branch's items, variants, stock transfers, stock levels and inter-branch sales in
 * step with a central REST service, and applies what other branches send. Outbound work goes
 * through RestCentralPost, which adds the credential and branch headers and deserializes the
 * reply; AddItem, AddStockTransfer and AddInterBranchSale read success and centralSyncId from it
 * and keep the returned id on the local record. Inbound work starts with SyncCentralDB, which
 * copies new remote log rows into centralsyncactivity as pending; the Accept methods turn a
 * pending row into a local item, transfer or purchase and mark it accept, and the Reject methods
 * mark it reject. Variant sharing works on the itemvariant table: EnsureSharedVariantsAsync unions
 * local rows and mints ids for pushes, while MatchVariant, AddMissingVariantAsync and
 * ApplyCentralVariantsAsync map incoming variants onto local ones. Static flags and a set of sync
 * ids make a second accept or push call return early while one is running.
 */
using MySqlConnector;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.SupplierModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DeviceId;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.Models.Sealed;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Purchase;
using ZendeRix.VM.Stock;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Data.Common;

namespace ZendeRix.cs;

/// <summary>
/// All members are static and shared state lives in static fields, so every caller works against
/// the same REST client, busy flags and in-flight set.
/// </summary>
public class PelbeVanCentralSyncHelper : ObservableObject {

    /// <summary>
    /// Endpoint names passed to RestCentralPost, such as "additem", "syncdata" or
    /// "getbranchstockavailable", are resolved relative to this base address.
    /// </summary>
    public const string _baseUrl = "https://central-sync.example:8081/v2/centralsync/";
    /// <summary>
    /// One client is created when the class is first used and is reused by every RestCentralPost
    /// call.
    /// </summary>
    private static readonly RestClient _restClient = new RestClient(_baseUrl);
    /// <summary>
    /// Checked first by both list overloads of AcceptItem and by the single-log overload, which
    /// return false while it is set. Each of them clears it in its finally block.
    /// </summary>
    private static bool IsAcceptItemLoading = false;
    /// <summary>
    /// Guard for both AcceptStockTransfer overloads, cleared in their finally blocks.
    /// DisableStockTransfer, which they call for DELETE logs, has its own _isLoading flag, so this
    /// flag does not block that nested call.
    /// </summary>
    private static bool _isAcceptStockLoading = false;
    /// <summary>
    /// Guard for DisableStockTransfer only.
    /// </summary>
    private static bool _isLoading = false;
    /// <summary>
    /// Guard for AddInterBranchSale, which clears it by hand on each of its return paths.
    /// </summary>
    private static bool _isAcceptInterBranchLoading = false;
    /// <summary>
    /// Sync ids of inter-branch sale logs that are inside AcceptInterBranchSaleCore right now.
    /// HashSet.Add returns false for a log that is already being accepted, while different logs can
    /// still be accepted at the same time.
    /// </summary>
    private static readonly HashSet<int> _acceptingInterBranch = new();

    /// <summary>
    /// One itemvariant row as EnsureSharedVariantsAsync reads it: the row's mode ('items' or
    /// 'inventory') and its moredetails JSON, with database NULLs turned into empty strings by the
    /// row mapper.
    /// </summary>
    private sealed class VariantSourceRow
    {
        public string Mode { get; init; } = "";
        public string MoreDetails { get; init; } = "";
    }

    ///Variants of one item as they go on the wire.
    public sealed class SharedVariantResult
    {
        /// <summary>
        /// Null in the empty result that EnsureSharedVariantsAsync returns when variant sharing is
        /// off, the uid is empty or no variant was found. Otherwise it holds the wire form built by
        /// BuildVariantPayload.
        /// </summary>
        public CentralSyncVariantPayload? Payload { get; init; }
        ///True if at least one variant had no central sync id yet or was held only on an
        /// 'inventory' row, i.e. it was never shared with the other branches.
        public bool HasUnshared { get; init; }
    }

    /// <summary>
    /// Returns a model on every path: a freshly constructed CentralSyncResponseModel when sync is
    /// off, the branch id is missing, the reply is not JSON or the call throws, and the
    /// deserialized reply otherwise. Callers decide on its success and centralSyncId fields, and
    /// their null checks never fire for results of this method.
    /// </summary>
    public static async Task<CentralSyncResponseModel?> RestCentralPost(string api, object bodyObject) {
        CentralSyncResponseModel response = new CentralSyncResponseModel();
        #region ========== Checks ==========
        // This check and the next show a notice on each call. UpdateCentralStock and
        // ResetCentralStock test the same two conditions before calling, so they return without
        // any notice.
        if (!CentralSyncStatic._centralSync.IsEnabled) {
            MessageBox2.GetService().ShowN("Central Sync is not enabled", "Central Sync");
            return response;
        }
        if (string.IsNullOrEmpty(PelbevanPref._orgRules.CentralSyncBranchId)) {
            MessageBox2.GetService().ShowN("Central Sync Branch ID is not configured in the Organization Rules. Please configure it first!", "Branch ID");
            return response;
        }
        #endregion
        try {

            #region ========== Push Data ===========
            // Key and secret come from PelbevanPref._runtime and the branch id from the
            // organization rules, so every post names this branch in its branch_id header.
            var request = new RestRequest(api, Method.Post);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("api_key", PelbevanPref._runtime._pelbevanVersionFileData.api_key);
            request.AddHeader("api_secret", PelbevanPref._runtime._pelbevanVersionFileData.api_secret);
            request.AddHeader("branch_id", PelbevanPref._orgRules.CentralSyncBranchId);
            // The body is serialized here with ZendeRixHelper.JsonSettings and handed to
            // AddJsonBody as a finished JSON string, so those settings shape the field names and
            // values that are sent.
            request.AddJsonBody(JsonConvert.SerializeObject(bodyObject, ZendeRixHelper.JsonSettings));
            RestResponse restResponse = await _restClient.ExecutePostAsync(request);
            // Content that ZendeRixHelper.IsValidJson rejects leaves the blank model in place. A
            // JSON null reply also ends as a blank model, through the null-coalescing fallback.
            if (ZendeRixHelper.IsValidJson(restResponse.Content)) {
                response = JsonConvert.DeserializeObject<CentralSyncResponseModel>(restResponse.Content ?? "{}") ?? new();
            }
            #endregion

            return response;
        } catch (Exception ex) {
            // Transport and serialization errors are only written to the Debug channel. The caller
            // gets the blank model and cannot tell this case from a refused request.
            MessageBox2.GetService().Debug(ex.Message, "");
            return response;
        }
    }
    #region ========= Items ===========
    /// <summary>
    /// Pushes one item and returns the central id the caller should keep. A null item, or one with
    /// AddToCentralSync off, gives "". Otherwise the result is the server's centralSyncId when the
    /// post succeeds and carries one, and the item's current id in every other case. Example: a new
    /// item that the server accepts with "C7" returns "C7"; if that post fails it returns "", which
    /// AddStockTransfer treats as a failed upload. An item already holding "C7" gets "C7" back
    /// whether or not the update went through.
    /// </summary>
    public static async Task<string?> AddItem(ItemsMain _item) {
        if (_item == null) return "";
        if (!_item.moredetails.AddToCentralSync) return "";

        // An item without a central id is sent as INSERT, and an item that has one is sent as
        // UPDATE.
        string _mode = "INSERT";
        if (!string.IsNullOrEmpty(_item.moredetails.CentralSyncId)) {
            _mode = "UPDATE";
        }
        #region ========= Payload ===========
        // INSERT posts only existingData and syncMode and leaves centralSyncId out of the body.
        // UPDATE posts all three fields, so the existing central id travels with the update.
        var _itemPayload = new {
            existingData = PelbeVanCentralSyncShare.BuildOutgoing(_item),
            syncMode = _mode,
            centralSyncId = _item.moredetails.CentralSyncId
        };
        CentralSyncResponseModel? _response = null;
        if (_mode == "INSERT") {
            _response = await RestCentralPost("additem", new {
                _itemPayload.existingData,
                _itemPayload.syncMode
            });
        }else if (_mode == "UPDATE") {
            _response = await RestCentralPost("additem", _itemPayload);
        }
        #endregion
        // Starts from the item's own id, so a null or unsuccessful reply hands it back unchanged.
        // The item itself is not modified here.
        var _syncId = _item.moredetails.CentralSyncId;
        if (_response == null) return _syncId;
        if (!_response.success) return _syncId;
        if (!string.IsNullOrEmpty(_response.centralSyncId))
            _syncId = _response.centralSyncId;

        return _syncId;
    }

    /// <summary>
    /// Offers to upload the item's variants when the variant of this transfer line has
    /// never been shared with the other branches.
    /// </summary>
    private static async Task OfferToShareTransferVariantAsync(ItemsModel.StockTransSingle single) {
        // Each guard returns quietly: sharing turned off, no selected item or uid, a line with
        // neither variant name nor code, or a line that already names a central variant.
        if (PelbevanPref._orgRules?.CentralSyncShareVariants != true) return;

        var localItem = single?.SelectedItem;
        if (localItem == null || string.IsNullOrEmpty(localItem.uidx)) return;

        var moredetails = single!.moredetails;
        if (string.IsNullOrWhiteSpace(moredetails.VName) && string.IsNullOrWhiteSpace(moredetails.VCode)) return;
        // Already references a shared variant.
        if (!string.IsNullOrEmpty(moredetails.VCentralSyncId)) return;

        var share = await EnsureSharedVariantsAsync(localItem.uidx, commit: false);
        if (!share.HasUnshared) return;

        var confirm = await MessageBox2.GetService().ShowMD(
            $"{localItem.Name}: variant '{moredetails.VName}' has never been shared with the other branches.\n" +
            "Do you want to upload this item's variants now?",
            "Variant not shared");
        if (confirm != MessageBoxResult.Yes) return;

        var vm = localItem.moredetails;
        // The committing call mints missing ids and saves the union onto the 'items' row before
        // the push, so the ids that are sent match the ids that are stored.
        var committed = await EnsureSharedVariantsAsync(localItem.uidx, commit: true);
        vm.CentralVariants = committed.Payload;
        try {
            await AddItem(localItem);
        } finally {
            // Cleared in finally, so a failed or throwing push does not leave the payload on the
            // item's moredetails for a later save.
            localItem.moredetails.CentralVariants = null;
        }
        // The item has just been pushed with its freshly minted variant ids; this copies the
        // matching variant's id onto the line.
        await ReSyncTransferVariantIdAsync(single);
    }

    /// <summary>
    /// Re-stamps the transfer line's variant central sync id from the variant that now
    /// backs it on the item master.
    /// </summary>
    private static async Task ReSyncTransferVariantIdAsync(ItemsModel.StockTransSingle single)
    {
        try
        {
            var item = single?.SelectedItem;
            if (string.IsNullOrEmpty(item?.uidx) || single == null) return;
            if (!string.IsNullOrEmpty(single.moredetails.VCentralSyncId)) return;
            if (string.IsNullOrWhiteSpace(single.moredetails.VName) && string.IsNullOrWhiteSpace(single.moredetails.VCode)) return;

            var json = await PelbeVanDb.MySQLStringAsync(
                "SELECT `moredetails` FROM itemvariant WHERE `mode`='items' AND `refno` = '" +
                PelbeVanDb.MEs(item.uidx) + "' ORDER BY `id` DESC LIMIT 1;");
            if (!ZendeRixHelper.IsValidJson(json)) return;

            var master = JsonConvert.DeserializeObject<InvetoryModel.ItemVariant>(json ?? "{}");
            var match = single.moredetails.VIdx == 0
                ? null
                : master?.Variants?.FirstOrDefault(x => x != null && x.idx == single.moredetails.VIdx);
            match ??= MatchVariant(master?.Variants, null,
                single.moredetails.VCode, single.moredetails.VType, single.moredetails.VName);

            // A match without its own central id leaves the line unchanged, so the line still has
            // no variant id afterwards.
            if (match != null && !string.IsNullOrEmpty(match.CentralSyncId))
                single.moredetails.VCentralSyncId = match.CentralSyncId;
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug(ex.Message);
        }
    }

    /// <summary>Remote moredetails use bare ids; strip the central barcode prefix if present.</summary>
    private static string StripCentralSyncPrefix(string? centralSyncId)
    {
        if (string.IsNullOrEmpty(centralSyncId)) return centralSyncId ?? "";
        var prefix = PelbevanPref._orgRules.CentralBarcodePrefix;
        if (!string.IsNullOrEmpty(prefix)
            && centralSyncId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return centralSyncId.Substring(prefix.Length);
        return centralSyncId;
    }

    /// <summary>
    /// Point every transfer line of the same master item at the same central sync id.
    /// </summary>
    private static void ApplyCentralSyncIdToTransferLines(
        IEnumerable<ItemsModel.StockTransSingle>? lines, string localUid, string centralSyncId)
    {
        if (string.IsNullOrEmpty(localUid) || string.IsNullOrEmpty(centralSyncId)) return;
        centralSyncId = StripCentralSyncPrefix(centralSyncId);

        foreach (var single in lines ?? Enumerable.Empty<ItemsModel.StockTransSingle>())
        {
            var si = single?.SelectedItem;
            if (si == null) continue;
            if (!string.Equals(si.uidx, localUid, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(single!.uid, localUid, StringComparison.OrdinalIgnoreCase))
                continue;
            // Both the line's item reference and the line's own moredetails are stamped.
            // AddStockTransfer posts the whole view model, so each line carries the id in its own
            // moredetails too.
            si.moredetails.CentralSyncId = centralSyncId;
            if (single.moredetails != null)
                single.moredetails.CentralSyncId = centralSyncId;
        }

        var master = ItemsModel._itemList.GetItemByUid(localUid)
            ?? ItemsModel._itemList.ItemList.FirstOrDefault(
                x => string.Equals(x.uidx, localUid, StringComparison.OrdinalIgnoreCase));
        if (master?.moredetails != null)
            master.moredetails.CentralSyncId = centralSyncId;
    }

    /// <summary>
    /// Takes the uid from the line's SelectedItem, or from the line itself when the item has no
    /// uidx, and prefers the item list's copy of that item over the line's reference. When nothing
    /// is found, the line's own SelectedItem is returned, so a line that has a SelectedItem never
    /// gets null here.
    /// </summary>
    private static ItemsMain? ResolveMasterItemForTransfer(ItemsModel.StockTransSingle single)
    {
        var localUid = !string.IsNullOrEmpty(single?.SelectedItem?.uidx) ? single!.SelectedItem!.uidx : single?.uid ?? "";
        if (string.IsNullOrEmpty(localUid)) return single?.SelectedItem;
        return ItemsModel._itemList.GetItemByUid(localUid)
            ?? ItemsModel._itemList.ItemList.FirstOrDefault(
                x => string.Equals(x.uidx, localUid, StringComparison.OrdinalIgnoreCase))
            ?? single!.SelectedItem;
    }

    /// <summary>
    /// Pushes a stock transfer to the target branch after making sure each line's item exists
    /// centrally. It returns false without posting when there is no location, the location is not a
    /// central-sync one, or the list is empty. Items without a central id are offered for upload
    /// one master at a time, and the answer is remembered per uid for the rest of this save. A line
    /// without an item or uid, or a failed upload, ends with false before the transfer is posted.
    /// The shipment's central id is set only on _item; this method does not write it to the
    /// database.
    /// </summary>
    public static async Task<bool> AddStockTransfer(StockTransferVM _item) {
        #region ========= Checks ==========
        if (_item.SelectedLocation == null) return false;
        if (!_item.SelectedLocation.locationMore.CentralSync) return false;
        if (!_item.list.Any()) return false;
        #endregion

        bool _success = true;
        // Set only after a master item was uploaded and saved with its new id. The item list is
        // then reloaded once, after the transfer post succeeds.
        bool reloadItems = false;
        // Master items that already had their CentralSyncId resolved this save (maybe newly uploaded).
        var handledUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // User said "no" to upload for this master on a prior row — do not prompt again.
        var declinedUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        #region ========== Sale Manage items ===========
        foreach (var _single in _item.list) {
            // Ids are put into their bare form, on both the line and its item, before anything
            // compares or copies them.
            _single.moredetails.CentralSyncId = StripCentralSyncPrefix(_single.moredetails.CentralSyncId);
            if (_single.SelectedItem != null)
                _single.SelectedItem.moredetails.CentralSyncId =
                    StripCentralSyncPrefix(_single.SelectedItem.moredetails.CentralSyncId);

            // break rather than continue: one line without an item stops the whole loop, and the
            // method returns false without posting anything.
            if (_single.SelectedItem == null) {
                _success = false;
                break;
            }

            var master = ResolveMasterItemForTransfer(_single);
            var localUid = master?.uidx ?? _single.SelectedItem.uidx;
            if (string.IsNullOrEmpty(localUid)) {
                _success = false;
                break;
            }

            // The id comes from the list's master item when it has one, otherwise from the line's
            // own item reference. Example: the master holds "42" and the line's item copy holds
            // "", so "42" is used.
            var centralSyncId = StripCentralSyncPrefix(
                !string.IsNullOrEmpty(master?.moredetails?.CentralSyncId)
                    ? master!.moredetails.CentralSyncId
                    : _single.SelectedItem.moredetails.CentralSyncId);

            // Last resort before prompting: another line of the same uid whose item already
            // carries an id. Example: two lines for uid U hold different item objects, the first
            // with "42" and the second with none. The second line takes "42" and no upload prompt
            // appears.
            if (string.IsNullOrEmpty(centralSyncId)) {
                var sibling = _item.list.FirstOrDefault(x =>
                    !ReferenceEquals(x, _single) && x.SelectedItem != null &&
                    string.Equals(x.SelectedItem.uidx, localUid, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(x.SelectedItem.moredetails.CentralSyncId));
                if (sibling != null)
                    centralSyncId = StripCentralSyncPrefix(sibling.SelectedItem!.moredetails.CentralSyncId);
            }

            if (!string.IsNullOrEmpty(centralSyncId)) {
                // Copies the id to every line of this item, then gives the user a chance to share
                // this line's variant if it was never shared. The uid is marked handled so later
                // lines skip the upload prompt.
                ApplyCentralSyncIdToTransferLines(_item.list, localUid, centralSyncId);
                await OfferToShareTransferVariantAsync(_single);
                handledUids.Add(localUid);
                continue;
            }

            // A declined master is skipped without touching _success, so the transfer is still
            // posted with those lines lacking a central id.
            if (declinedUids.Contains(localUid)) continue;

            if (handledUids.Contains(localUid)) {
                // Master was added/uploaded while processing an earlier row — just sync this line.
                await ReSyncTransferVariantIdAsync(_single);
                continue;
            }

            // master is not null here, because ResolveMasterItemForTransfer falls back to the
            // line's SelectedItem, which was checked above.
            var confirm = await MessageBox2.GetService().ShowMD(
                $"{master!.Name} is not uploaded in cloud yet.\nDo you want to upload now?",
                $"Upload {master.Name}");
            if (confirm != MessageBoxResult.Yes) {
                declinedUids.Add(localUid);
                continue;
            }

            // AddItem returns "" for items with AddToCentralSync off, so the flag is switched on
            // before the push.
            master.moredetails.AddToCentralSync = true;
            var vm = master.moredetails;
            var committed = await EnsureSharedVariantsAsync(localUid, commit: true);
            vm.CentralVariants = committed.Payload;
            try {
                var centralItemSyncId = await AddItem(master);
                // An empty id means the server gave none and the item had none, so the transfer
                // could not reference this item. The loop stops and false is returned before any
                // transfer post.
                if (string.IsNullOrEmpty(centralItemSyncId)) {
                    MessageBox2.GetService().Debug("Fail to upload " + master.Name);
                    _success = false;
                    break;
                }

                ApplyCentralSyncIdToTransferLines(_item.list, localUid, centralItemSyncId);
                // The master is stamped in memory, then saved with UpdateToDB(false, true) after a
                // one-second pause, so its new id is stored even if the transfer post later fails.
                master.moredetails.CentralSyncId =
                    StripCentralSyncPrefix(centralItemSyncId);
                master.moredetails.AddToCentralSync = true;
                await Task.Delay(1000);
                await master.UpdateToDB(false, true);
                reloadItems = true;
                handledUids.Add(localUid);
                // With the master row saved, every line of this uid re-reads its variant id from
                // it. ReSyncTransferVariantIdAsync leaves lines that already have one alone.
                foreach (var line in _item.list.Where(x =>
                             x.SelectedItem != null
                             && string.Equals(x.SelectedItem.uidx, localUid, StringComparison.OrdinalIgnoreCase)))
                    await ReSyncTransferVariantIdAsync(line);
            } finally {
                // Also runs on the break path, so a failed upload does not leave the payload on
                // the master.
                master.moredetails.CentralVariants = null;
            }
        }
        if (!_success) return false;
        #endregion

        _item.transMore.Shipmentx.CentralSyncId = StripCentralSyncPrefix(_item.transMore.Shipmentx.CentralSyncId);

        // Example: no shipment id gives INSERT; an id with ChangeInLocation false gives UPDATE; an
        // id with ChangeInLocation true gives DELETE. Here DELETE means removing the transfer from
        // the previous branch and then sending it to the new one.
        string _mode = "INSERT";
        if (!string.IsNullOrEmpty(_item.transMore.Shipmentx.CentralSyncId)) {
            if (_item.ChangeInLocation)
                _mode = "DELETE";
            else
                _mode = "UPDATE";
        }

        // The selected location's SystemId names the receiving branch. GetBranches stores each
        // branch's branch_id in that field.
        string _toBranch = _item.SelectedLocation.SystemId;

        #region ========= Add -> Transfer post ===========
        CentralSyncResponseModel? _response = null;
        if (_mode == "INSERT") {
            // The whole view model is sent as _item. INSERT sends an empty centralSyncId, and the
            // id the server returns is read below.
            _response = await RestCentralPost("addstocktransfer", new {
                _item,
                syncMode = _mode,
                toBranch = _toBranch,
                centralSyncId = ""
            });
        }
        else if (_mode == "UPDATE") {
            _response = await RestCentralPost("addstocktransfer", new {
                _item,
                syncMode = _mode,
                toBranch = _toBranch,
                centralSyncId = _item.transMore.Shipmentx.CentralSyncId
            });
        }
        else if (_mode == "DELETE") {
            // The previous location is looked up by PrevLocationId. Without its SystemId the
            // method returns false before any post.
            var _PrevLocationSystemId = ItemsModel._locationList.locations.FirstOrDefault(x => x.Id == _item.PrevLocationId)?.SystemId!;
            if (string.IsNullOrEmpty(_PrevLocationSystemId)) return false;

            // The delete goes to the old branch. Only when it succeeds is the same central id
            // posted again as UPDATE to the new branch, and that second reply decides the result
            // below.
            _response = await RestCentralPost("addstocktransfer", new {
                _item,
                syncMode = _mode,
                toBranch = _PrevLocationSystemId,
                centralSyncId = _item.transMore.Shipmentx.CentralSyncId,
            });
            if (_response == null) return false;
            if (!_response.success) return false;
            // Create the new transfer on the target branch after deleting the old one.
            _response = await RestCentralPost("addstocktransfer", new {
                _item,
                syncMode = "UPDATE",
                toBranch = _toBranch,
                centralSyncId = _item.transMore.Shipmentx.CentralSyncId,
            });
        }

        #endregion
        // On a null or failed reply the method returns false and the shipment keeps its stripped
        // id. On success the server's id, when one is sent, replaces it, and items are reloaded if
        // an upload happened.
        string _centralSync_id = _item.transMore.Shipmentx.CentralSyncId;
        if (_response == null) return false;
        if (!_response.success) return false;
        if (!string.IsNullOrEmpty(_response.centralSyncId))
            _centralSync_id = _response.centralSyncId;

        if (reloadItems) await PelbeVanItemHelper.LoadItems();

        _item.transMore.Shipmentx.CentralSyncId = _centralSync_id;

        return true;
    }
    #endregion
    #region ========= Central sync ===========
    /// <summary>
    /// Fetches remote log entries newer than the highest locally stored sync_id (0 for an empty
    /// table) and stores them in centralsyncactivity as pending rows. A shallow copy of each is
    /// also added to the in-memory logs collection. All rows go in one multi-row INSERT, which runs
    /// after the in-memory copies have been added.
    /// </summary>
    public static async Task SyncCentralDB() {
        // The maximum comes back as text from MySQLStringAsync and is posted as _lastId in that
        // form.
        var _lastId = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(`sync_id`),0) FROM `centralsyncactivity`;");
        var _logs = await RestCentralPost("syncdata", new { _lastId = _lastId });
        #region ========= Checks ==========
        if (_logs == null) return;
        if (_logs.data == null) return;
        if (!_logs.data.Any()) return;
        #endregion

        var _sqlQuery = " INSERT INTO `centralsyncactivity` ( `sync_id`, `sincamob_id`, `sincamob_name`,`sincamob_branch_id`, `central_sync_id`, `central_table`, `sync_mode`, `sync_data`, `sync_time`,`status`) VALUES ";

        var _sqlValues = new List<string>();

        foreach (var _log in _logs.data) {
            // Empty sync data is stored as "{}", and carriage returns and line feeds are removed
            // before the text goes into the statement.
            var _syncData = string.IsNullOrEmpty(_log.sync_data) ? "{}" : _log.sync_data;
            _syncData = _syncData.Replace("\r", "").Replace("\n", "");
            // The status is set on the log object before the row and its copy are built, so the
            // database row and the in-memory copy both start as pending.
            _log.status = "pending";
            // sync_time is written in MySQL's yyyy-MM-dd HH:mm:ss DATETIME text form. sync_id and
            // status are inserted directly, and the other text values go through PelbeVanDb.MEs.
            _sqlValues.Add($"('{_log.sync_id}','{PelbeVanDb.MEs(_log.sincamob_id)}','{PelbeVanDb.MEs(_log.sincamob_name)}','{PelbeVanDb.MEs(_log.sincamob_branch_id)}','{PelbeVanDb.MEs(_log.central_sync_id)}','{PelbeVanDb.MEs(_log.central_table)}','{PelbeVanDb.MEs(_log.sync_mode)}','{PelbeVanDb.MEs(_syncData)}','{_log.sync_time.ToString("yyyy-MM-dd HH:mm:ss")}','{_log.status}')");
            CentralSyncStatic._centralSync.logs.Add(_log.ShallowCopy());
        }

        if (_sqlValues.Any())
            await PelbeVanDb.MySQLWorkAsync(_sqlQuery + string.Join(", ", _sqlValues) + "; ");
    }
    /// <summary>
    /// Acts only when the row with this sync_id is still pending and the log holds a pending item.
    /// The update matches on central_sync_id, so every centralsyncactivity row with that central id
    /// becomes reject, not just this sync_id.
    /// </summary>
    public static async Task RejectItem(CentralSyncActivityLogsItems centralSyncActivityLogs) {
        var _status = await PelbeVanDb.MySQLStringAsync($"SELECT `status` FROM `centralsyncactivity` WHERE `sync_id` = '{centralSyncActivityLogs.sync_id}'");
        if (_status != "pending") return;

        var _item = centralSyncActivityLogs._pendingItem;
        if (_item == null) return;

        if (await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `centralsyncactivity` SET `status` = 'reject' WHERE `central_sync_id` = '" + PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id) + "'")) {
            centralSyncActivityLogs.status = "reject";
            MessageBox2.GetService().ShowN(_item.Name + " rejected!", "Item Rejected");
        }
    }

    /// <summary>Fill in a missing CentralSyncId on every variant before shipping an items update.</summary>
    public static void EnsureVariantIds(IEnumerable<InvetoryModel.PurchaseVariants>? variants) {
        foreach (var variant in variants ?? Enumerable.Empty<InvetoryModel.PurchaseVariants>()) {
            if (variant == null) continue;

            if (string.IsNullOrEmpty(variant.CentralSyncId))
                variant.CentralSyncId = Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// Wire form of <paramref name="variants"/>, together with the variant types they use.
    /// </summary>
    public static CentralSyncVariantPayload BuildVariantPayload(IEnumerable<InvetoryModel.PurchaseVariants>? variants) {
        var payload = new CentralSyncVariantPayload();
        foreach (var variant in variants ?? Enumerable.Empty<InvetoryModel.PurchaseVariants>()) {
            if (variant == null) continue;

            payload.Variants.Add(new CentralSyncVariantRow {
                CentralSyncId = variant.CentralSyncId ?? "",
                idx = variant.idx,
                Type = variant.Type ?? "",
                Name = variant.Name ?? "",
                Unit = variant.Unit ?? "",
                Code = variant.Code ?? "",
                Price = variant.Price,
                SingleCode = variant.SingleCode,
                MultiCode = variant.MultiCode,
                Codes = variant.CodeList?
                    .Select(c => c.Code ?? "")
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .ToList() ?? new List<string>()
            });
        }

        foreach (var typeName in payload.Variants.Select(x => x.Type).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()) {
            var source = PelbevanPref._itemsVariants?.TypeList?.FirstOrDefault(t => t.Type == typeName);
            if (source == null) continue;
            payload.Types.Add(new CentralSyncVariantType {
                Type = source.Type ?? "",
                idx = source.idx,
                Values = MapCentralValuesToWire(source.ValueList)
            });
        }
        return payload;
    }

    /// <summary>
    /// Recursive copy of a local value tree into wire values, keeping Name, idx, HasCode and
    /// Unique. Null entries are dropped at every level.
    /// </summary>
    private static List<CentralSyncVariantValue> MapCentralValuesToWire(IEnumerable<ItemsVariantsPref.ItemsVariantType.ItemsVariantValue>? values) {
        var list = new List<CentralSyncVariantValue>();
        if (values == null) return list;
        foreach (var v in values) {
            if (v == null) continue;
            list.Add(new CentralSyncVariantValue {
                Name = v.Name ?? "",
                idx = v.idx,
                HasCode = v.HasCode,
                Unique = v.Unique,
                SubValues = MapCentralValuesToWire(v.SubValues)
            });
        }
        return list;
    }

    /// <summary>Full set of local master variants as central-sync rows (for outbound transfer lines).</summary>
    public static async Task<CentralSyncVariantPayload?> LoadVariantPayloadForItemAsync(string? uid) {
        if (PelbevanPref._orgRules?.CentralSyncShareVariants != true) return null;
        if (string.IsNullOrEmpty(uid)) return null;

        var json = await PelbeVanDb.MySQLStringAsync(
            "SELECT `moredetails` FROM itemvariant WHERE `refno` = '" + PelbeVanDb.MEs(uid) + @"'
                   AND `mode` IN ('items','inventory')
                   ORDER BY (`mode` = 'items') DESC, `id` DESC LIMIT 1;");
        if (!ZendeRixHelper.IsValidJson(json)) return null;

        var masterVariant = JsonConvert.DeserializeObject<InvetoryModel.ItemVariant>(json ?? "{}");
        if (masterVariant?.Variants == null || !masterVariant.Variants.Any()) return null;
        return BuildVariantPayload(masterVariant.Variants);
    }

    /// <summary>
    /// The variants behind one local item, unioned across the master 'items' row and the
    /// 'inventory' rows. With <paramref name="commit"/> every variant gets a central sync id
    /// and the union is written back onto the master row when anything was new to it.
    /// </summary>
    public static async Task<SharedVariantResult> EnsureSharedVariantsAsync(string uid, bool commit) {
        var none = new SharedVariantResult();
        if (PelbevanPref._orgRules?.CentralSyncShareVariants != true) return none;
        if (string.IsNullOrEmpty(uid)) return none;

        var rows = await PelbeVanDb.MySQLSelectTAsync(
            "SELECT `mode`,`moredetails` FROM itemvariant " +
            "WHERE `refno` = '" + PelbeVanDb.MEs(uid) + "' AND `mode` IN ('items','inventory') "
            + "ORDER BY (`mode` = 'items') DESC, `id` DESC;",
            r => new VariantSourceRow {
                Mode = DataReaderExtensions.IsDBNull(r, "mode") ? "" : r.GetString("mode"),
                MoreDetails = DataReaderExtensions.IsDBNull(r, "moredetails") ? "" : r.GetString("moredetails")
            });

        // Union the variants: the 'items' row first, then the 'inventory' rows.
        var union = new List<InvetoryModel.PurchaseVariants>();
        // Set when any variant in the union came from an 'inventory' row, meaning the master row
        // did not hold it yet.
        var promoted = false;
        foreach (var row in rows) {
            // Rows with invalid JSON or no variant list are skipped, so one bad row does not stop
            // the others.
            if (!ZendeRixHelper.IsValidJson(row.MoreDetails)) continue;
            var iv = JsonConvert.DeserializeObject<InvetoryModel.ItemVariant>(row.MoreDetails ?? "{}");
            if (iv?.Variants == null) continue;
            var canonical = string.Equals(row.Mode, "items", StringComparison.OrdinalIgnoreCase);
            foreach (var v in iv.Variants) {
                if (v == null) continue;
                // A variant whose idx is already in the union is taken as the same variant.
                if (v.idx != 0 && union.Any(x => x.idx == v.idx)) continue;
                // After the idx test, MatchVariant decides by central id, then by a unique
                // multi-code code, then by name with type, and finally by name alone. A later
                // variant that matches one already in the union on any of these is dropped.
                if (MatchVariant(union, v.CentralSyncId, v.Code, v.Type, v.Name) != null) continue;
                v.Qty = 0; // union copies never carry stock
                union.Add(v);
                if (!canonical) promoted = true;
            }
        }
        // With no variants anywhere, the empty result is returned and nothing is written, even on
        // a committing call.
        if (!union.Any()) return none;

        // A variant without a central_sync_id has never been shared.
        var minted = union.Any(x => string.IsNullOrEmpty(x.CentralSyncId));

        if (commit) {
            // EnsureVariantIds changes the union's objects, so the payload built below carries the
            // ids that were just saved.
            EnsureVariantIds(union);
            // Persist the union onto the master row so repeated saves reuse the same ids.
            if (minted || promoted) await SaveItemMasterVariantsAsync(uid, union);
        }

        return new SharedVariantResult {
            Payload = BuildVariantPayload(union),
            HasUnshared = minted || promoted
        };
    }

    /// <summary>
    /// Reads only the newest 'items' row and drops null entries. An empty list stands for no row,
    /// invalid JSON or no variants.
    /// </summary>
    private static async Task<List<InvetoryModel.PurchaseVariants>> LoadMasterVariantsAsync(string localUid) {
        if (string.IsNullOrEmpty(localUid)) return new List<InvetoryModel.PurchaseVariants>();
        var json = await PelbeVanDb.MySQLStringAsync(
            "SELECT `moredetails` FROM itemvariant WHERE `mode`='items' AND `refno` = '" + PelbeVanDb.MEs(localUid) + "' ORDER BY `id` DESC LIMIT 1;");
        if (!ZendeRixHelper.IsValidJson(json)) return new List<InvetoryModel.PurchaseVariants>();

        var masterVariant = JsonConvert.DeserializeObject<InvetoryModel.ItemVariant>(json ?? "{}");
        return masterVariant?.Variants?.Where(x => x != null).ToList() ?? new List<InvetoryModel.PurchaseVariants>();
    }

    /// <summary>
    /// Writes the incoming central variant set onto one local item's master variant row
    /// (mode='items', refno=uid), keeping the local idx of variants that already exist here.
    /// </summary>
    private static async Task ApplyCentralVariantsAsync(string localUid, CentralSyncVariantPayload? payload) {
        if (payload == null) return;
        if (string.IsNullOrEmpty(localUid)) return;

        var deleteSql = "DELETE FROM `itemvariant` WHERE `mode` = 'items' AND `refno` = '" + PelbeVanDb.MEs(localUid) + "'; ";

        if (payload.Variants == null || !payload.Variants.Any()) {
            if (payload.IsFullSet)
                await PelbeVanDb.MySQLWorkAsync(deleteSql);
            return;
        }

        var existing = await LoadMasterVariantsAsync(localUid);

        var master = new InvetoryModel.ItemVariant { IsInventoryAdd = false };
        foreach (var row in payload.Variants) {
            // Matched against the current master row. The match only decides which idx the
            // rewritten variant keeps.
            var local = MatchVariant(existing, row.CentralSyncId, row.Code, row.Type, row.Name);
            // A row that arrives with neither code flag is stored as single-code, the same default
            // AddMissingVariantAsync applies.
            var variant = new InvetoryModel.PurchaseVariants {
                CentralSyncId = row.CentralSyncId ?? "",
                Type = row.Type ?? "",
                Name = row.Name ?? "",
                Unit = row.Unit ?? "",
                Code = row.Code ?? "",
                idx = (local != null && local.idx != 0) ? local.idx : row.idx,
                // Never carry the other branch's stock onto this branch's variants.
                Qty = 0,
                Price = row.Price,
                SingleCode = row.SingleCode || (!row.SingleCode && !row.MultiCode),
                MultiCode = row.MultiCode,
            };
            // Blank codes are skipped, and codes are added only when the new variant's CodeList is
            // not null.
            foreach (var code in row.Codes ?? new List<string>()) {
                if (!string.IsNullOrWhiteSpace(code))
                    variant.CodeList?.Add(new InvetoryModel.PurchaseVariants.VariantCode { Code = code });
            }
            master.Variants.Add(variant);
        }

        // IsFullSet decides whether local-only variants survive: true drops them, false keeps them
        // after the incoming ones.
        if (!payload.IsFullSet) MergeIntoExistingVariants(existing, master);

        var json = PelbeVanDb.MEs(JsonConvert.SerializeObject(master, ZendeRixHelper.JsonSettings));
        var insertSql =
            $"INSERT INTO `itemvariant` (`mode`, `refno`, `moredetails`) VALUES ('items', '{PelbeVanDb.MEs(localUid)}', '{json}');";
        // Delete and insert are sent as one statement string, so on success the item has exactly
        // one 'items' row for this uid.
        await PelbeVanDb.MySQLWorkAsync(deleteSql + insertSql);

        // Type definitions are merged into the local preferences after the variant row is written.
        await MergeCentralVariantTypesAsync(payload.Types);
    }

    /// <summary>
    /// Incoming variants win: an existing variant is appended only when nothing in the incoming
    /// list matches it by central id, code or name. Appended variants join the list being searched,
    /// so of two local variants that match each other only the first is kept.
    /// </summary>
    private static void MergeIntoExistingVariants(List<InvetoryModel.PurchaseVariants> existing, InvetoryModel.ItemVariant incoming) {
        foreach (var variant in existing) {
            if (variant == null) continue;
            if (MatchVariant(incoming.Variants, variant.CentralSyncId, variant.Code, variant.Type, variant.Name) != null) continue;
            incoming.Variants.Add(variant);
        }
    }

    /// <summary>
    /// Adds whole types that are missing locally, matched by name without case. A type that already
    /// exists keeps its own value list and gets none of the incoming values. Preferences are saved
    /// once, and only when a type was added.
    /// </summary>
    private static async Task MergeCentralVariantTypesAsync(List<CentralSyncVariantType>? types) {
        if (types == null || !types.Any()) return;
        var prefs = PelbevanPref._itemsVariants;
        if (prefs?.TypeList == null) return;

        bool changed = false;
        foreach (var t in types) {
            if (string.IsNullOrWhiteSpace(t.Type)) continue;
            if (prefs.TypeList.Any(x => string.Equals(x.Type, t.Type, StringComparison.OrdinalIgnoreCase))) continue;
            var local = new ItemsVariantsPref.ItemsVariantType { Type = t.Type!, idx = t.idx };
            foreach (var child in MapCentralValuesToPref(t.Values))
                local.ValueList?.Add(child);
            prefs.TypeList.Add(local);
            changed = true;
        }
        if (changed) await prefs.SaveToPref();
    }

    /// <summary>
    /// Inverse of MapCentralValuesToWire. It builds preference values recursively, skips null
    /// entries, and adds children only when the new value's SubValues is not null.
    /// </summary>
    private static List<ItemsVariantsPref.ItemsVariantType.ItemsVariantValue> MapCentralValuesToPref(List<CentralSyncVariantValue>? values) {
        var list = new List<ItemsVariantsPref.ItemsVariantType.ItemsVariantValue>();
        if (values == null) return list;
        foreach (var v in values) {
            if (v == null) continue;
            var value = new ItemsVariantsPref.ItemsVariantType.ItemsVariantValue {
                Name = v.Name ?? "",
                idx = v.idx,
                HasCode = v.HasCode,
                Unique = v.Unique
            };
            foreach (var child in MapCentralValuesToPref(v.SubValues))
                value.SubValues?.Add(child);
            list.Add(value);
        }
        return list;
    }

    /// <summary>
    /// Returns false only when the incoming line carries variant data and no local variant could be
    /// matched or created. existing comes from the item's in-memory itemVariant, which the accept
    /// loops load through HydrateItemVariantsAsync just before. On success the line is rewritten to
    /// the local variant's name, code, idx, flags and type, and incoming values are kept only where
    /// the local ones are null. The line's VariantStock is set first and stays set on every path.
    /// </summary>
    private static async Task<bool> ResolveIncomingTransferVariantAsync(
        ItemsModel.StockTransSingle single,
        ItemsModel.stockTransferMore incoming) {
        // Marked before any return so every path below allows the line's stock to be accepted.
        single.moredetails.VariantStock = true;
        // No variant on this transfer line: nothing to re-point or create.
        if (string.IsNullOrEmpty(incoming.VCentralSyncId)
            && incoming.VIdx == 0
            && string.IsNullOrEmpty(incoming.VName)
            && string.IsNullOrEmpty(incoming.VCode))
            return true;

        var existing = single.SelectedItem?.moredetails?.itemVariant?.Variants?.ToList()
            ?? new List<InvetoryModel.PurchaseVariants>();

        // The sender's central id is tried first, and creation only when matching fails. A created
        // variant's price is incoming.sp when it is above zero, otherwise the incoming unit's
        // SPrice, otherwise 0.
        var match = MatchVariant(existing, incoming.VCentralSyncId, incoming.VCode, incoming.VType, incoming.VName)
            ?? await AddMissingVariantAsync(single.SelectedItem!, incoming.VCentralSyncId,
                incoming.VType, incoming.VName, incoming.VCode, incoming.VSingleCode, incoming.VMultiCode,
                incoming.sp > 0 ? incoming.sp : (incoming.UoM?.SPrice ?? 0));

        if (match == null) {
            // No local variant could be found or created.
            single.moredetails.VName = incoming.VName;
            single.moredetails.VCode = incoming.VCode;
            return false;
        }

        #region ========= Re-point onto the LOCAL variant ===========
        single.moredetails.VName = match.Name ?? incoming.VName;
        single.moredetails.VCode = match.Code ?? "";
        single.moredetails.VIdx = match.idx;
        single.moredetails.VSingleCode = match.SingleCode;
        single.moredetails.VMultiCode = match.MultiCode;
        single.moredetails.VType = match.Type ?? incoming.VType;
        // The local variant's own id is preferred. The incoming id is used only when the local
        // variant has none.
        single.moredetails.VCentralSyncId = !string.IsNullOrEmpty(match.CentralSyncId)
            ? match.CentralSyncId
            : incoming.VCentralSyncId;
        #endregion

        return true;
    }

    /// <summary>
    /// Restore the sending branch's unit onto a line re-pointed to the local variant,
    /// so the line keeps its unit and conversion instead of falling back to the main unit.
    /// </summary>
    private static void RestoreIncomingTransferUoM(
        ItemsModel.StockTransSingle single,
        ItemsModel.stockTransferMore incoming) {
        var incomingUom = incoming?.UoM;
        // Nothing changes when the incoming line has no unit name.
        if (single == null || incomingUom == null || string.IsNullOrWhiteSpace(incomingUom.UoM)) return;

        // Always a copy — never reference the sender's line object.
        var uom = incomingUom.ShallowCopy();
        if (uom.Conv <= 0) uom.Conv = 1;
        if (!uom.IsUoM && uom.Conv > 1) uom.IsUoM = true;

        var existing = single.qtyUnits.FirstOrDefault(
            q => string.Equals(q.UoM, uom.UoM, StringComparison.OrdinalIgnoreCase));
        if (existing == null) {
            single.qtyUnits.Add(uom);
            existing = uom;
        }
        else {
            // Keep the larger conversion.
            if (uom.Conv > existing.Conv) existing.Conv = uom.Conv;
            existing.IsUoM = existing.IsUoM || uom.IsUoM;
            if (uom.SPrice > 0) existing.SPrice = uom.SPrice;
            if (!string.IsNullOrEmpty(uom.Barcode)) existing.Barcode = uom.Barcode;
        }

        single.moredetails.UoM = existing;
        single.NotifyEditBindings();
    }

    /// <summary>
    /// Ensure the accepting branch's item master has the same UoM as the transfer line
    /// even when the item already existed.
    /// </summary>
    private static async Task EnsureIncomingTransferUoMOnItemAsync(
        ItemsMain item,
        ItemsModel.stockTransferMore incoming) {
        var incomingUom = incoming?.UoM;
        if (item?.moredetails == null || incomingUom == null) return;
        if (string.IsNullOrWhiteSpace(incomingUom.UoM)) return;
        if (!incomingUom.IsUoM && incomingUom.Conv <= 1) return;
        if (string.Equals(incomingUom.UoM, item.Quantityin, StringComparison.OrdinalIgnoreCase)) return;

        var from = string.IsNullOrWhiteSpace(item.Quantityin) ? "NOS" : item.Quantityin;
        if (item.moredetails.UoM.Any(u =>
                string.Equals(u.ToUQC, incomingUom.UoM, StringComparison.OrdinalIgnoreCase)
                && string.Equals(u.FromUQC, from, StringComparison.OrdinalIgnoreCase)))
            return;

        item.moredetails.UoM.Add(new UoMValue {
            FromUQC = from,
            ToUQC = incomingUom.UoM,
            Convert = incomingUom.Conv > 0 ? incomingUom.Conv : 1,
            Price = incomingUom.SPrice,
            BCode = incomingUom.Barcode ?? "",
            VAT = incoming!.tx,
        });
        item.moredetails.HasUOM = true;
        await item.UpdateToDB(false, false);
    }

    /// <summary>
    /// Resolve a variant from another branch onto a locally-held variant.
    ///
    /// Matching is central-id first because that is the only identity both sides share;
    /// each branch assigns its own local idx. A multi-code variant matches on Code only when
    /// that code is unambiguous, then Name (and Type) are tried.
    /// </summary>
    private static InvetoryModel.PurchaseVariants? MatchVariant(
        IEnumerable<InvetoryModel.PurchaseVariants>? candidates,
        string? centralSyncId, string? code, string? type, string? name) {
        var list = candidates?.Where(x => x != null).ToList()
            ?? new List<InvetoryModel.PurchaseVariants>();
        if (!list.Any()) return null;

        if (!string.IsNullOrEmpty(centralSyncId)) {
            var byId = list.FirstOrDefault(x =>
                !string.IsNullOrEmpty(x.CentralSyncId)
                && string.Equals(x.CentralSyncId, centralSyncId, StringComparison.OrdinalIgnoreCase));
            if (byId != null) return byId;
        }

        if (!string.IsNullOrWhiteSpace(code)) {
            var byCode = list.Where(x =>
                !x.SingleCode
                && !string.IsNullOrWhiteSpace(x.Code)
                && string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byCode.Count == 1) return byCode[0];
        }

        if (string.IsNullOrWhiteSpace(name))
            return string.IsNullOrWhiteSpace(code)
                ? null
                : list.FirstOrDefault(x =>
                    !string.IsNullOrWhiteSpace(x.Code)
                    && string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));

        return list.FirstOrDefault(x =>
            string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Type, type, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Mint a variant that is missing locally, using the incoming variant's own
    /// CentralSyncId, type and name.
    /// </summary>
    private static async Task<InvetoryModel.PurchaseVariants?> AddMissingVariantAsync(
        ItemsMain? item, string? vCentralSyncId, string? vType, string? vName, string? vCode,
        bool vSingleCode, bool vMultiCode, double vPrice)
    {
        // Minting a variant is a structural change and stays opt-in like the rest of the variant sharing rules.
        if (PelbevanPref._orgRules?.CentralSyncAcceptVariants != true) return null;
        if (item == null || string.IsNullOrEmpty(item.uidx)) return null;
        // A line whose variant could not be identified must not get an unnamed/uncoded variant minted.
        if (string.IsNullOrWhiteSpace(vName) && string.IsNullOrWhiteSpace(vCode)) return null;

        var master = item.moredetails?.itemVariant;
        if (master == null) return null;

        // A variant needs one of the two code flags.
        if (!vSingleCode && !vMultiCode) vSingleCode = true;

        var variant = new InvetoryModel.PurchaseVariants {
            CentralSyncId = string.IsNullOrEmpty(vCentralSyncId) ? Guid.NewGuid().ToString("N") : vCentralSyncId!,
            Type = vType ?? "",
            Name = vName ?? "",
            Code = vCode ?? "",
            Qty = 0,
            Price = vPrice,
            SingleCode = vSingleCode,
            MultiCode = vMultiCode,
            idx = NextLocalVariantIdx(master.Variants, vType, vName)
        };
        master.Variants.Add(variant);

        // SaveItemMasterVariantsAsync replaces the whole 'items' row with this in-memory list, so
        // the list has to hold every variant of the item already; HydrateItemVariantsAsync loads
        // it when it is empty.
        if (!await SaveItemMasterVariantsAsync(item.uidx, master.Variants)) {
            master.Variants.Remove(variant);
            return null;
        }

        // Flag the item as having variants so the edit page shows them.
        if (item.moredetails?.Variant != null && !item.moredetails.Variant.HasVariant) {
            item.moredetails.Variant.HasVariant = true;
            await item.UpdateToDB(false, false);
        }

        await EnsureVariantTypeValueAsync(variant.Type, variant.Name);

        // This branch's own variant reference data is now stale too; reload it so the
        // minted variant is visible without a process restart.
        await PelbeVanItemHelper.ReloadVariantsAsync();
        return variant;
    }

    /// <summary>
    /// A locally-minted index that no existing variant of this item already holds,
    /// derived from the type+value pair.
    /// </summary>
    private static int NextLocalVariantIdx(IEnumerable<InvetoryModel.PurchaseVariants>? existing, string? type, string? name) {
        var taken = existing?.ToList() ?? new List<InvetoryModel.PurchaseVariants>();
        int idx = Math.Abs((type + name).GetHashCode());
        if (idx == 0) idx = 1;
        while (taken.Any(x => x != null && x.idx == idx)) idx++;
        return idx;
    }

    /// <summary>
    /// Standard replace-all save for a LOCAL item's master variant set.
    /// </summary>
    private static async Task<bool> SaveItemMasterVariantsAsync(string localUid, IEnumerable<InvetoryModel.PurchaseVariants>? variants) {
        if (string.IsNullOrEmpty(localUid)) return false;

        var master = new InvetoryModel.ItemVariant { IsInventoryAdd = false };
        foreach (var variant in variants ?? Enumerable.Empty<InvetoryModel.PurchaseVariants>()) {
            if (variant == null) continue;
            master.Variants.Add(new InvetoryModel.PurchaseVariants {
                CentralSyncId = variant.CentralSyncId ?? "",
                Type = variant.Type ?? "",
                Name = variant.Name ?? "",
                Unit = variant.Unit ?? "",
                Code = variant.Code ?? "",
                idx = variant.idx,
                Qty = variant.SingleCode ? 0 : variant.Qty,
                Price = variant.Price,
                SingleCode = variant.SingleCode,
                MultiCode = variant.MultiCode,
                CodeList = variant.CodeList
            });
        }

        var json = PelbeVanDb.MEs(JsonConvert.SerializeObject(master, ZendeRixHelper.JsonSettings));
        var sql =
            $"DELETE FROM `itemvariant` WHERE `mode` = 'items' AND `refno` = '{PelbeVanDb.MEs(localUid)}'; " +
            $"INSERT INTO `itemvariant` (`mode`, `refno`, `moredetails`) VALUES ('items', '{PelbeVanDb.MEs(localUid)}', '{json}');";
        return await PelbeVanDb.MySQLWorkAsync(sql);
    }

    /// <summary>
    /// Adds the value to the named type in preferences, creating the type if needed. It returns
    /// early when the type or name is blank, preferences have no TypeList, or the value already
    /// exists. A new type gets the highest type idx plus 1, or 1000 when there are no types. The
    /// value gets the highest value idx across all types plus 1, or 1. Example: values 3 and 9
    /// under other types give the new value idx 10.
    /// </summary>
    private static async Task EnsureVariantTypeValueAsync(string? type, string? name) {
        if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(name)) return;

        var prefs = PelbevanPref._itemsVariants;
        if (prefs?.TypeList == null) return;

        // VariantType rows are keyed by name ("Type"), not by idx.
        var typePref = prefs.TypeList.FirstOrDefault(x => string.Equals(x.Type, type, StringComparison.OrdinalIgnoreCase));
        if (typePref == null) {
            typePref = new ItemsVariantsPref.ItemsVariantType {
                Type = type,
                idx = prefs.TypeList.Any() ? prefs.TypeList.Max(x => x.idx) + 1 : 1000
            };
            prefs.TypeList.Add(typePref);
        }
        else if (typePref.ValueList?.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) == true) {
            return;
        }

        // The new value takes the next idx after the highest value idx across all types.
        var usedIdx = prefs.TypeList.SelectMany(x => x.ValueList ?? new ObservableCollection<ItemsVariantsPref.ItemsVariantType.ItemsVariantValue>())
            .Select(x => x.idx).ToList();
        typePref.ValueList?.Add(new ItemsVariantsPref.ItemsVariantType.ItemsVariantValue {
            Name = name,
            idx = usedIdx.Any() ? usedIdx.Max() + 1 : 1
        });
        await prefs.SaveToPref();
    }
    /// <summary>
    /// Loads only when the model has no variants in memory. It reads the newest 'items' row and
    /// replaces the whole itemVariant object. MatchVariant and AddMissingVariantAsync read that
    /// in-memory list, so accept paths call this first.
    /// </summary>
    private static async Task HydrateItemVariantsAsync(ItemsMain item) {
        // Load the item's master variants when they are not on the model yet.
        if (string.IsNullOrEmpty(item?.uidx)) return;
        if (item.moredetails?.itemVariant?.Variants?.Any() == true) return;

        var _json = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM itemvariant WHERE `mode`='items' AND `refno` = '" + PelbeVanDb.MEs(item.uidx) + "' ORDER BY `id` DESC LIMIT 1;");
        if (!ZendeRixHelper.IsValidJson(_json)) return;

        var masterVariant = JsonConvert.DeserializeObject<InvetoryModel.ItemVariant>(_json ?? "{}");
        if (masterVariant != null && item.moredetails != null)
            item.moredetails.itemVariant = masterVariant;
    }

    /// <summary>
    /// Linear search of the in-memory list that returns the first exact id match, ignoring case. No
    /// prefix is stripped, so callers pass the bare form.
    /// </summary>
    private static ItemsMain? FindLocalItemByCentralSyncId(string centralSyncId) {
        return ItemsModel._itemList.ItemList.FirstOrDefault(
            x => !string.IsNullOrEmpty(x.moredetails.CentralSyncId) &&
                 x.moredetails.CentralSyncId.Equals(centralSyncId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts a batch of pending or rejected item logs and returns true when at least one was
    /// saved. Rows are read from the database by central id and tied back to the given logs by
    /// sync_id, and each central id is handled once. Items already present (found by central id)
    /// are updated under their own UID; others are inserted with a temporary UID. Statuses are
    /// written as accept in batches of 100 plus a final sweep, and up to 30 failures are listed.
    /// </summary>
    public static async Task<bool> AcceptItem(List<CentralSyncActivityLogsItems> centralSyncActivityLogs, Action<int, int>? progress = null) {
        #region ========= Can accept? ===========
        if (IsAcceptItemLoading) {
            MessageBox2.GetService().ShowN("Items are already being accepted. Wait for that to finish, then try again.",
                "Central Sync");
            return false;
        }

        if (centralSyncActivityLogs == null || !centralSyncActivityLogs.Any()) return false;
        IsAcceptItemLoading = true;
        try {
        #endregion
            #region ========= Load pending syncIds from DB ===========
            // The query returns every stored row for these central ids, including rows with other
            // sync_ids. The status and sync_id filters in the loop pick the rows to act on.
            string _query = "SELECT `sync_id`,`status`,`central_sync_id` FROM `centralsyncactivity` " +
                            "WHERE `central_sync_id` IN (" + string.Join(",", centralSyncActivityLogs.Select(x => $"'{PelbeVanDb.MEs(x.central_sync_id)}'")) + ")";
            List<Centralsyncactivity> _result = await PelbeVanDb.MySQLSelectTAsync(_query, r => new Centralsyncactivity()
            {
                SyncId = r.GetInt32("sync_id"),
                CentralSyncId = r.GetString("central_sync_id"),
                Status = DataReaderExtensions.IsDBNull(r, "status") ? "" : r.GetString("status")
            });
            var _failedItems = new List<string>();
            var _successItems = new List<string>();

            // TryAdd keeps the first log for a repeated sync_id.
            var _bySyncId = new Dictionary<int, CentralSyncActivityLogsItems>();
            foreach (var logItem in centralSyncActivityLogs)
                _bySyncId.TryAdd(logItem.sync_id, logItem);

            // Built once from the in-memory item list, so each row finds its local item without a
            // linear search. Items added below are put into it as well.
            var _localByCentralId = new Dictionary<string, ItemsMain>(StringComparer.OrdinalIgnoreCase);
            foreach (var localItem in ItemsModel._itemList.ItemList) {
                var ccid = localItem.moredetails?.CentralSyncId;
                if (!string.IsNullOrEmpty(ccid))
                    _localByCentralId.TryAdd(ccid, localItem);
            }

            // _total counts all given logs, but _done counts only rows that reach the progress
            // call, so the reported progress can end below the total.
            int _total = centralSyncActivityLogs.Count;
            int _done = 0;
            var _unflushed = new List<string>();
            var _seenCentral = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Writes accept for the collected quoted ids and empties the list. It runs every 100
            // entries and in the finally block, so rows already saved get their status even when a
            // later step throws.
            async Task flushStatusAsync() {
                if (!_unflushed.Any()) return;
                await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `centralsyncactivity` SET `status` = 'accept' WHERE `central_sync_id` IN (" + string.Join(", ", _unflushed) + ");");
                _unflushed.Clear();
            }
            try {
            #endregion
            #region ========= Process pending rows ===========
            foreach (var _row in _result) {
                // Only pending and reject rows are acted on, so an accepted row is not applied a
                // second time, while a rejected one can still be accepted later.
                if (_row.Status != "pending" && _row.Status != "reject") continue;
                if (!_bySyncId.TryGetValue(_row.SyncId ?? 0, out var _logItem)) continue;
                #region ========= Accepting rows one at a time ===========
                // Write accepted statuses in batches.
                if (_unflushed.Count >= 100) await flushStatusAsync();

                progress?.Invoke(++_done, _total);

                // The central id is recorded before the pending-item check, so a duplicate row is
                // skipped even when the first row had nothing to apply.
                if (!_seenCentral.Add(_row.CentralSyncId ?? "")) {
                    // Items log is unique by central_sync_id; skip duplicate rows in the batch.
                    continue;
                }

                if (_logItem._pendingItem == null) continue;
                try {
                    _localByCentralId.TryGetValue(_logItem.central_sync_id ?? "", out var localItem);
                    // The incoming item and its local match (null when there is none) go to
                    // PelbeVanCentralSyncShare.ApplyOnAccept, and its result is what gets saved.
                    var _item = PelbeVanCentralSyncShare.ApplyOnAccept(_logItem._pendingItem, localItem);
                    _item.moredetails.CentralSyncId = _logItem.central_sync_id;
                    // The sender's UID is cleared. The save branch below decides which local UID,
                    // if any, the item gets.
                    _item.UID = null;

                    // The variant payload is taken off the item before saving and applied
                    // to the local master variant row afterwards, when accepting variants is allowed.
                    var _variantPayload = _item.moredetails.CentralVariants;
                    _item.moredetails.CentralVariants = null;
                    // With variant acceptance off the payload is dropped, so
                    // ApplyCentralVariantsAsync returns at once and the master variant row stays
                    // as it is.
                    if (PelbevanPref._orgRules?.CentralSyncAcceptVariants != true)
                        _variantPayload = null;

                    if (localItem == null) {
                        // Uid is branch-local; never import the sender's uid.
                        ItemsMain _addItem = _item;
                        _addItem.UID = null;
                        _addItem.IsTempUID = true;

                        // SaveToDB returns the new UID, or the text "Failed".
                        var _saveResult = await _addItem.SaveToDB(false, true);
                        if (_saveResult == "Failed") {
                            _failedItems.Add(_addItem.Name);
                            continue;
                        }

                        _addItem.UID = _saveResult;
                        // The new item becomes the local match for its central id for the rest of
                        // this run.
                        _localByCentralId[_logItem.central_sync_id ?? ""] = _addItem;
                        await ApplyCentralVariantsAsync(_saveResult, _variantPayload);
                        // Ids are quoted and passed through PelbeVanDb.MEs here, ready for the IN
                        // list in flushStatusAsync.
                        _successItems.Add("'" + PelbeVanDb.MEs(_row.CentralSyncId) + "'");
                        _unflushed.Add("'" + PelbeVanDb.MEs(_row.CentralSyncId) + "'");
                        _logItem.status = "accept";
                    }
                    else {
                        // An existing item without a UID cannot be updated, so it is counted as
                        // failed.
                        var _tempUID = localItem.UID;
                        if (string.IsNullOrEmpty(_tempUID)) {
                            _failedItems.Add(_item.Name);
                            continue;
                        }

                        ItemsMain _addItem = _item;
                        _addItem.UID = _tempUID;
                        var _updated = await _addItem.UpdateToDB(false, true);
                        if (!_updated) {
                            _failedItems.Add(_addItem.Name);
                            continue;
                        }
                        await ApplyCentralVariantsAsync(_tempUID, _variantPayload);
                        _successItems.Add("'" + PelbeVanDb.MEs(_row.CentralSyncId) + "'");
                        _unflushed.Add("'" + PelbeVanDb.MEs(_row.CentralSyncId) + "'");
                        _logItem.status = "accept";
                    }
                } catch (Exception ex) {
                    // A row that throws is recorded with its central id and the message, and the
                    // loop goes on.
                    _failedItems.Add(_logItem.central_sync_id + ": " + ex.Message);
                }
                #endregion
            }
            #endregion
            } finally {
                // Final sweep regardless of how the loop ended.
                await flushStatusAsync();
            }
            #region ========= Show failures ==========
            if (_failedItems.Any()) {
                // Shows at most 30 entries. Example: 45 failures list 30 names, then "... and 15
                // more".
                MessageBox2.GetService().Show("The following items failed to accept:\n" +
                    string.Join("\n", _failedItems.Take(30)) +
                    (_failedItems.Count > 30 ? $"\n... and {_failedItems.Count - 30} more" : ""),
                    "Some items failed");
            }

            return _successItems.Any();
            #endregion
        } finally {
            IsAcceptItemLoading = false;
        }
    }

    /// <summary>
    /// Accepts one item log and returns whether its status was written as accept. It returns false
    /// without a notice while another item accept runs, or when the stored status is neither
    /// pending nor reject. Otherwise it works like the batch overload: merge through ApplyOnAccept,
    /// insert or update by central id, and apply variants after the save. The status update matches
    /// on central_sync_id, so every row with that id becomes accept.
    /// </summary>
    public static async Task<bool> AcceptItem(CentralSyncActivityLogsItems centralSyncActivityLogs) {
        #region ========= Can accept? ==========
        if (IsAcceptItemLoading) return false;
        IsAcceptItemLoading = true;
        try {

        if (centralSyncActivityLogs == null) return false;
        // Any stored status other than pending or reject, including whatever comes back for a
        // missing row, makes the method return false.
        var _status = await PelbeVanDb.MySQLStringAsync($"SELECT `status` FROM `centralsyncactivity` WHERE `sync_id` = '{centralSyncActivityLogs.sync_id}'");
        if(_status != "pending" && _status != "reject") return false;
        if (centralSyncActivityLogs._pendingItem == null) return false;
        #endregion

        #region ========= Accept now ===========
        // Look the local item up by CentralSyncId rather than uid.
        var _itemInstance = centralSyncActivityLogs._pendingItem;
        if (_itemInstance == null) return false;

        var _localItem = FindLocalItemByCentralSyncId(centralSyncActivityLogs.central_sync_id);
        _itemInstance = PelbeVanCentralSyncShare.ApplyOnAccept(_itemInstance, _localItem);

        _itemInstance.moredetails.CentralSyncId = centralSyncActivityLogs.central_sync_id;
        _itemInstance.UID = null;
        string _msgHeader = "";

        // Same as AcceptItem(List) above: the variant payload is applied after the save.
        var _variantPayload = _itemInstance.moredetails.CentralVariants;
        _itemInstance.moredetails.CentralVariants = null;
        if (PelbevanPref._orgRules?.CentralSyncAcceptVariants != true)
            _variantPayload = null;

        if (_localItem == null) {
            // Uid is branch-local; never import the source item's uid.
            ItemsMain _addItem = _itemInstance;
            _addItem.UID = null;
            _addItem.IsTempUID = true;

            var _saveResult = await _addItem.SaveToDB(false, true);
            if (_saveResult == "Failed") {
                MessageBox2.GetService().Debug(_addItem.Name + " failed to add to items list!", "Item adding failed");
                MessageBox2.GetService().ShowE(_addItem.Name + " failed to add to items list!", "Item adding failed");
                return false;
            }

            await ApplyCentralVariantsAsync(_saveResult, _variantPayload);
            _msgHeader = "Item added to items list";
        } else {
            // The update targets the local item's own uid.
            var _tempUID = _localItem.UID;
            if (string.IsNullOrEmpty(_tempUID)) {
                MessageBox2.GetService().ShowE("Could not find local item UID for " + _itemInstance.Name + ". Please reload items and try again.", "Item updation failed");
                return false;
            }

            ItemsMain _addItem = _itemInstance;
            _addItem.UID = _tempUID;
            var _updateResult = await _addItem.UpdateToDB(false, true);
            if (!_updateResult) {
                MessageBox2.GetService().Debug("Failed to updated " + _addItem.Name + " in your items list!", "Item updation failed");
                MessageBox2.GetService().ShowE("Failed to updated " + _addItem.Name + " in your items list!", "Item updation failed");
                return false;
            }

            await ApplyCentralVariantsAsync(_tempUID, _variantPayload);
            _msgHeader = "Item updated in your items list";
        }

        // The item may already be saved when this update fails; the method then returns false
        // although the item change remains.
        bool _logSuccess = await PelbeVanDb.MySQLWorkAsync(
            "UPDATE `centralsyncactivity` SET `status` = 'accept' WHERE `central_sync_id` = '" + PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id) + "'");
        if (_logSuccess) {
            centralSyncActivityLogs.status = "accept";
            MessageBox2.GetService().ShowS(centralSyncActivityLogs._pendingItem.Name + " accepted!", _msgHeader);
        }
        return _logSuccess;
        #endregion
    	} finally {
            IsAcceptItemLoading = false;
        }
    }

    /// <summary>
    /// Rejects logs whose in-memory status is pending, up to 500 central ids per UPDATE. The
    /// statement also requires a stored status of pending and central_table 'items'. Each
    /// successful statement adds its chunk size to the count and marks every log in that chunk
    /// reject in memory, so the count is of requested logs. Example: 1,200 pending logs run three
    /// statements of 500, 500 and 200.
    /// </summary>
    public static async Task<int> RejectItems(IList<CentralSyncActivityLogsItems> items) {
        var pending = items
            .Where(x => x.status == "pending" && !string.IsNullOrEmpty(x.central_sync_id))
            .ToList();

        int rejected = 0;
        foreach (var chunk in pending.Chunk(500)) {
            var keys = string.Join(",", chunk.Select(x => $"'{PelbeVanDb.MEs(x.central_sync_id)}'"));
            var sql =
                "UPDATE `centralsyncactivity` SET `status` = 'reject' " +
                "WHERE `status` = 'pending' AND `central_table` = 'items' AND `central_sync_id` IN (" + keys + ");";

            if (await PelbeVanDb.MySQLWorkAsync(sql)) {
                foreach (var item in chunk)
                    item.status = "reject";
                rejected += chunk.Length;
            }
        }
        return rejected;
    }

    /// <summary>
    /// async void, so callers cannot await it. The central sync view model's busy flag stops a
    /// second run from starting, and pending logs are reloaded after the flag is cleared.
    /// </summary>
    public static async void RejectAllItem(){
        var vm = CentralSyncStatic._centralSync;
        if (vm.IsBusy) return;
        vm.IsBusy = true;
        try {
            vm.BusyText = "Rejecting...";
            vm.BusyProgress = 0;
            int rejected = await RejectItems(vm.itemsLog);
            if (rejected > 0)
                MessageBox2.GetService().ShowN($"{rejected:N0} item(s) rejected.", "Items Rejected");
        } finally {
            vm.IsBusy = false;
        }
        await vm.LoadPendingLogs();
    }

    /// <summary>
    /// Works on a copy of itemsLog and reports progress through ReportBusy. When anything was
    /// accepted, items are reloaded while still busy and pending logs afterwards; when nothing was
    /// accepted, the log list is left as it is.
    /// </summary>
    public static async void AcceptAllItem() {
        var vm = CentralSyncStatic._centralSync;
        if (vm.IsBusy) return;
        vm.IsBusy = true;
        bool success = false;
        try {
            var batch = vm.itemsLog.ToList();
            vm.ReportBusy("Accepting", 0, batch.Count);
            // Passing a progress callback selects the overload that reports progress. A call with
            // only the list resolves to the other list overload, which has no optional parameter.
            success = await AcceptItem(batch, (done, total) => vm.ReportBusy("Accepting", done, total));
            if (success) {
                vm.BusyText = "Reloading items...";
            await PelbeVanItemHelper.LoadItems();
            }
        } finally {
            vm.IsBusy = false;
        }
        if (success)
            await vm.LoadPendingLogs();
    }

    /// <summary>
    /// For each item flagged IsCentralSyncFailed, variants are committed and attached when the item
    /// has none attached, the item is pushed, and the returned id is stored and saved. AddItem
    /// returns an item's previous id when a push fails, so an item that already had an id is saved
    /// again even then. Afterwards unshared variants are offered with no notice when there are
    /// none, items and pending logs are reloaded, and the user may accept all pending items.
    /// </summary>
    public static async void UploadRemaingItems(){
        var _itemTemps = ItemsModel._itemList.ItemList.Where(x => x.moredetails.IsCentralSyncFailed);
        foreach (var _itemTemp in _itemTemps) {
            string? _centralSyncId;
            bool _attachedHere = false;
            if (_itemTemp.moredetails.CentralVariants == null) {
                var vm = _itemTemp.moredetails;
                var committed = await EnsureSharedVariantsAsync(_itemTemp.uidx!, commit: true);
                vm.CentralVariants = committed.Payload;
                // Records whether this loop attached the payload, so the finally block clears only
                // what it set and leaves alone a payload that was already attached.
                _attachedHere = _itemTemp.moredetails.CentralVariants != null;
            }
            try {
                _centralSyncId = await AddItem(_itemTemp);
            } finally {
                if (_attachedHere) _itemTemp.moredetails.CentralVariants = null;
            }

            if (!string.IsNullOrEmpty(_centralSyncId)) {
                _itemTemp.moredetails.CentralSyncId = _centralSyncId;
                _itemTemp.IsEdit = true;
                await _itemTemp.UpdateToDB(false, true);
            }
        }
        await UploadUnsharedVariants(silentWhenNone: true);

        await PelbeVanItemHelper.LoadItems();
        CentralSyncStatic._centralSync.SelectedStaus = "pending";
        await CentralSyncStatic._centralSync.LoadPendingLogs();
        if (CentralSyncStatic._centralSync.itemsLog.Any())
            if (await MessageBox2.GetService().ShowMD(
                    $"{CentralSyncStatic._centralSync.ItemsLogCount} items found pending in your items list.\nDo you want to accept all these items?",
                    "Accept All!", MessageBoxButton.YesNo)
                    == MessageBoxResult.Yes)
                AcceptAllItem();
    }

    /// <summary>
    /// Items that are already in cloud and shared, but whose variant set has never been
    /// shared with the other branches. After confirmation their variants get central sync
    /// ids and the items are pushed again, so other branches can accept stock transfers of
    /// those variants.
    /// </summary>
    public static async Task<int> UploadUnsharedVariants(bool silentWhenNone = true) {
        if (PelbevanPref._orgRules?.ShowCentralSync != true
            || PelbevanPref._orgRules?.CentralSyncShareVariants != true) {
            if (!silentWhenNone)
                MessageBox2.GetService().ShowN("Sharing variants with other branches is turned off in Organization Rules.",
                    "Variants not shared");
            return 0;
        }

        // Candidates are items with a variant row on either the 'items' or the 'inventory' side.
        var withVariants = await PelbeVanDb.MySQLSelectTAsync(
            "SELECT DISTINCT `refno` FROM itemvariant WHERE `mode` IN ('items','inventory');",
            r => DataReaderExtensions.IsDBNull(r, "refno") ? "" : r.GetString("refno"));

        var withVariantsSet = new HashSet<string>(withVariants, StringComparer.OrdinalIgnoreCase);
        var candidates = ItemsModel._itemList.ItemList.Where(x =>
            x.moredetails.AddToCentralSync
            && !string.IsNullOrEmpty(x.moredetails.CentralSyncId)
            && !string.IsNullOrEmpty(x.uidx)
            && withVariantsSet.Contains(x.uidx)).ToList();

        var pending = new List<ItemsMain>();
        foreach (var item in candidates) {
            var share = await EnsureSharedVariantsAsync(item.uidx!, commit: false);
            // An item counts only when the dry run found something unshared and there is at least
            // one variant to send.
            if (share.HasUnshared && share.Payload != null && share.Payload.Variants.Any())
                pending.Add(item);
        }

        if (!pending.Any()) {
            if (!silentWhenNone)
                MessageBox2.GetService().ShowS("Every variant is already shared with the other branches.", "Nothing to upload");
            return 0;
        }

        var confirm = await MessageBox2.GetService().ShowMD(
            $"{pending.Count} item(s) have variants that were never shared with the other branches.\n" +
            "Until they are, those branches cannot accept a stock transfer of those variants.\n\n" +
            "Do you want to upload them now?",
            "Unshared variants found");
        if (confirm != MessageBoxResult.Yes) return 0;

        int uploaded = 0;
        var failed = new List<string>();
        foreach (var item in pending) {
            var committed = await EnsureSharedVariantsAsync(item.uidx!, commit: true);
            // A null payload here means the committing call found no variants at all, and the item
            // is listed as failed.
            if (committed.Payload == null) { failed.Add(item.Name); continue; }

            item.moredetails.CentralVariants = committed.Payload;
            try {
                var syncId = await AddItem(item);
                if (string.IsNullOrEmpty(syncId)) failed.Add(item.Name);
                else uploaded++;
            } finally {
                // Never leave CentralVariants set outside a push.
                item.moredetails.CentralVariants = null;
            }
            // A one-millisecond delay between pushes yields to other pending work before the next
            // item.
            await Task.Delay(1);
        }

        if (failed.Any())
            MessageBox2.GetService().Show("Variants failed to upload for:\n" + string.Join("\n", failed),
                "Some items failed");
        if (uploaded > 0)
            MessageBox2.GetService().ShowS($"Variants uploaded for {uploaded} item(s).", "Variants shared");
        return uploaded;
    }
    #endregion

    #region ========= Branch - Location ===========
    /// <summary>
    /// Adds each branch the server lists that is not yet in _locations by SystemId, as a new
    /// central-sync location named after the branch. Existing entries are left unchanged. Nothing
    /// is saved here; FindBranch saves the branch it needs. The change notification runs only when
    /// the server returned branches.
    /// </summary>
    public static async Task GetBranches(ItemsModel.LocationListModel _locations) {
        var _response = await RestCentralPost("getbranches", new { _type = "Branches" });
        #region ========= Checks ==========
        if (_response == null) return;
        if (!_response.success) return;
        if (_response.branches == null) return;
        if (!_response.branches.Any()) return;
        #endregion
        foreach (var _branch in _response.branches) {
            if (!_locations.locations.Any(x => x.SystemId == _branch.branch_id)) {
                _locations.locations.Add(new ItemsModel.LocationModel() {
                    IsNew = true,
                    Location = _branch.Name,
                    SystemId = _branch.branch_id,
                    locationMore = new ItemsModel.LocationMoreModel() { CentralSync = true },
                });
            }
        }
        _locations.OnActiveLocationsChanged();
    }
    /// <summary>
    /// Reloads the location list, then looks for an active location whose SystemId is the sender's
    /// branch id. When there is none, the user may add it: the server's branch list is fetched into
    /// a fresh list and only the matching branch is saved. Returns null when the user declines or
    /// the server does not list the branch.
    /// </summary>
    private static async Task<ItemsModel.LocationModel?> FindBranch(string _branchId, string _locationName) {
        await ItemsModel._locationList.LocationList();
        var _location = ItemsModel._locationList.ActiveLocations.FirstOrDefault(x => x.SystemId == _branchId);
        if (_location == null) {
            if (await MessageBox2.GetService().ShowMD(
                    _locationName + " is not in your locations list.\nDo you want to add?", "Location not added",
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                var _locationsList = new ItemsModel.LocationListModel();
                await GetBranches(_locationsList);
                _location = _locationsList.ActiveLocations.FirstOrDefault(x => x.SystemId == _branchId);
                if (_location != null)
                    await _location.SaveLocation();
                else return null;
                return _location;
            }
            return null;
        } else
            return _location;
    }
    #endregion

    /// <summary>
    /// Re-read the local item list and return the item whose
    /// <see cref="ItemsMain.moredetails"/>.<c>CentralSyncId</c> matches.
    /// </summary>
    private static async Task<ItemsMain?> ReloadAndFindLocalItemAsync(string centralSyncId) {
        await PelbeVanItemHelper.LoadItems();
        return FindLocalItemByCentralSyncId(centralSyncId);
    }

    /// <summary>
    /// Resolve the local item for a stock-transfer line, accepting the item from the
    /// central log (or inserting a minimal row) when it is not in our items list yet.
    /// </summary>
    private static async Task<ItemsMain?> EnsureItemForStockTransferAsync(
        ItemsModel.StockTransSingle single,
        ItemsModel.stockTransferMore? incoming) {
        var centralSyncId = StripCentralSyncPrefix(
            !string.IsNullOrEmpty(incoming?.CentralSyncId) ? incoming!.CentralSyncId : single?.moredetails?.CentralSyncId);
        var itemName = !string.IsNullOrWhiteSpace(single?.itemname) ? single!.itemname! : "Item";

        if (!string.IsNullOrEmpty(centralSyncId)) {
            var existing = FindLocalItemByCentralSyncId(centralSyncId);
            if (existing != null) return existing;

            var fromCentral = await TryAcceptPendingItemByCentralSyncIdAsync(centralSyncId);
            if (fromCentral != null) return fromCentral;
        }

        return await CreateItemFromStockTransferLineAsync(single, incoming, centralSyncId, itemName);
    }

    /// <summary>
    /// Searches the in-memory items log (exact, case-sensitive id) before the database. An accepted
    /// log only leads to a reload and lookup. A pending or rejected log is accepted through
    /// AcceptItem(log) without asking, and the lookup after the reload decides the result, because
    /// AcceptItem's return value is not used. If another item accept is running, that call returns
    /// false and the lookup may find nothing.
    /// </summary>
    private static async Task<ItemsMain?> TryAcceptPendingItemByCentralSyncIdAsync(string centralSyncId) {
        if (string.IsNullOrEmpty(centralSyncId)) return null;

        var logItem = CentralSyncStatic._centralSync.itemsLog
            .FirstOrDefault(x => x.central_sync_id == centralSyncId);

        if (logItem == null) {
            string query = "SELECT `id`,`status` FROM `centralsyncactivity` WHERE `central_sync_id` = '" +
                           PelbeVanDb.MEs(centralSyncId) + "' AND `central_table` = 'items' ORDER BY `sync_id` DESC LIMIT 1";
            var result = await PelbeVanDb.MySQLSelectTAsync(query, r => new Centralsyncactivity() {
                Id = r.GetInt32("id"),
                Status = DataReaderExtensions.IsDBNull(r, "status") ? "" : r.GetString("status")
            });
            // The database fallback reads only the newest items-table row for the id. No row, or
            // an empty status, gives null.
            if (result.Count == 0 || string.IsNullOrEmpty(result[0].Status)) return null;

            var status = result[0].Status ?? "";
            if (status != "pending" && status != "reject" && status != "accept") return null;

            if (status == "accept")
                return await ReloadAndFindLocalItemAsync(centralSyncId);

            logItem = new CentralSyncActivityLogsItems();
            await logItem.LoadFromDb(result[0].Id?.ToString() ?? "");
        }
        else if (logItem.status == "accept") {
            return await ReloadAndFindLocalItemAsync(centralSyncId);
        }

        if (logItem._pendingItem == null) return null;
        await AcceptItem(logItem);
        return await ReloadAndFindLocalItemAsync(centralSyncId);
    }

    /// <summary>
    /// Build a local item from the incoming transfer line so the transfer can be saved.
    /// </summary>
    private static async Task<ItemsMain?> CreateItemFromStockTransferLineAsync(
        ItemsModel.StockTransSingle single,
        ItemsModel.stockTransferMore? incoming,
        string centralSyncId,
        string itemName) {
        if (single == null) return null;
        if (string.IsNullOrWhiteSpace(itemName) && string.IsNullOrEmpty(centralSyncId)) return null;

        var vat = incoming?.tx ?? 0;
        var bp = incoming?.bp ?? 0;
        var sp = incoming?.sp ?? 0;
        // A zero or negative incoming sp falls back to the incoming unit's SPrice.
        if (sp <= 0) sp = incoming?.UoM?.SPrice ?? 0;

        // Main unit: the line's own item unit when it has no UoM, else the unit the incoming
        // UoM converts from, else NOS.
        var mainUoM = "NOS";
        // SelectedItem still holds the item object that came with the transfer line, because the
        // caller assigns this method's result to it only afterwards. Example: if that item has no
        // UoM and Quantityin "KG", the main unit is KG. If it has UoM rows and one of them
        // converts to the incoming unit BOX, that row's FromUQC becomes the main unit.
        if (single?.SelectedItem != null && single.SelectedItem.moredetails?.isUOM != true
            && !string.IsNullOrWhiteSpace(single.SelectedItem.Quantityin))
            mainUoM = single.SelectedItem.Quantityin;
        else if (incoming?.UoM != null
            && single?.SelectedItem?.moredetails?.UoM != null) {
            var sameUom = single.SelectedItem.moredetails.UoM.FirstOrDefault(
                u => string.Equals(u.ToUQC, incoming.UoM.UoM, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(sameUom?.FromUQC))
                mainUoM = sameUom!.FromUQC!;
        }

        // The incoming unit is secondary when it is flagged IsUoM or converts by more than 1.
        // Example: BOX at 12 makes Quantityin the main unit, and PCS at 1 makes Quantityin PCS.
        bool incomingIsSecondary = incoming?.UoM?.IsUoM == true
            || (incoming?.UoM?.Conv ?? 1) > 1;
        // Quantityin is the item's MAIN unit.
        var quantityIn = incomingIsSecondary
            ? mainUoM
            : (!string.IsNullOrWhiteSpace(incoming?.UoM?.UoM) ? incoming!.UoM!.UoM! : mainUoM);

        // The barcode is the incoming unit's barcode, else the variant code. An empty unit barcode
        // is kept, because only null falls through.
        string barcode = incoming?.UoM?.Barcode ?? incoming?.VCode ?? "";

        var item = new ItemsMain {
            UID = null,
            IsTempUID = true,
            Name = string.IsNullOrWhiteSpace(itemName) ? (barcode.Length > 0 ? barcode : "Synced Item") : itemName.Trim(),
            Quantityin = quantityIn,
            code = barcode ?? "",
            isSale = "1"
        };

        item.VAT = vat;
        item.moredetails.PurchaseTax = vat;
        // PurchaseTaxDiff is set for any VAT that is not within 1e-7 of zero.
        if (Math.Abs(vat) > 1e-7) item.moredetails.PurchaseTaxDiff = true;
        item.BuyingPrice = bp;
        // A selling price of 0 falls back to the buying price.
        item.SellingPrice = sp > 0 ? sp : bp;
        item.cost = bp;
        item.BuyingPriceCtn = bp;
        item.SellingPriceCtn = item.SellingPrice;
        if (!string.IsNullOrEmpty(centralSyncId))
            item.moredetails.CentralSyncId = centralSyncId;
        item.moredetails.AddToCentralSync = true;

        // Carry the source item's UoM rows.
        var sourceUom = single?.SelectedItem?.moredetails?.UoM;
        // Copies of the sender's unit rows are used when there are any. Otherwise a secondary
        // incoming unit gets one row built from it, with the main unit as FromUQC.
        if (sourceUom != null && sourceUom.Any()) {
            foreach (var u in sourceUom)
                item.moredetails.UoM.Add(u.ShallowCopy());
            item.moredetails.HasUOM = true;
        }
        else if (incomingIsSecondary) {
            // No conversion row to mirror — build one from the wire unit.
            if (incoming?.UoM != null) {
                item.moredetails.UoM.Add(new UoMValue {
                    FromUQC = mainUoM,
                    ToUQC = incoming.UoM.UoM!,
                    Convert = incoming.UoM.Conv > 0 ? incoming.UoM.Conv : 1,
                    Price = incoming.UoM.SPrice,
                    BCode = incoming.UoM.Barcode ?? "",
                    VAT = vat
                });
                item.moredetails.HasUOM = true;
            }
        }

        // Mark the item as having variants when the line carries one.
        if (!string.IsNullOrEmpty(incoming?.VCentralSyncId)
            || (incoming?.VIdx ?? 0) != 0
            || !string.IsNullOrEmpty(incoming?.VName)
            || !string.IsNullOrEmpty(incoming?.VCode))
            item.moredetails.Variant.HasVariant = true;

        _ = item.moredetails.itemVariant;

        string uid = await item.SaveToDB(false, false);
        // SaveToDB signals failure with "Failed" or a blank result, and both give null.
        if (string.IsNullOrWhiteSpace(uid) || string.Equals(uid, "Failed", StringComparison.OrdinalIgnoreCase))
            return null;

        if (!string.IsNullOrEmpty(centralSyncId))
            return await ReloadAndFindLocalItemAsync(centralSyncId);

        await PelbeVanItemHelper.LoadItems();
        return ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == uid) ?? item;
    }

    /// <summary>
    /// Used when accepting inter-branch sales. Unlike EnsureItemForStockTransferAsync, it asks
    /// before accepting and creates nothing. An empty id gives null. Otherwise it tries, in order,
    /// the in-memory list, the in-memory items log, and the newest stored row of any table with
    /// this id. A No answer, no row, or an empty status gives null.
    /// </summary>
    private static async Task<ItemsMain?> FindItem(string centralSyncId, string itemName) {
        if (string.IsNullOrEmpty(centralSyncId)) return null;
        #region ========= Not in Items list - check pending logs ==========
        var _itemsMain = FindLocalItemByCentralSyncId(centralSyncId);
        if (_itemsMain != null) return _itemsMain;
        #region ========= Check in Log ==========
        var _logItem = CentralSyncStatic._centralSync.itemsLog.FirstOrDefault(x => x.central_sync_id == centralSyncId);

        if (_logItem != null) {
            if (await MessageBox2.GetService()
                    .ShowMD(itemName + " found in central sync db.\nStatus : " + _logItem.status + ".\nDo you want to add to items list?", "Not in Items list.", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                // AcceptItem's result is not checked; the reload and lookup after it decide what
                // is returned.
                await AcceptItem(_logItem);
                return await ReloadAndFindLocalItemAsync(centralSyncId);
            }
            return null;
        }
        #endregion
        #region ========= Check in centralsyncactivity ==========
        string _query = "SELECT `id`,`status` FROM `centralsyncactivity` WHERE `central_sync_id` = '" + PelbeVanDb.MEs(centralSyncId) + "' ORDER BY `sync_id` DESC LIMIT 1";
        List<Centralsyncactivity> _result = await PelbeVanDb.MySQLSelectTAsync(_query, r => new Centralsyncactivity()
        {
            Id = r.GetInt32("id"),
            Status = DataReaderExtensions.IsDBNull(r, "status") ? "" : r.GetString("status")
        });
        if (_result.Count == 0) return null;
        if (!string.IsNullOrEmpty(_result[0].Status)) {
            if (await MessageBox2.GetService()
                    .ShowMD(itemName + " Found in central sync db.\nStatus : " + _result[0].Status + ".\nDo you want to add to items list?", "Not in Items list.", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                _logItem = new CentralSyncActivityLogsItems();
                await _logItem.LoadFromDb(_result[0].Id?.ToString() ?? "");
                await AcceptItem(_logItem);
                return await ReloadAndFindLocalItemAsync(centralSyncId);
            }
            return null;
        }
        #endregion
        // _itemsMain is still null on this path, so an unmatched id ends with null.
        return _itemsMain;
        #endregion
    }
    #region ========= Stock Transfer ==========

    /// <summary>
    /// Accepts a batch of stock-transfer logs whose stored status is pending or reject. For each
    /// log, the header and its lines take inoutInvert as their inout, an UPDATE log is pointed at
    /// the local transfer with the same shipment id, and lines are resolved onto local items,
    /// variants and units before SaveTransfer runs. A DELETE log disables the local transfer.
    /// Failures are listed, successes are marked accept in one statement, and rack locations are
    /// asked for all accepted lines at the end. Returns true for every run that gets past the
    /// guards.
    /// </summary>
    public static async Task<bool> AcceptStockTransfer(List<CentralSyncActivityLogsStockTransfer> centralSyncActivityLogs) {
        #region ========= Can accept? ==========
        if (_isAcceptStockLoading) return false;
        if (centralSyncActivityLogs == null || !centralSyncActivityLogs.Any()) return false;
        _isAcceptStockLoading = true;
        try {
        #endregion
            // Rows are matched by sync_id, so each given log maps to at most one stored row.
            string query = "SELECT `sync_id`,`status`,`central_sync_id` FROM `centralsyncactivity` WHERE `sync_id` IN (" + string.Join(",", centralSyncActivityLogs.Select(x => $"'{x.sync_id}'")) + ")";

            List<Centralsyncactivity> result = await PelbeVanDb.MySQLSelectTAsync(query, r => new Centralsyncactivity()
            {
                SyncId = r.GetInt32("sync_id"),
                CentralSyncId = r.GetString("central_sync_id"),
                Status = DataReaderExtensions.IsDBNull(r, "status") ? "" : r.GetString("status")
            });
            var _failedItems = new List<string>();
            var _successItems = new List<string>();
            // Rack prompt only after the whole accept run.
            var _acceptedLines = new List<ItemsModel.StockTransSingle>();
            foreach (var activityLog1 in result) {
                if (activityLog1.Status == "pending" || activityLog1.Status == "reject") {
                    var _logItem = centralSyncActivityLogs.FirstOrDefault(x => x.sync_id == activityLog1.SyncId);
                    if (_logItem != null) {
                        #region ========= Check if all items are there in db ==========
                        var _tempStock = _logItem._pendingItem;
                        if (_tempStock == null) {
                            _failedItems.Add(_logItem.central_sync_id);
                            continue;
                        }
                        // The header takes inoutInvert as its inout, and each line below gets the
                        // same value.
                        var _invertedinout = _tempStock.inoutInvert;
                        _tempStock.inout = _invertedinout;
                        if (_logItem.sync_mode == "UPDATE") {
                            // An UPDATE log finds the local transfer through the CentralSyncId in
                            // its moredetails Shipmentx. IsEditing is true only when one is found,
                            // and previous stock is reloaded with that id.
                            _tempStock.TransferID = await PelbeVanDb.MySQLStringAsync("SELECT `RefNo` FROM `moredetails` WHERE COALESCE(`MoreDetails`->>'$.Shipmentx.CentralSyncId','') = '" + PelbeVanDb.MEs(_logItem.central_sync_id) + "';");
                            _tempStock.IsEditing = !string.IsNullOrEmpty(_tempStock.TransferID);
                            await _tempStock.ReloadPreviousStockAvailable(_tempStock.TransferID);
                        }
                        else if (_logItem.sync_mode == "INSERT") {
                            _tempStock.IsEditing = false;
                        }
                        // A DELETE log always goes to the disable branch below. Other logs go
                        // through the save path when they carry lines.
                        if (_logItem.sync_mode != "DELETE" && _logItem._pendingItem.list.Any()) {
                            bool _allAdded = true;
                            
                            // FindBranch may prompt to add the sending branch. Without it, no line
                            // is resolved and the log fails.
                            var _selectedLocation = await FindBranch(_logItem.sincamob_branch_id, _logItem.sincamob_name);
                            if(_selectedLocation == null) {
                                MessageBox2.GetService().Debug("Location not found");
                                _allAdded = false;
							}
							else {
                                foreach (var _single in _tempStock.list) {
                                    _single.inout = _invertedinout;
                                    // Price and tax are read before the item lookup and written
                                    // back after it, and BPrice is recalculated from them with
                                    // ZendeRixHelper.TaxCalc.
                                    var _bprice = _single.moredetails.bp;
                                    var _tax = _single.moredetails.tx;
                                    // A shallow copy of the incoming line details, taken before
                                    // anything is re-pointed, is what variant and unit resolution
                                    // read from.
                                    var _incomingVariant = _single.moredetails.ShallowCopy();
                                    _single.SelectedItem = await EnsureItemForStockTransferAsync(_single, _incomingVariant);

                                    _single.moredetails.tx = _tax;
                                    _single.BPrice = ZendeRixHelper.TaxCalc(_bprice, _tax, true);
                                    _single.moredetails.bp = _bprice;
                                    // A failing line does not stop the others; the transfer is
                                    // just not saved, and its log counts as failed.
                                    if (_single.SelectedItem == null) {
                                        MessageBox2.GetService().Debug("item not found");
                                        _allAdded = false;
                                    } else {
                                        // Resolve the incoming variant onto a variant that really exists here.
                                        await HydrateItemVariantsAsync(_single.SelectedItem);
                                        var variantOk = await ResolveIncomingTransferVariantAsync(_single, _incomingVariant);
                                        if (!variantOk) {
                                            MessageBox2.GetService().Debug(
                                                $"{_single.itemname}: variant '{_incomingVariant.VName}' ({_incomingVariant.VCode}) could not be created on this branch. " +
                                                "Enable 'Accept variants from Central Sync' in Org Rules, or add the variant to the item manually, then retry this transfer.");
                                            _allAdded = false;
                                        } else {
                                            // The item master gets the unit first, then the line's
                                            // own units are merged.
                                            await EnsureIncomingTransferUoMOnItemAsync(_single.SelectedItem, _incomingVariant);
                                            RestoreIncomingTransferUoM(_single, _incomingVariant);
                                        }
                                    }
                                }
							}

                            if (_allAdded) {
                                _tempStock.SelectedLocation = _selectedLocation;
                                // SaveTransfer(false, false) stores the transfer, and only after
                                // that are its lines collected for the rack prompt.
                                if (await _tempStock.SaveTransfer(false, false)) {
                                    _successItems.Add("'" + PelbeVanDb.MEs(_logItem.central_sync_id) + "'");
                                    _acceptedLines.AddRange(_tempStock.list);
                                }
                                else
                                    _failedItems.Add(_logItem.central_sync_id);
                            } else
                                _failedItems.Add(_logItem.central_sync_id);
                        }
                        else if (_logItem.sync_mode == "DELETE") {
                            // The local transfer id is found by its Shipmentx CentralSyncId.
                            // DisableStockTransfer fails on an empty id.
                            string _logTransferId = await PelbeVanDb.MySQLStringAsync("SELECT `RefNo` FROM `moredetails` WHERE COALESCE(`MoreDetails`->>'$.Shipmentx.CentralSyncId','') = '" + PelbeVanDb.MEs(_logItem.central_sync_id) + "';");
                            if (await DisableStockTransfer(_logTransferId))
                                _successItems.Add("'" + PelbeVanDb.MEs(_logItem.central_sync_id) + "'");
                            else
                                _failedItems.Add(_logItem.central_sync_id);
                        }
                        await Task.Delay(1);
                        #endregion
                    }
                }
            }
            #region ========= Show failures ==========
            if (_failedItems.Any()) {
                MessageBox2.GetService().Show("The following stock transfer failed to accept:\n" + string.Join("\n", _failedItems), "Some transfers failed");
            }

            if (_successItems.Any()) {
                // Statuses are written once, after all logs. A log that is neither saved nor
                // failed, such as a non-DELETE log without lines, keeps its status.
                await PelbeVanDb.MySQLWorkAsync("UPDATE `centralsyncactivity` SET `status` = 'accept' WHERE `central_sync_id` IN (" + string.Join(", ", _successItems) + ");");
            }
            // Called even when nothing was accepted, in which case the list is empty.
            await PelbeVanCentralSyncShare.PromptRackLocationsAsync(_acceptedLines);
            return true;
            #endregion
        } finally {
            _isAcceptStockLoading = false;
        }
    }
    /// <summary>
    /// Accepts one stock-transfer log with the same steps as the batch overload, but stops with a
    /// message at the first line that cannot be resolved and reports any exception. When the save
    /// or disable succeeds, every row with the central id becomes accept. After any run past the
    /// status checks, pending logs are reloaded and true is returned, even when the save failed.
    /// </summary>
    public static async Task<bool> AcceptStockTransfer(CentralSyncActivityLogsStockTransfer centralSyncActivityLogs) {
        #region ========= Can accept? ==========
        if (_isAcceptStockLoading) return false;
        _isAcceptStockLoading = true;
        try {
        var _status = await PelbeVanDb.MySQLStringAsync($"SELECT `status` FROM `centralsyncactivity` WHERE `sync_id` = '{centralSyncActivityLogs.sync_id}'");
        if (_status != "pending" && _status != "reject") return false;
        if (centralSyncActivityLogs._pendingItem == null) return false;
        #endregion

        #region ========= Accept now ===========
        bool _success = false;
        string _msgHeader = "";
        var _tempStock = centralSyncActivityLogs._pendingItem;
        var _invertedinout = _tempStock.inoutInvert;
        _tempStock.inout = _invertedinout;
        if (centralSyncActivityLogs.sync_mode == "UPDATE") {
            _tempStock.TransferID = await PelbeVanDb.MySQLStringAsync("SELECT `RefNo` FROM `moredetails` WHERE COALESCE(`MoreDetails`->>'$.Shipmentx.CentralSyncId','') = '" + PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id) + "';");
            _tempStock.IsEditing = !string.IsNullOrEmpty(_tempStock.TransferID);
            await _tempStock.ReloadPreviousStockAvailable(_tempStock.TransferID);
        }
        else if (centralSyncActivityLogs.sync_mode == "INSERT") {
            _tempStock.IsEditing = false;
        }

        if (centralSyncActivityLogs.sync_mode != "DELETE" && centralSyncActivityLogs._pendingItem.list.Any()) {
            bool _allAdded = true;
            
            var _selectedLocation = await FindBranch(centralSyncActivityLogs.sincamob_branch_id, centralSyncActivityLogs.sincamob_name);
            if(_selectedLocation == null) {
                    MessageBox2.GetService().Debug("Location not found");
                    _allAdded = false;
            }
            else {
                foreach (var _single in _tempStock.list) {
                    _single.inout = _invertedinout;
                    var _bprice = _single.moredetails.bp;
                    var _tax = _single.moredetails.tx;
                    var _incomingVariant = _single.moredetails.ShallowCopy();
                    _single.SelectedItem = await EnsureItemForStockTransferAsync(_single, _incomingVariant);
                    // Keep the price and tax as they came off the wire.
                    _single.moredetails.tx = _tax;
                    _single.BPrice = ZendeRixHelper.TaxCalc(_bprice, _tax, true);
                    _single.moredetails.bp = _bprice;
                    if (_single.SelectedItem == null) {
                        MessageBox2.GetService().Debug("item not found");
                        _allAdded = false;
                    } else {
                        await HydrateItemVariantsAsync(_single.SelectedItem);
                        var variantOk = await ResolveIncomingTransferVariantAsync(_single, _incomingVariant);
                        if (!variantOk) {
                            MessageBox2.GetService().Debug(
                                $"{_single.itemname}: variant '{_incomingVariant.VName}' ({_incomingVariant.VCode}) could not be created on this branch. " +
                                "Enable 'Accept variants from Central Sync' in Org Rules, or add the variant to the item manually, then retry this transfer.");
                            _allAdded = false;
                        } else {
                            await EnsureIncomingTransferUoMOnItemAsync(_single.SelectedItem, _incomingVariant);
                            RestoreIncomingTransferUoM(_single, _incomingVariant);
                        }
                    }
                }
			}
            if (!_allAdded) {
                MessageBox2.GetService().Show("Error while saving data.\nPlease try again!", "Failed to add Stock Transfer");
                return false;
            }

            _tempStock.SelectedLocation = _selectedLocation;
            _success = await _tempStock.SaveTransfer(false, false);
        } else if (centralSyncActivityLogs.sync_mode == "DELETE") {
            string _logTransferId = await PelbeVanDb.MySQLStringAsync("SELECT `RefNo` FROM `moredetails` WHERE COALESCE(`MoreDetails`->>'$.Shipmentx.CentralSyncId','') = '" + PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id) + "';");
            _success = await DisableStockTransfer(_logTransferId);
        }

        if (_success) {
            if (await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `centralsyncactivity` SET `status` = 'accept' WHERE `central_sync_id` = '" + PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id) + "'")) {
                centralSyncActivityLogs.status = "accept";
                // inout already holds the inverted value here, so "Out" produces "from" and
                // anything else produces "to".
                var _string = centralSyncActivityLogs._pendingItem.inout == "Out" ? "from" : "to";
                MessageBox2.GetService().ShowS($"Stock transfer {_string} {centralSyncActivityLogs.sincamob_name} accepted!", _msgHeader);
            }
            if (centralSyncActivityLogs.sync_mode != "DELETE")
                await PelbeVanCentralSyncShare.PromptRackLocationsAsync(_tempStock.list);
        }
        await CentralSyncStatic._centralSync.LoadPendingLogs();
        return true;
        #endregion
        } catch (Exception ex) {
            MessageBox2.GetService().ShowE("Could not accept this stock transfer. " + ex.Message, "Stock transfer failed");
            return false;
        } finally {
            _isAcceptStockLoading = false;
        }
    }
    /// <summary>
    /// Rejects only when the stored status is still pending and the log has a pending item, and
    /// then every row with the central id becomes reject. ReloadActivity false lets bulk callers
    /// reload once at the end.
    /// </summary>
    public static async Task RejectStockTransfer(CentralSyncActivityLogsStockTransfer centralSyncActivityLogs, bool ReloadActivity) {
        var _status = await PelbeVanDb.MySQLStringAsync($"SELECT `status` FROM `centralsyncactivity` WHERE `sync_id` = '{centralSyncActivityLogs.sync_id}'");
        if (_status == "pending") {
            if (centralSyncActivityLogs._pendingItem != null) {
                if (await PelbeVanDb.MySQLWorkAsync(
                        "UPDATE `centralsyncactivity` SET `status` = 'reject' WHERE `central_sync_id` = '" + PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id) + "'")) {
                    centralSyncActivityLogs.status = "reject";
                    var _string = centralSyncActivityLogs._pendingItem.inout == "Out" ? "from" : "to";
                    MessageBox2.GetService().ShowN($"Stock transfer {_string} {centralSyncActivityLogs.sincamob_name} rejected!", "Item Rejected");
                }
            }
        }
        if (ReloadActivity)
            await CentralSyncStatic._centralSync.LoadPendingLogs();
    }


    /// <summary>
    /// Works on a copy of the transfer log. Logs are not reloaded when the accept call returns
    /// false, which happens while one is already running or when the list is empty.
    /// </summary>
    public static async void AcceptAllStockTransfer() {
        if (!await AcceptStockTransfer(CentralSyncStatic._centralSync.stockTransferLog.ToList()))
			return;
        await CentralSyncStatic._centralSync.LoadPendingLogs();
    }
    /// <summary>
    /// Rejects each log in turn without reloading, then reloads the pending logs once.
    /// </summary>
    public static async void RejectAllStockTransfer() {
        foreach (var _logItem in CentralSyncStatic._centralSync.stockTransferLog)
            await RejectStockTransfer(_logItem, ReloadActivity: false);
        await CentralSyncStatic._centralSync.LoadPendingLogs();
    }
    #endregion

    #region ========= Stock Transfer - Disable ==========
    /// <summary>
    /// Marks the transfer Disabled, writes a user log entry, and reverses its stock. The transfer
    /// is loaded in edit mode so that PreviousStockAvailable holds its stock rows; each counter is
    /// negated and the rows are applied through UpdateStockAvailable. Returns false for an empty
    /// id, while another disable runs, or when the status update fails.
    /// </summary>
    public static async Task<bool> DisableStockTransfer(string transferid) {
        if (string.IsNullOrEmpty(transferid)) {
            MessageBox2.GetService().Debug("Transfer ID is null or empty");
            return false;
        }
        if (_isLoading) return false;
        _isLoading = true;
        try {
            #region ========= Fetch details ==========
            StockTransferVM _vmDisable = new StockTransferVM();
            _vmDisable.TransferID = transferid;
            _vmDisable.IsEditing = true;
            await _vmDisable.LoadStockTransfer(transferid);
            #endregion
            #region ========= Update status ==========
            string _rawQuery = "UPDATE `stocktransfer` SET `status`='Disabled' WHERE `transferid`='" + PelbeVanDb.MEs(transferid) + "';";

            if (await PelbeVanDb.MySQLWorkAsync(_rawQuery)) {
                await PelbeVanItemHelper.InsertUserLogs(transferid, _vmDisable.TotalTransferPrice, "Stock Transfer", "stocktransfer", "Disable", true, "");
                // All is used as a loop here; the lambda returns true, so every row is visited.
                // Zero counters stay 0 instead of becoming negative zero. Example: Stock_in 5 and
                // Stock_out 0 become -5 and 0.
                _vmDisable.PreviousStockAvailable.All(x => {
                    x.Stock_in = x.Stock_in != 0 ? x.Stock_in * -1 : 0;
                    x.Stock_out = x.Stock_out != 0 ? x.Stock_out * -1 : 0;
                    x.Stock_in_hold = x.Stock_in_hold != 0 ? x.Stock_in_hold * -1 : 0;
                    x.Stock_out_hold = x.Stock_out_hold != 0 ? x.Stock_out_hold * -1 : 0;
                    return true;
                });
                await PelbeVanItemHelper.UpdateStockAvailable(_vmDisable.PreviousStockAvailable);
                return true;
            } else {
                MessageBox2.GetService().Debug("Failed to disable stock transfer " + transferid);
                return false;
            }
            #endregion
        } finally {
            _isLoading = false;
        }
    }
    #endregion
    #region ========= Central Stock ==========
    /// <summary>
    /// async void, so errors are only logged. Each row gets the item's central id, the location
    /// name for its Loc_id and the variant name for its Variant_id. Rows whose item is unknown or
    /// has no central id get no id and are not sent. Sync off or a missing branch id returns
    /// quietly.
    /// </summary>
    public static async void UpdateCentralStock(List<StockAvailableModel> stockUpdate) {
        try {
            if (!CentralSyncStatic._centralSync.IsEnabled) return;
            if (string.IsNullOrEmpty(PelbevanPref._orgRules.CentralSyncBranchId)) return;

            // All is used as a loop with a lambda that returns true every time, so each row is
            // visited.
            stockUpdate.All(x => {
                var _uid = x.UID;
                if (string.IsNullOrEmpty(_uid)) return true;

                // Find the item in the local item list by UID
                var _item = ItemsModel._itemList.ItemList.FirstOrDefault(y => y.uidx == _uid);
                if (_item == null) return true;
                if (string.IsNullOrEmpty(_item.moredetails.CentralSyncId)) return true;

                x.CentralSyncId = _item.moredetails.CentralSyncId;
                if (!string.IsNullOrEmpty(x.Loc_id))
                    x.CSLocation = ItemsModel._locationList.locations.FirstOrDefault(y => y.LocId == x.Loc_id)?.Location ?? "";
                // The variant name comes from the first search-list entry whose VIdx, as text,
                // equals Variant_id.
                if (!string.IsNullOrEmpty(x.Variant_id))
                    x.CSVariant = ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.IsVariant && y.Variant.VIdx.ToString() == x.Variant_id)?.Variant?.VName ?? "";

                return true;
            });
            await RestCentralPost(
                "addbranchstockavailable",
                new {
                    _list = stockUpdate.Where(x => !string.IsNullOrEmpty(x.CentralSyncId))
                }
            );
        } catch (Exception ex) {
            MessageBox2.GetService().Debug(ex.Message, nameof(UpdateCentralStock));
        }
    }

    /// <summary>
    /// Optionally rebuilds local stock first. It then reads the whole stock_available table, turns
    /// NULLs into "" or 0, adds the same central ids and names as UpdateCentralStock, and posts the
    /// rows that have a central id to the reset endpoint. An empty table posts nothing.
    /// </summary>
    public static async void ResetCentralStock(bool ResetLocalStock) {
        try {
            if (!CentralSyncStatic._centralSync.IsEnabled) return;
            if (string.IsNullOrEmpty(PelbevanPref._orgRules.CentralSyncBranchId)) return;

            if (ResetLocalStock) {
                LargeQueryModel _largeQueryModel = new LargeQueryModel();
                await _largeQueryModel.ReloadStockAvailable(true);
            }

            List<StockAvailableModel> stockAvailables = new List<StockAvailableModel>();

            var _resultSelect = await PelbeVanDb.MySQLSelectTAsync("SELECT uid, loc_id, variant_id, batch_id, stock_in, stock_out, stock_in_hold, stock_out_hold FROM stock_available;", reader => {
                return new StockAvailable() {
                    Uid = reader.GetString("uid"),
                    LocId = reader.GetString("loc_id"),
                    VariantId = DataReaderExtensions.IsDBNull(reader, "variant_id") ? "" : reader.GetString("variant_id"),
                    BatchId = DataReaderExtensions.IsDBNull(reader, "batch_id") ? "" : reader.GetString("batch_id"),
                    StockIn = DataReaderExtensions.IsDBNull(reader, "stock_in") ? (double?)null : reader.GetDouble("stock_in"),
                    StockOut = DataReaderExtensions.IsDBNull(reader, "stock_out") ? (double?)null : reader.GetDouble("stock_out"),
                    StockInHold = DataReaderExtensions.IsDBNull(reader, "stock_in_hold") ? (double?)null : reader.GetDouble("stock_in_hold"),
                    StockOutHold = DataReaderExtensions.IsDBNull(reader, "stock_out_hold") ? (double?)null : reader.GetDouble("stock_out_hold")
                };
            });

            if (!_resultSelect.Any()) return;

            // Build StockAvailableModel rows from the table data
            foreach (var item in _resultSelect) {
                stockAvailables.Add(new StockAvailableModel {
                    UID = item.Uid,
                    Loc_id = item.LocId,
                    Variant_id = item.VariantId,
                    Batch_id = item.BatchId,
                    Stock_in = item.StockIn ?? 0,
                    Stock_out = item.StockOut ?? 0,
                    Stock_in_hold = item.StockInHold ?? 0,
                    Stock_out_hold = item.StockOutHold ?? 0,
                });
            }

            stockAvailables.All(x => {
                var _uid = x.UID;
                if (string.IsNullOrEmpty(_uid)) return true;

                // Find the item in the local item list by UID
                var _item = ItemsModel._itemList.ItemList.FirstOrDefault(y => y.uidx == _uid);
                if (_item == null) return true;
                if (string.IsNullOrEmpty(_item.moredetails.CentralSyncId)) return true;

                x.CentralSyncId = _item.moredetails.CentralSyncId;
                if (!string.IsNullOrEmpty(x.Loc_id))
                    x.CSLocation = ItemsModel._locationList.locations.FirstOrDefault(y => y.LocId == x.Loc_id)?.Location ?? "";
                if (!string.IsNullOrEmpty(x.Variant_id))
                    x.CSVariant = ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.IsVariant && y.Variant.VIdx.ToString() == x.Variant_id)?.Variant?.VName ?? "";

                return true;
            });
            await RestCentralPost(
                "resetbranchstockavailable",
                new {
                    _list = stockAvailables.Where(x => !string.IsNullOrEmpty(x.CentralSyncId))
                }
            );
        } catch (Exception ex) {
            MessageBox2.GetService().Debug(ex.Message, nameof(ResetCentralStock));
        }
    }

    /// <summary>
    /// Finds transfers with a non-empty locref whose moredetails has no Shipmentx CentralSyncId, or
    /// that have no matching moredetails row. The GROUP BY keeps one row per transfer id. Each
    /// transfer is loaded and saved again through SaveTransfer(false, true), one at a time as the
    /// ids stream in.
    /// </summary>
    public static async void UploadRemaingStockTrasfer() {
        string rawQuery = "SELECT `transferid` FROM ( SELECT s.`transferid`, s.`locref`, m.`MoreDetails` FROM `stocktransfer` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo` = s.`transferid` AND m.`Table` = 'stocktransfer' AND m.`mode` = 'StockTransfer' GROUP BY s.`transferid`)x WHERE COALESCE(x.`MoreDetails`->>'$.Shipmentx.CentralSyncId', '') = '' AND `locref` != '';";
        await foreach (var id in PelbeVanDb.MySQLStreamAsync(rawQuery, r => r.IsDBNull("transferid") ? null : r.GetString("transferid"))) {
			if (string.IsNullOrWhiteSpace(id)) continue;
            var _vmDisable = new StockTransferVM();
            await _vmDisable.LoadStockTransfer(id!);
            await _vmDisable.SaveTransfer(false, true);
        }
    }
    /// <summary>
    /// Reloads locations, then stores the server's reply in the central sync view model's
    /// _response, with IsLoading set around the call.
    /// </summary>
    public static async Task SearchCentralStock(string _CentralSyncId) {
        #region ========= Load Location ==========
        await ItemsModel._locationList.LocationList();
        #endregion
        #region ========= Search Central Stock ==========
        CentralSyncStatic._centralSync.IsLoading = true;
        CentralSyncStatic._centralSync._response = await PelbeVanCentralSyncHelper.RestCentralPost(
                "getbranchstockavailable",
                new {
                    _CentralSyncId = _CentralSyncId
                }
            );
        CentralSyncStatic._centralSync.IsLoading = false;
        #endregion
    }
    #endregion
    #region ========= Inter Branch Sale - InterBranchPurchases ==========
    /// <summary>
    /// Posts an inter-branch sale to the branch in CentralBranchId and returns the central id to
    /// keep. While another call runs, or when the summary is not InterBranch or has no target
    /// branch, the current id is returned unchanged. INSERT is used only for a new sale without an
    /// id. On success the returned id is stored in the summary's MoreDetails, which is written back
    /// to its moredetails row; on failure nothing is written and the old id is returned.
    /// </summary>
    public static async Task<string> AddInterBranchSale(InvCentralSyncSummary invCentralSyncSummary) {
        if (_isAcceptInterBranchLoading) return invCentralSyncSummary.MoreDetails.Shipmentx.CentralSyncId!;
        _isAcceptInterBranchLoading = true;
        #region ========= Checks ==========
        if (invCentralSyncSummary.mode != BillMode.InterBranch) {
            _isAcceptInterBranchLoading = false;
            return invCentralSyncSummary.MoreDetails.Shipmentx.CentralSyncId!;
        }

        if (string.IsNullOrEmpty(invCentralSyncSummary.CentralBranchId)) {
            _isAcceptInterBranchLoading = false;
            return invCentralSyncSummary.MoreDetails.Shipmentx.CentralSyncId!;
        }
        #endregion

        string _toBranch = invCentralSyncSummary.CentralBranchId;

        string _mode = "INSERT";
        if (invCentralSyncSummary.IsUpdate || !string.IsNullOrEmpty(invCentralSyncSummary.MoreDetails.Shipmentx.CentralSyncId)) {
            _mode = "UPDATE";
        }
        #region ========= Add -> InvensAdd post ===========
        CentralSyncResponseModel? _response = null;
        if (_mode == "INSERT") {
            _response = await PelbeVanCentralSyncHelper.RestCentralPost("addinterbranch", new {
                _item = invCentralSyncSummary,
                syncMode = _mode,
                toBranch = _toBranch
            });

        } else if (_mode == "UPDATE") {
            _response = await PelbeVanCentralSyncHelper.RestCentralPost("addinterbranch", new {
                _item = invCentralSyncSummary,
                syncMode = _mode,
                toBranch = _toBranch,
                centralSyncId = invCentralSyncSummary.MoreDetails.Shipmentx.CentralSyncId
            });
        }
        // AddToCentralSync is set on the in-memory summary whatever the reply is. It reaches the
        // database only through the update below, which runs on success.
        invCentralSyncSummary.MoreDetails.Shipmentx.AddToCentralSync = true;
        string _centralSync_id = invCentralSyncSummary.MoreDetails.Shipmentx.CentralSyncId!;

        #endregion
        if (_response == null) {
            _isAcceptInterBranchLoading = false;
            return _centralSync_id;
        }
        if (!_response.success) {
            _isAcceptInterBranchLoading = false;
            return _centralSync_id;
        }
        if (!string.IsNullOrEmpty(_response.centralSyncId))
            _centralSync_id = _response.centralSyncId;

        invCentralSyncSummary.MoreDetails.Shipmentx.CentralSyncId = _centralSync_id;
        string json = JsonConvert.SerializeObject(invCentralSyncSummary.MoreDetails, ZendeRixHelper.JsonSettings);
        // The row is found by table, invoice number and mode.
        await PelbeVanDb.MySQLWorkAsync($"UPDATE `moredetails` SET `MoreDetails` ='{PelbeVanDb.MEs(json)}'  WHERE `Table`='{invCentralSyncSummary.table}' and `RefNo`='{PelbeVanDb.MEs(invCentralSyncSummary.invoiceno)}' and `mode`='{invCentralSyncSummary.mode}' ");

        _isAcceptInterBranchLoading = false;
        return _centralSync_id;
    }

    /// <summary>
    /// Resolves a sale line's variant onto a local variant for the receiving purchase:
    /// a matching local variant is used, otherwise one is minted (gated by
    /// CentralSyncAcceptVariants). Sale variants carry the line's price and quantity.
    /// Returns null when the line carries no variant or none could be resolved.
    /// </summary>
    private static async Task<InvetoryModel.ItemVariant?> BuildIncomingSaleVariantAsync(
        ItemsMain? item, InvoiceData line) {
        var incoming = line?.moreDetails;
        if (item == null || incoming == null) return null;
        if (string.IsNullOrWhiteSpace(incoming.VName) && string.IsNullOrWhiteSpace(incoming.VCode)) return null;

        await HydrateItemVariantsAsync(item);

        var localMatch = MatchVariant(
            item.moredetails?.itemVariant?.Variants,
            incoming.VCentralSyncId, incoming.VCode, incoming.VType, incoming.VName);

        if (localMatch == null) {
            // Mint, gated by the same rule as stock-transfer acceptance.
            localMatch = await AddMissingVariantAsync(item,
                incoming.VCentralSyncId, incoming.VType, incoming.VName, incoming.VCode,
                incoming.SingleCode, incoming.MultiCode, line!.price);
        }

        if (localMatch == null) return null;

        var incomingVariant = new InvetoryModel.ItemVariant { IsInventoryAdd = true };
        var resolved = new InvetoryModel.PurchaseVariants {
            idx = localMatch.idx,
            CentralSyncId = localMatch.CentralSyncId ?? incoming.VCentralSyncId ?? "",
            Type = localMatch.Type ?? incoming.VType ?? "",
            Name = localMatch.Name ?? incoming.VName ?? "",
            Code = localMatch.Code ?? "",
            SingleCode = localMatch.SingleCode,
            MultiCode = localMatch.MultiCode,
            Price = line!.price,
            Qty = line.qty
        };
        if (resolved.MultiCode) {
            foreach (var code in incoming.VCodeList ?? new List<string>()) {
                if (!string.IsNullOrWhiteSpace(code))
                    resolved.CodeList?.Add(new InvetoryModel.PurchaseVariants.VariantCode { Code = code });
            }
            // A multi-code variant with no codes cannot be satisfied; treat it as single-code.
            if (resolved.CodeList == null || !resolved.CodeList.Any()) {
                resolved.MultiCode = false;
                resolved.SingleCode = true;
            }
        }
        incomingVariant.Variants.Add(resolved);
        return incomingVariant;
    }

    /// <summary>
    /// Accept an inter branch sale as a receiving purchase from the sending branch.
    /// Only one accept per sync id runs at a time.
    /// </summary>
    public static async Task<bool> AcceptInterBranchSale(CentralSyncActivityLogsInterBranchSale centralSyncActivityLogs, bool ReloadActivity) {
        if (!_acceptingInterBranch.Add(centralSyncActivityLogs.sync_id))
            return false;
        try {
            return await AcceptInterBranchSaleCore(centralSyncActivityLogs, ReloadActivity);
        } finally {
            _acceptingInterBranch.Remove(centralSyncActivityLogs.sync_id);
        }
    }

    /// <summary>
    /// Only INSERT logs are processed. The sending branch must be found or added, and each sale
    /// line is mapped to a local item through FindItem (which may prompt) and added as a purchase
    /// line, with its variant when it has one. If any line fails, no purchase is saved. The header
    /// takes the sale's invoice number, date, shipment and payment details, uses the branch
    /// location as supplier, and is saved as an inter-branch purchase.
    /// </summary>
    private static async Task<bool> AcceptInterBranchSaleCore(CentralSyncActivityLogsInterBranchSale centralSyncActivityLogs, bool ReloadActivity) {
        #region ========= Can accept? ==========
        if (centralSyncActivityLogs._pendingItem == null) return false;
        if (!centralSyncActivityLogs._pendingItem.sales_items.Any()) return false;
        var _status = await PelbeVanDb.MySQLStringAsync($"SELECT `status` FROM `centralsyncactivity` WHERE `sync_id` = '{centralSyncActivityLogs.sync_id}'");
        if (_status != "pending" && _status != "reject") return false;
        #endregion

        if (centralSyncActivityLogs._pendingItem != null) {
            bool _success = false;
            string _msgHeader = "";
            if (centralSyncActivityLogs.sync_mode == "INSERT" && centralSyncActivityLogs._pendingItem.sales_items.Any()) {
                bool _allAdded = true;
                var _selectedLocation = await FindBranch(centralSyncActivityLogs.sincamob_branch_id, centralSyncActivityLogs.sincamob_name);
                var _tempInventory = new InventoryVM();
                if (_selectedLocation == null) {
                    MessageBox2.GetService().Debug("Location not found");
                    _allAdded = false;
                    return false;
                }
                foreach (var _single in centralSyncActivityLogs._pendingItem.sales_items) {
                    // tempData is reused for every line; its values are set and AddData(true) is
                    // called once per line.
                    _tempInventory.tempData.Item = await FindItem(_single.moreDetails.CentralSyncId, _single.Name);
                    if (_tempInventory.tempData.Item == null) {
                        MessageBox2.GetService().Debug("item not found");
                        _allAdded = false;
                    } else {
                        _tempInventory.tempData.PurchaseTaxIncl = false;
                        _tempInventory.tempData.MainUoMString = _single.qtyin.UoM;
                        _tempInventory.tempData.InvDataMore.UnitOfMain = new() {
                            ToUQC = _single.qtyin.UoM,
                            Convert = _single.qtyin.Conv
                        };
                        _tempInventory.tempData.PurchaseAmt = _single.price;
                        _tempInventory.tempData.DiscountAmt = _single.DiscountAmount;
                        _tempInventory.tempData.PurchaseQty = _single.qty;
                        _tempInventory.tempData.PurchaseTax = _single.TotalTaxPercent;

                        // Re-attach the sale line's variant when it has one, so the received
                        // stock lands on the matching local variant.
                        var _incomingVariant = await BuildIncomingSaleVariantAsync(_tempInventory.tempData.Item, _single);
                        if (_incomingVariant != null) {
                            _tempInventory.tempData.itemVariant = _incomingVariant;
                            // BuildIncomingSaleVariantAsync returns exactly one variant, so index
                            // 0 is the resolved one.
                            _tempInventory.tempData.InvDataMore.VIdx = _incomingVariant.Variants[0].idx;
                            _tempInventory.tempData.InvDataMore.VName = _incomingVariant.Variants[0].Name ?? "";
                            _tempInventory.tempData.InvDataMore.VCode = _incomingVariant.Variants[0].Code ?? "";
                            _tempInventory.tempData.InvDataMore.VType = _incomingVariant.Variants[0].Type ?? "";
                            _tempInventory.tempData.InvDataMore.SingleCode = _incomingVariant.Variants[0].SingleCode;
                            _tempInventory.tempData.InvDataMore.MultiCode = _incomingVariant.Variants[0].MultiCode;
                        }

                        await _tempInventory.AddData(true);
                    }
                }
                if (!_allAdded) {
                    MessageBox2.GetService().Show("Error while saving data.\nPlease try again!", "Failed to add Stock Transfer");
                    return false;
                }
                _tempInventory.invMore.BillNo = centralSyncActivityLogs._pendingItem.invoiceno;
                _tempInventory.invMore.PDate = centralSyncActivityLogs._pendingItem.date;
                _tempInventory.invMore.Shipment = centralSyncActivityLogs._pendingItem.MoreDetails.Shipmentx.ShipmentCharge;
                // Carry the sender's ccc onto both invMore and PayX.
                _tempInventory.invMore.ccc = centralSyncActivityLogs._pendingItem.MoreDetails.PayX.ccc;
                _tempInventory.invMore.PayX = centralSyncActivityLogs._pendingItem.MoreDetails.PayX.ShallowCopy();
                _tempInventory.SupplierX = new() {
                    SupplierId = _selectedLocation.Id,
                    Supplier = _selectedLocation.Location
                };
                // The branch location's id is both the supplier and the payee.
                _tempInventory.invMore.PayX.Payee = _selectedLocation.Id;
                _tempInventory.invMore.ShipmentX = centralSyncActivityLogs._pendingItem.MoreDetails.Shipmentx.ShallowCopy();
                _tempInventory._purchaseMode = PurchaseMode.InterBranchPurchase;
                _success = await _tempInventory.SaveInventory(false);
            }
            if (_success) {
                if (await PelbeVanDb.MySQLWorkAsync(
                        "UPDATE `centralsyncactivity` SET `status` = 'accept' WHERE `central_sync_id` = '" + PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id) + "'")) {
                    centralSyncActivityLogs.status = "accept";
                    MessageBox2.GetService().ShowS("Inter Branch Sale from " + centralSyncActivityLogs.sincamob_name + " accepted!", _msgHeader);
                }
            }
            if (ReloadActivity) await CentralSyncStatic._centralSync.LoadPendingLogs();

            // Non-INSERT logs change nothing but return true. Example: an UPDATE log returns true
            // with no save and no status change, so AcceptAllIntraBranchSales moves on, while a
            // failed INSERT returns false.
            return _success || centralSyncActivityLogs.sync_mode != "INSERT";
        }
        return false;
    }
    /// <summary>
    /// Follows the same rules as RejectStockTransfer: stored status pending, a pending item
    /// present, and every row with the central id becomes reject.
    /// </summary>
    public static async Task RejectInterBranchSale(CentralSyncActivityLogsInterBranchSale centralSyncActivityLogs, bool ReloadActivity) {
        var _status = await PelbeVanDb.MySQLStringAsync($"SELECT `status` FROM `centralsyncactivity` WHERE `sync_id` = '{centralSyncActivityLogs.sync_id}'");
        if (_status == "pending") {
            if (centralSyncActivityLogs._pendingItem != null) {
                if (await PelbeVanDb.MySQLWorkAsync(
                        "UPDATE `centralsyncactivity` SET `status` = 'reject' WHERE `central_sync_id` = '" + PelbeVanDb.MEs(centralSyncActivityLogs.central_sync_id) + "'")) {
                    centralSyncActivityLogs.status = "reject";
                    MessageBox2.GetService().ShowN("Inter Branch Sale from " + centralSyncActivityLogs.sincamob_name + " rejected!", "Sales Rejected");
                }
            }
        }
        if (ReloadActivity) await CentralSyncStatic._centralSync.LoadPendingLogs();
    }
    /// <summary>
    /// Rejects each log without reloading, then reloads once.
    /// </summary>
    public static async void RejectAllIntraBranchSales() {
        foreach (var _logItem in CentralSyncStatic._centralSync.InterBranchSaleLog)
            await RejectInterBranchSale(_logItem, ReloadActivity: false);
        await CentralSyncStatic._centralSync.LoadPendingLogs();
    }
    /// <summary>
    /// Stops at the first log that returns false: a failed INSERT, a log already being accepted, or
    /// one whose stored status is already accept. Pending logs are reloaded in every case.
    /// </summary>
    public static async void AcceptAllIntraBranchSales() {
        foreach (var _logItem in CentralSyncStatic._centralSync.InterBranchSaleLog) {
            if (!await AcceptInterBranchSale(_logItem, ReloadActivity: false))
                break;
        }
        await CentralSyncStatic._centralSync.LoadPendingLogs();
    }
    #endregion


        /// <summary>
        /// True when any of four identities of this installation matches the log's sender: the
        /// runtime id (when non-zero), the runtime name, the org rule's CentralSyncBranchId, or the
        /// runtime branch_id, all compared without case. Null arguments never match a configured
        /// value. Example: a log with branch id "B2" counts as outgoing when either configured
        /// branch id is "b2", even if the id and name differ.
        /// </summary>
        public static bool IsOutgoingFromThisBranch(string sincamobId, string sincamobName, string sincamobBranchId)
        {
            var info = PelbevanPref._runtime?._pelbevanVersionFileData;

            if (info != null && info.id != 0)
            {
                if (string.Equals(sincamobId, info.id.ToString(), StringComparison.OrdinalIgnoreCase)) return true;
            }

            if (info != null && !string.IsNullOrWhiteSpace(info.Name))
            {
                if (string.Equals(sincamobName, info.Name, StringComparison.OrdinalIgnoreCase)) return true;
            }

            var branchId = PelbevanPref._orgRules?.CentralSyncBranchId ?? "";
            if (!string.IsNullOrWhiteSpace(branchId))
            {
                if (string.Equals(sincamobBranchId, branchId, StringComparison.OrdinalIgnoreCase)) return true;
            }

            if (info != null && !string.IsNullOrWhiteSpace(info.branch_id))
            {
                if (string.Equals(sincamobBranchId, info.branch_id, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }


        /// <summary>
        /// A null log passes nulls, which match nothing, so the result is false.
        /// </summary>
        public static bool IsOutgoingFromThisBranch(CentralSyncActivityLogs? log)
        {
            return IsOutgoingFromThisBranch(log?.sincamob_id, log?.sincamob_name, log?.sincamob_branch_id);
        }


        /// <summary>
        /// Builds the SQL form of the same four tests, joined with OR and limited to the items and
        /// stocktransfer tables. Example: id 5 and org branch id B2 give `central_table` IN
        /// ('items','stocktransfer') AND (`sincamob_id` = '5' OR `sincamob_branch_id` = 'B2'), with
        /// each value passed through PelbeVanDb.MEs. With no identity configured it returns "",
        /// which the caller has to handle.
        /// </summary>
        public static string BuildOutgoingItemsAndStockTransferSqlWhere()
        {
            var info = PelbevanPref._runtime?._pelbevanVersionFileData;
            var filters = new List<string>();

            if (info != null && info.id != 0)
            {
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

            if (info != null && !string.IsNullOrWhiteSpace(info.branch_id))
            {
                filters.Add($"`sincamob_branch_id` = '{PelbeVanDb.MEs(info.branch_id)}'");
            }

            if (!filters.Any())
            {
                return "";
            }

            return $"`central_table` IN ('items','stocktransfer') AND ({string.Join(" OR ", filters)})";
        }


        /// <summary>
        /// Batch accept without progress reporting; a call with only the list selects this
        /// overload. It saves each pending or rejected log's item as it arrived: no ApplyOnAccept,
        /// no variant handling and no de-duplication by central id. Items found by central id are
        /// updated under their UID, and others are inserted. Statuses are written in one statement
        /// at the end, all failures are listed, and the result is true when any item succeeded.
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
                    if (_row.Status != "pending" && _row.Status != "reject")
                    {
                        continue;
                    }

                    // Logs are matched to rows by sync_id, with a linear search for each row.
                    var _logItem = centralSyncActivityLogs.FirstOrDefault(x => x.sync_id == _row.SyncId);
                    if (_logItem == null || _logItem._pendingItem == null)
                    {
                        continue;
                    }

                    var _existingLocal = FindLocalItemByCentralSyncId(_logItem.central_sync_id);
                    // The changes are made on the log's own pending item, so the log object keeps
                    // the new id and UID.
                    _logItem._pendingItem.moredetails.CentralSyncId = _logItem.central_sync_id;
                    _logItem._pendingItem.UID = null;
                    if (_existingLocal == null)
                    {
                        var _addItem = _logItem._pendingItem;
                        _addItem.UID = null;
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
                    // Yields between rows, before the next item is saved.
                    await Task.Delay(1);
                }

                if (_addFailed.Any())
                {
                    MessageBox2.GetService().Show("The following items failed to accept:\n" + string.Join("\n", _addFailed), "Some items failed");
                }

                if (_addSuccess.Any())
                {
                    await PelbeVanDb.MySQLWorkAsync($"UPDATE `centralsyncactivity` SET `status` = 'accept' WHERE `central_sync_id` IN ({string.Join(", ", _addSuccess)});");
                }

                return _addSuccess.Any();
            }
            finally
            {
                IsAcceptItemLoading = false;
            }
        }


}
