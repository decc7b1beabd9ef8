using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        public static async Task LoadJobCardItemsAsync(InvoiceMainDatas _InvoiceDtx, string jobName = "", string id = "")
        {
            string strNew = "";
            if (!string.IsNullOrEmpty(id))
                strNew = await PelbeVanDb.MySQLStringAsync($"SELECT s.moredetails FROM pelbevan_pref s WHERE s.mode='jobcard' and s.id='{MySqlConnector.MySqlHelper.EscapeString(id)}'", "");
            else if (id == "" && !string.IsNullOrEmpty(jobName))
            {
                strNew = await PelbeVanDb.MySQLStringAsync($"SELECT s.moredetails FROM pelbevan_pref s WHERE s.mode='jobcard' and COALESCE(s.moredetails->>'$.jobcardtype','')='{MySqlConnector.MySqlHelper.EscapeString(jobName)}'", "");
                // Loading by name needs a second query for the id, matching the same jobcardtype
                // as the details query.
                id = await PelbeVanDb.MySQLStringAsync($"SELECT s.id FROM pelbevan_pref s WHERE s.mode='jobcard' and COALESCE(s.moredetails->>'$.jobcardtype','')='{MySqlConnector.MySqlHelper.EscapeString(jobName)}'", "");
            }

            if (ZendeRixHelper.IsValidJson(strNew))
            {
                // Capture prior values by UniqueID / Head so they can fill blank fields after reload.
                Dictionary<string, string> prevByUniqueID = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, string> prevByHead = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (_InvoiceDtx._jobCard?.JobCardMd?.Data != null)
                {
                    foreach (var f in _InvoiceDtx._jobCard.JobCardMd.Data)
                    {
                        // Blank values are never recorded, so they can never fill anything. If two
                        // fields share a UniqueID or Head, the later non-blank value wins.
                        if (string.IsNullOrWhiteSpace(f.val)) continue;
                        if (!string.IsNullOrWhiteSpace(f.UniqueID)) prevByUniqueID[f.UniqueID] = f.val;
                        if (!string.IsNullOrWhiteSpace(f.Head)) prevByHead[f.Head] = f.val;
                    }
                }

                var _idx = _InvoiceDtx._jobCard.idx;
                var _jobcardtype = _InvoiceDtx._jobCard?.JobCardMd?.jobcardtype ?? "";
                var _formatEst  = _InvoiceDtx._jobCard?.JobCardMd?.PrintFormatEst  ?? "";
                var _formatOrd  = _InvoiceDtx._jobCard?.JobCardMd?.PrintFormatOrder ?? "";
                var _formatSale = _InvoiceDtx._jobCard?.JobCardMd?.PrintFormatSale ?? "";

                // Deserializing replaces JobCardMd entirely, so entered values, the print-format
                // choices and idx must all be read before this line.
                _InvoiceDtx._jobCard.JobCardMd = Newtonsoft.Json.JsonConvert.DeserializeObject<jobcardtyp>(strNew);
                var parsedJobCard = _InvoiceDtx._jobCard.JobCardMd;
                parsedJobCard?.LoadPrintFormats(parsedJobCard);
                // Saved print formats are reapplied only when the reloaded template has the same
                // jobcardtype (case-insensitive). A different template keeps the defaults set by
                // LoadPrintFormats.
                if (parsedJobCard != null &&
                    !string.IsNullOrWhiteSpace(_jobcardtype) &&
                    string.Equals(_jobcardtype, parsedJobCard.jobcardtype, StringComparison.OrdinalIgnoreCase))
                {
                    parsedJobCard.SelectPrintFormat(BillFormatHelper.JobCardFormatKind.Estimate, _formatEst);
                    parsedJobCard.SelectPrintFormat(BillFormatHelper.JobCardFormatKind.Order, _formatOrd);
                    parsedJobCard.SelectPrintFormat(BillFormatHelper.JobCardFormatKind.Sale, _formatSale);
                }
                // An existing idx is kept. The looked-up id is used only when the card had none.
                if (string.IsNullOrWhiteSpace(_idx))
                    _InvoiceDtx._jobCard.idx = id;
                else
                    _InvoiceDtx._jobCard.idx = _idx;

                // Backfill blank values from prior selections
                if (_InvoiceDtx._jobCard.JobCardMd?.Data != null)
                {
                    foreach (var f in _InvoiceDtx._jobCard.JobCardMd.Data)
                    {
                        // Template values win. Only blank fields are filled, and a UniqueID match
                        // takes precedence over a Head match.
                        if (!string.IsNullOrWhiteSpace(f.val)) continue;
                        string prev;
                        if (!string.IsNullOrWhiteSpace(f.UniqueID) && prevByUniqueID.TryGetValue(f.UniqueID, out prev))
                            f.val = prev;
                        else if (!string.IsNullOrWhiteSpace(f.Head) && prevByHead.TryGetValue(f.Head, out prev))
                            f.val = prev;
                    }
                }

                // Populate ListitemsIgnore for every Database-type field.
                var dbFields = _InvoiceDtx._jobCard.JobCardMd.Data
                    .Where(x => !string.IsNullOrEmpty(x.dbdatas) && string.Equals(x.datafrom, "Database", StringComparison.OrdinalIgnoreCase));
                foreach (var f in dbFields)
                {
                    if (string.Equals(f.dbdatas, "Supplier", StringComparison.OrdinalIgnoreCase))
                    {
                        f.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("SupplierId", "Supplier", "supplier");
                    }
                    else if (string.Equals(f.dbdatas, "Customer", StringComparison.OrdinalIgnoreCase))
                    {
                        f.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("id", "Name", "customer");
                    }
                    else if (string.Equals(f.dbdatas, "Staff", StringComparison.OrdinalIgnoreCase))
                    {
                        f.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("idstaff_register", "fname_staff", "staff_register");
                    }
                }

                // Restore the staff combo and the selected options of all fields.
                RestoreStaffComboFromAgent(_InvoiceDtx);
                // This runs after the Database fields' lists are loaded above, so those lists are
                // already in place when selections are restored.
                foreach (var field in _InvoiceDtx._jobCard.JobCardMd.Data)
                    field.RestoreSelectedOptions();

                _InvoiceDtx._jobCard.JobCardMd.ApplyNextServiceDate(_InvoiceDtx._jobCard.date);

                // Each item already tagged with a job card is offered for removal one by one.
                // Items answered No stay on the bill next to the new template items.
                var cancelCount = _InvoiceDtx.Data.Where(a => !string.IsNullOrEmpty(a.item_More.JobCardID)).Count();
                if (cancelCount > 0)
                {
                    var list = _InvoiceDtx.Data.Where(a => !string.IsNullOrEmpty(a.item_More.JobCardID)).ToList();
                    foreach (var item in list)
                    {
                        var isDelete = await MessageBox2.GetService().ShowMD($"Do you want to remove {item.Name} FROM list?", "Delete Confirm", MessageBoxButton.YesNo);
                        if (isDelete == MessageBoxResult.Yes)
                            _InvoiceDtx.RemoveData(item, true, true);
                    }
                }

                if (_InvoiceDtx._jobCard.JobCardMd.Items.Count > 0)
                {
                    foreach (var item in _InvoiceDtx._jobCard.JobCardMd.Items)
                    {
                        // This runs before every template item, including items the lookup below
                        // skips.
                        _InvoiceDtx._InvoiceData.Dispose();
                        _InvoiceDtx._InvoiceData.Dispose1();
                        // A template item is added only when the master list has the same Id and
                        // BatchCode. Unmatched items are skipped without notice.
                        var _mstitm = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.Id == item.Id && x.BatchCode == item.itemmore.BatchCode);
                        if (_mstitm != null)
                        {
                            await ItemsMainToInvoiceData(_InvoiceDtx, false, _mstitm);

                            _InvoiceDtx._InvoiceData.Name = item.Name.ToString();
                            _InvoiceDtx._InvoiceData.qty = item.Qty;

                            // The tag is the jobcardtype, not idx, and it is what the removal
                            // check above looks for on the next load.
                            _InvoiceDtx._InvoiceData.item_More.JobCardID = _InvoiceDtx._jobCard.JobCardMd.jobcardtype;
                            await InvoiceDataToList(_InvoiceDtx);
                        }
                    }
                }
            }
        }

        /// Keeps the reserved flag of floor tables across a refresh of the active tables.
        public static async Task MarkReservedTablesAsync()
        {
            if (PelbevanPref._FloorList?.Data == null || PelbevanPref._FloorList.Data.Count == 0) return;

            // The key combines FloorId and TableId, so equal table ids on different floors stay
            // distinct.
            var reservedKeys = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // Flags are read before ActiveTables runs and are only ever set afterwards, never
                // cleared. A failure part-way through leaves a partial snapshot, and the refresh
                // still runs.
                foreach (var t in AllFloorTables())
                    if (t.isReserved) reservedKeys.Add($"{t.FloorId}|{t.TableId}");
            }
            catch { }

            await ActiveTables();

            // With nothing to restore, the floor's table lists are not refreshed here.
            if (reservedKeys.Count == 0) return;

            try
            {
                foreach (var t in AllFloorTables())
                    if (reservedKeys.Contains($"{t.FloorId}|{t.TableId}"))
                        t.isReserved = true;
                PelbevanPref._FloorList.SelectedFloor?.RefreshTableLists();
            }
            catch { }
        }

        public static async Task LoadInvoiceDataToInfo(InvoiceMainDatas _InvoiceDtx, string id)
        {
            if (string.IsNullOrEmpty(id))
                return;

            // A customer missing from the cached list is handed to SelectCustomer instead.
            CustomerModel selectedCustomer = await CrmStatic._customerList.TryGetCustomerByIdAsync(id);

            if (selectedCustomer == null)
            {
                await SelectCustomer(_InvoiceDtx, id);
                return;
            }

            // The old group is read before the new row is applied, so a group change can be
            // detected below.
            var cgroup = _InvoiceDtx.Customerx.group ?? "";
            var cusRow = new Customer
            {
                cosid = selectedCustomer.id,
                cosname = selectedCustomer.Name,
                CusMob = selectedCustomer.MobNo,
                CusAddress = selectedCustomer.address,
                GSTIN = selectedCustomer.GSTIN,
                group = selectedCustomer.group,
                type = "Customer",
                statecode = selectedCustomer.statecode,
                place = selectedCustomer.place,
                UID = selectedCustomer.UID,
                mores = selectedCustomer.moredetails
            };

            ApplySelectedCustomerRow(_InvoiceDtx, cusRow);

            await ApplyCustomerFinancialsAsync(_InvoiceDtx, id);

            // Auto-select Due for Credit Customer on new bills only (not on edit).
            if (!_InvoiceDtx.editing && (ZendeRix.Models.SettingsModel._PelbevanSet.DCredit || cusRow.mores?.cusmores?.creditCustomer == true))
                _InvoiceDtx.invPay.XDue = true;

            // Pre-select payment method from pref (wallet/due)
            if (!_InvoiceDtx.editing)
            {
                if (ZendeRix.Models.PelbevanPref._orgRules.Pay.PayDefault == "wallet")
                    _InvoiceDtx.invPay.XWallet = true;
                else if (ZendeRix.Models.PelbevanPref._orgRules.Pay.PayDefault == "due")
                    _InvoiceDtx.invPay.XDue = true;

                _InvoiceDtx.ItemSearchVM.NotifyFinancialPropertiesChanged();
            }

            // Force Due when Credit Customer is checked (new bills only).
            if (!_InvoiceDtx.editing && cusRow.mores?.cusmores?.creditCustomer == true)
                _InvoiceDtx.invPay.XDue = true;

            // Group prices are recalculated only on new bills that already have lines and whose
            // customer group changed.
            if (!_InvoiceDtx.editing && cgroup != selectedCustomer.group && _InvoiceDtx.Data.Any())
            {
                await PelbeVanInvoiceHelper.CustomerGroupPrice(_InvoiceDtx, _InvoiceDtx._InvoiceData, _InvoiceDtx.Customerx);
                _InvoiceDtx.inputchenge();
            }

            // Not awaited, so loyalty points may still be loading when the search regains focus.
            _ = PelbeVanInvoiceHelper.LoadLoyalityPoints(_InvoiceDtx);
            _InvoiceDtx.SearchItemFocus?.Invoke();

            _InvoiceDtx.UI.CustomerSearchShow = false;
        }
    }
}
