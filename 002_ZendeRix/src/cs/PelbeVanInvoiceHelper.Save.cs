using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using static ZendeRix.Models.BarcodeModel;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// The members the invoice save path calls around SaveInvoice: the check that the rows landed,
    /// the bill, KOT, sticker and barcode prints that follow a save, the stock reload, and the
    /// pay-later, order, estimate and disable entry points of the billing screens.
    /// </summary>
    public partial class PelbeVanInvoiceHelper
    {
        /// <summary>What VerifyInvoiceLandedAsync found of the rows a save sent.</summary>
        public sealed class InvoiceLandedCheck
        {
            public int ExpectedCount { get; set; }
            public int FoundCount { get; set; }
            public List<string> MissingTables { get; } = new();
            public bool AllExpectedPresent => ExpectedCount > 0 && FoundCount >= ExpectedCount;
        }

        /// <summary>
        /// After a save whose call reported failure, counts what reached the server for this
        /// invoice number: this bill's own line rows in <paramref name="table"/> (its invvid; a
        /// return and a bill may share a number), its moredetails row (its mode), and the job card
        /// and account rows when the save queued them. Each kind counts once; a kind with no row
        /// is listed in MissingTables.
        /// </summary>
        public static async Task<InvoiceLandedCheck> VerifyInvoiceLandedAsync(InvoiceMainDatas _InvoiceDtx, string table, bool jobCardQueued, bool acctTxnQueued)
        {
            var check = new InvoiceLandedCheck();
            string invNo = _InvoiceDtx?.InvoiceNo ?? "";
            if (string.IsNullOrEmpty(invNo) || string.IsNullOrEmpty(table))
                return check;

            var p = new Dictionary<string, object?> { ["@no"] = invNo, ["@tb"] = table, ["@vid"] = _InvoiceDtx.invvvtxt ?? "", ["@mode"] = _InvoiceDtx.BillMode.ToString() };
            var probes = new List<(string name, string sql)>
            {
                (table, $"SELECT COUNT(*) FROM `{table.Replace("`", "``")}` WHERE `InvoiceNo` = @no AND `invvid` = @vid;"),
                ("moredetails", "SELECT COUNT(*) FROM `moredetails` WHERE `Table` = @tb AND `RefNo` = @no AND `mode` = @mode;"),
            };
            if (jobCardQueued)
                probes.Add(("jobcard", "SELECT COUNT(*) FROM `jobcard` WHERE COALESCE(`moredetails`->>'$.invNo','') = @no;"));
            if (acctTxnQueued)
                probes.Add(("acctransaction", "SELECT COUNT(*) FROM `acctransaction` WHERE `Reference` = @no;"));

            check.ExpectedCount = probes.Count;
            foreach (var (name, sql) in probes)
            {
                string n = await PelbeVanDb.MySQLStringAsync(sql, p);
                if (long.TryParse(n, out long c) && c > 0)
                    check.FoundCount++;
                else
                    check.MissingTables.Add(name);
            }
            return check;
        }

        /// <summary>
        /// Prints a saved bill again through PrintCoreBill: the bill format, the printer by name
        /// ("" = the first bill printer), and the table and number it is stored under (the
        /// invoice's own when empty). Returns whether the print went out.
        /// </summary>
        public static async Task<bool> ReprintInvoice(InvoiceMainDatas _InvoiceDtx, string billFormat, string printerName, string table = "", string invoiceno = "", bool Nprint = false)
        {
            string tb = !string.IsNullOrEmpty(table) ? table : (_InvoiceDtx?.Table ?? "");
            if (string.IsNullOrEmpty(tb)) tb = "sales_items";
            string no = !string.IsNullOrEmpty(invoiceno) ? invoiceno : (_InvoiceDtx?.InvoiceNo ?? "");
            if (string.IsNullOrEmpty(no))
                return false;

            string printer = !string.IsNullOrEmpty(printerName) ? printerName : SettingsModel._PelbevanSet.BillPrinter1;
            var target = new PrintTargetModel { PrinterName = printer, BillFormat = billFormat ?? "" };
            // A return shares its number with the bill of that number: each prints its own lines only.
            string type = tb == "sales_items" && no == _InvoiceDtx?.InvoiceNo ? _InvoiceDtx.BillMode.ToString() : null;
            return await PrintBulid.PrintCoreBill(billFormat ?? "", target, tb, no, Nprint, _InvoiceDtx?.editing ?? false, forceInvoiceType: type);
        }

        /// <summary>
        /// The customer-copy bill format of the trading stream the bill was made in (Bill1 ...
        /// Bill4, a pay-later bill by the stream it came from); "" when that stream has none.
        /// </summary>
        public static string FindCustomerTemplateName(BillMode billMode)
        {
            var s = SettingsModel._PelbevanSet;
            return billMode switch
            {
                BillMode.Bill2 => s.billform2Cust ?? "",
                BillMode.Bill3 => s.billform3Cust ?? "",
                BillMode.Bill4 => s.billform4Cust ?? "",
                _ => s.billform1Cust ?? "",
            };
        }

        /// <summary>The KOT printer (by name) of the bill's POS order type; "" for the default KOT printer.</summary>
        public static string getPosOrderTypePrinter(InvoiceMainDatas _InvoiceDtx)
        {
            var pos = PelbevanPref._orgRules?.POS;
            if (pos == null || pos.OrderTypePrinterIsRemote) return "";
            return pos.GetKotPrinterForOrderType(_InvoiceDtx?.Orderx?.orderType ?? "");
        }

        /// <summary>
        /// The print targets of the bill's POS order type: its remote printers by id when the order
        /// types print remotely, else its printer by name; none when the type has no printer.
        /// </summary>
        public static List<PrintTargetModel> getPosOrderTypeTargets(InvoiceMainDatas _InvoiceDtx)
        {
            var targets = new List<PrintTargetModel>();
            var pos = PelbevanPref._orgRules?.POS;
            if (pos == null) return targets;
            string orderType = _InvoiceDtx?.Orderx?.orderType ?? "";
            if (pos.OrderTypePrinterIsRemote)
            {
                foreach (int id in pos.GetKotPrinterRemoteIdsForOrderType(orderType).Where(x => x > 0).Distinct())
                    targets.Add(new PrintTargetModel { IsRemote = true, PrinterConfigId = id });
            }
            else
            {
                string name = pos.GetKotPrinterForOrderType(orderType);
                if (!string.IsNullOrEmpty(name))
                    targets.Add(new PrintTargetModel { PrinterName = name, IsRemote = false });
            }
            return targets;
        }

        /// <summary>Prints the order-type KOT copy of the bill on each of its order type's printers.</summary>
        public static async Task PrintOrderTypeKotCopiesAsync(InvoiceMainDatas _InvoiceDtx)
        {
            foreach (var target in getPosOrderTypeTargets(_InvoiceDtx))
            {
                if (target.PrinterConfigId is int id && id > 0)
                    await PrintBulid.PrintCoreKotAsync(_InvoiceDtx.InvoiceNo, _InvoiceDtx.Table, "Order", false, forcePrinterId: id);
                else
                    await PrintBulid.PrintCoreKot("Order", target.PrinterName, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, false, _InvoiceDtx, "");
            }
        }

        /// <summary>
        /// Generates the e-way bill of a saved sale when no e-invoice is made (the standalone
        /// E-Way Bill). Returns what the service gave back, or null when it made none (its error
        /// is shown).
        /// </summary>
        public static async Task<GstinEInvoiceModel.EWayBillData?> UpdateStandaloneEWB(InvoiceMainDatas _InvoiceDtx)
        {
            try
            {
                var data = await EinvoiceAuth.EWayBillHelper.GenerateEWayBill(_InvoiceDtx);
                return data != null && data.ewayBillNo > 0 ? data : null;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "E-Way Bill");
                return null;
            }
        }

        /// <summary>Puts a generated e-way bill's number, date and validity on the bill's shipment.</summary>
        public static void ApplyEwbToShipment(Shipment shipment, GstinEInvoiceModel.EWayBillData ewb)
        {
            if (shipment == null || ewb == null) return;
            shipment.Irn ??= new IRNData();
            shipment.Irn.EwbNo = ewb.ewayBillNo;
            shipment.Irn.EwbDt = ewb.ewayBillDate ?? "";
            shipment.Irn.EwbValidTill = ewb.validUpto ?? "";
            shipment.HasEwb = true;
        }

        /// <summary>The bill's KOT and master-KOT toggles start as the settings have them.</summary>
        public static void RefreshKotToggles(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx == null) return;
            _InvoiceDtx.printKOT = SettingsModel._PelbevanSet.printKOT;
            _InvoiceDtx.printMasterKOT = MasterKotSwitchIsSet(_InvoiceDtx);
        }

        /// <summary>
        /// Whether the master KOT switch applies to this bill: master KOT printing is on and turned
        /// on for the side the bill comes from (PWA or desktop). Then the bill's own master-KOT
        /// toggle decides the master and order-type copies.
        /// </summary>
        public static bool MasterKotSwitchIsSet(InvoiceMainDatas _InvoiceDtx)
        {
            var s = SettingsModel._PelbevanSet;
            if (!s.MasterKOT) return false;
            return _InvoiceDtx?.printOriginPwa == true ? s.MasterKotOnPwa : s.MasterKotOnDesktop;
        }

        /// <summary>
        /// The master KOT printer: the configured master printer (or the first bill printer when
        /// none is set), remote with its remote printer id when so configured; null when master
        /// KOT printing is off or no printer is known.
        /// </summary>
        public static PrintTargetModel? GetMasterKotTarget()
        {
            var s = SettingsModel._PelbevanSet;
            if (!s.MasterKOT) return null;
            string name = string.IsNullOrEmpty(s.MasterPrinter) ? s.BillPrinter1 : s.MasterPrinter;
            if (s.MasterKotIsRemote)
            {
                if (s.MasterPrinterRemoteId <= 0 && string.IsNullOrEmpty(name)) return null;
                return new PrintTargetModel
                {
                    PrinterName = name ?? "",
                    IsRemote = true,
                    PrinterConfigId = s.MasterPrinterRemoteId > 0 ? s.MasterPrinterRemoteId : null,
                };
            }
            if (string.IsNullOrEmpty(name)) return null;
            return new PrintTargetModel { PrinterName = name, IsRemote = false };
        }

        /// <summary>
        /// Offers the stock labels of a saved bill: the lines whose items ask for stickers, as many
        /// labels as each line's sticker count. Nothing happens when no line asks or the user
        /// declines.
        /// </summary>
        public static async Task CheckStickerPrints(string table, string invoiceNo)
        {
            if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(invoiceNo))
                return;
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                $"SELECT `ItemID`, CAST(COALESCE(`moredetails`->>'$.StickerQty','0') AS DOUBLE) AS `sq` FROM `{table.Replace("`", "``")}` " +
                "WHERE `InvoiceNo` = @no AND CAST(COALESCE(`moredetails`->>'$.StickerQty','0') AS DOUBLE) > 0;",
                r => (uid: r.SafeStr("ItemID"), qty: r.SafeDouble("sq")), "",
                new Dictionary<string, object?> { ["@no"] = invoiceNo });
            if (rows == null || rows.Count == 0)
                return;

            if (await MessageBox2.GetService().ShowMD($"Print stickers for {rows.Count} item(s) of {invoiceNo}?", "Sticker",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var list = new BarcodeList();
            foreach (var (uid, qty) in rows)
                list.AddBarcodeItem(new BarcodeSingle(), uid, (int)Math.Ceiling(qty));
            if (list.DataCount > 0)
                PrintBulid2.GetService().PrnPrint(list);
        }

        /// <summary>Prints one barcode label per unit of every sold line of the bill (printBarcode on the bill).</summary>
        public static Task Barcodeprint(InvoiceMainDatas _InvoiceDtx)
        {
            var list = new BarcodeList();
            foreach (var line in _InvoiceDtx.Data.Where(x => x.qty > 0 && !x.CancelOrder && !string.IsNullOrEmpty(x.uid)))
                list.AddBarcodeItem(new BarcodeSingle(), line.uid, (int)Math.Ceiling(line.qty));
            if (list.DataCount > 0)
                PrintBulid2.GetService().PrnPrint(list);
            return Task.CompletedTask;
        }

        /// <summary>
        /// After a save, the shown stock of the items the bill moved is read again: the live stock
        /// cache is dropped and the catalogue's stock refreshed. A bill without item lines changes
        /// nothing.
        /// </summary>
        public static async Task ReloadInvoiceStock(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx == null || !_InvoiceDtx.Data.Any(x => !string.IsNullOrEmpty(x.uid)))
                return;
            try
            {
                PelbeVanItemHelper.InvalidateLiveStockCache();
                await PelbeVanItemHelper.RefreshItemStock();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, nameof(ReloadInvoiceStock));
            }
        }

        /// <summary>The job card's technician taken from its first Staff combo box when the card has none stored.</summary>
        public static void SyncJobCardTechnician(JobCardMain jc)
        {
            if (jc?.JobCardMd?.Data == null) return;
            var staff = jc.JobCardMd.Data.FirstOrDefault(x =>
                string.Equals(x.UiType, "ComboBox", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.dbdatas, "Staff", StringComparison.OrdinalIgnoreCase));
            if (staff == null || string.IsNullOrWhiteSpace(staff.val)) return;

            jc.TechnisionId = staff.val;
            var option = staff.ListitemsIgnore?.FirstOrDefault(o => o.id == staff.val || o.Name == staff.val);
            jc.TechnisionName = option?.Name ?? staff.val;
        }

        /// <summary>The statement that removes the stored row a re-saved job card replaces ("" when it has none).</summary>
        public static string DeleteReplacedJobCardSql(JobCardMain jc)
        {
            if (jc == null || string.IsNullOrEmpty(jc.idx)) return "";
            return $" DELETE FROM `jobcard` WHERE `id` = '{PelbeVanDb.MEs(jc.idx)}';";
        }

        /// <summary>
        /// Stamps the job card with what it is stored under before it is serialised: table, bill
        /// mode, customer and the save date and time (kept when already set).
        /// </summary>
        public static void StampJobCardForPersistence(JobCardMain jc, InvoiceMainDatas _InvoiceDtx)
        {
            if (jc == null || _InvoiceDtx == null) return;
            if (string.IsNullOrEmpty(jc.table)) jc.table = _InvoiceDtx.Table;
            jc.mode = _InvoiceDtx.BillMode.ToString();
            if (!string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx?.cosid))
            {
                jc.cusid = _InvoiceDtx.Customerx.cosid;
                if (!string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosname)) jc.cusName = _InvoiceDtx.Customerx.cosname;
            }
            if (jc.date == default) jc.date = DateTime.Now;
            if (string.IsNullOrEmpty(jc.time)) jc.time = DateTime.Now.ToString("HH:mm");
        }

        /// <summary>The id/name pairs of a job-card database field (supplier, customer, staff), active rows only.</summary>
        public static async Task<ObservableCollection<OptionsList>> LoadToListJCAsync(string id, string col, string table)
        {
            static string Q(string name) => (name ?? "").Replace("`", "``");
            var list = new ObservableCollection<OptionsList>();
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                $"SELECT `{Q(id)}` AS `i`, `{Q(col)}` AS `n` FROM `{Q(table)}` WHERE COALESCE(`status`,'') != 'Disabled' ORDER BY `{Q(col)}`;",
                r => new OptionsList { id = r.SafeStr("i"), Name = r.SafeStr("n") });
            foreach (var o in rows ?? new List<OptionsList>()) list.Add(o);
            return list;
        }

        /// <summary>The same list, read synchronously for the callers that fill a field while loading.</summary>
        public static ObservableCollection<OptionsList> LoadToListJC(string id, string col, string table)
            => Task.Run(() => LoadToListJCAsync(id, col, table)).GetAwaiter().GetResult();

        /// <summary>
        /// Disables a saved bill: its rows in <paramref name="table"/> get BillStatus 'Disable'
        /// (reports leave such rows out), its stock comes back (the moves its load records in
        /// PreviousStockAvailable go through UpdateStockAvailable negated, as a save takes off the
        /// moves of the bill it replaces) and its ledger entries are moved out of the books
        /// (PelbevanRef 'Disable'), as the reports and the schema update expect. A pay-later bill
        /// is disabled only while unpaid.
        /// </summary>
        public static async Task DisableInvoice(string invoiceNo, string table, BillMode billMode = BillMode.Unknown)
        {
            if (string.IsNullOrWhiteSpace(invoiceNo) || string.IsNullOrWhiteSpace(table))
                return;
            string tb = table.Replace("`", "``");
            var p = new Dictionary<string, object?> { ["@no"] = invoiceNo, ["@mode"] = billMode.ToString() };

            // A bill and a return (or bills of other counters) can share a number in sales_items:
            // a given mode takes only that bill's rows, and only its ledger entries (its Type, and
            // the Roundoff entries it posted under that PelbevanRef).
            string payLater = billMode == BillMode.PayLater ? " AND `BillStatus` = 'unpaid'" : "";
            string mode = table == "sales_items" && billMode != BillMode.Unknown ? " AND `invoicetype` = @mode" : "";
            string types = table == "orders" ? "'orders','Order','Roundoff'"
                : table == "estimate" ? "''"
                : mode == "" ? "'Invoice','ReturnInvoice','Roundoff'"
                : billMode == BillMode.Return ? "'ReturnInvoice'" : "'Invoice'";
            string sql = $"UPDATE `{tb}` SET `BillStatus` = 'Disable' WHERE `InvoiceNo` = @no{payLater}{mode}; " +
                         $"UPDATE `acctransaction` SET `PelbevanRef` = 'Disable' WHERE `Reference` = @no AND `PelbevanRef` != 'Disable' AND (`Type` IN ({types}) OR `Type` = 'Roundoff' AND `PelbevanRef` IN ({types})); ";

            // The bill's moves are read while it still has rows this disable marks, so a bill
            // already disabled (or a pay-later bill paid meanwhile) gives nothing back.
            var bill = new InvoiceMainDatas { InvoiceNo = invoiceNo, Table = table, BillMode = billMode };
            if (await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM `{tb}` WHERE `InvoiceNo` = @no AND COALESCE(`BillStatus`,'') != 'Disable'{payLater}{mode};", p) != "0")
                await bill.LoadInvoice();

            if (await PelbeVanDb.MySQLWorkAsync(sql, p))
            {
                await PelbeVanItemHelper.UpdateStockAvailable(PelbeVanItemHelper.ComparePrevStockAvailable(bill.PreviousStockAvailable, new List<StockAvailableModel>()));
                await PelbeVanItemHelper.InsertUserLogs(invoiceNo, 0, "Disable Invoice", table, "Disable", false);
                MessageBox2.GetService().ShowS("Invoice " + invoiceNo + " disabled", "", 2);
            }
            else
            {
                MessageBox2.GetService().ShowE("Could not disable " + invoiceNo, "", 2);
            }
        }

        /// <summary>
        /// Puts the number this bill would take from its counter on screen without taking it:
        /// the counter is read, not advanced. SaveInvoice takes the real number.
        /// </summary>
        public static async Task SetTempInvoiceNumber(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx == null || _InvoiceDtx.editing) return;
            var refMode = InvoiceRefMode(_InvoiceDtx, _InvoiceDtx.BillMode, _InvoiceDtx.Table);
            string next = (await ZendeRixHelper.GetInvoiceNo(refMode, false) ?? "").Trim();
            if (next.Length == 0 || !long.TryParse(next, out _)) return;
            _InvoiceDtx.InvoiceNo = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(refMode, next);
            _InvoiceDtx.InvoiceNo1 = next;
        }

        /// <summary>
        /// Clears the bill for a new one: the lines, payment and header state go (Dispose), the
        /// customer the customer-add window left in lastcus comes on (once) when
        /// <paramref name="defaultCustomer"/> and the next number of the bill's counter is shown
        /// when <paramref name="tempNumber"/>.
        /// </summary>
        public static async Task newinvoice(InvoiceMainDatas _InvoiceDtx, bool defaultCustomer = true, bool tempNumber = true)
        {
            if (_InvoiceDtx == null || _InvoiceDtx.IsSaving) return;
            _InvoiceDtx.Dispose();
            _InvoiceDtx.editing = false;
            SetDefaultPaymentTMethod(_InvoiceDtx.invPay);
            if (defaultCustomer && !string.IsNullOrEmpty(SettingsModel._PelbevanSet.lastcus))
            {
                await SelectCustomer(_InvoiceDtx, SettingsModel._PelbevanSet.lastcus);
                // Cleared once used, so the bill after it is a walk-in again.
                SettingsModel._PelbevanSet.lastcus = "";
            }
            if (tempNumber)
                await SetTempInvoiceNumber(_InvoiceDtx);
            _InvoiceDtx.inputchenge();
            _InvoiceDtx.SearchItemFocus?.Invoke();
        }

        /// <summary>
        /// Resets the payment to the outlet's default method (organisation pay rules: wallet, due,
        /// or cash when nothing else is set).
        /// </summary>
        public static void SetDefaultPaymentTMethod(InvPaymentModel invPay)
        {
            if (invPay == null) return;
            invPay.SetDefaultPaymentTMethod();
        }

        /// <summary>
        /// Saves the bill unpaid (pay later): SaveInvoice writes it to sales_items with BillStatus
        /// 'unpaid' and no payment. <paramref name="printerName"/> (when given) is the printer the
        /// bill goes to.
        /// </summary>
        public static async Task PayLaterInvoice(InvoiceMainDatas _InvoiceDtx, bool ShowBalanceWindow, string printerName, bool print = true)
        {
            if (_InvoiceDtx == null || _InvoiceDtx.IsSaving) return;
            if (!_InvoiceDtx.Data.Any(x => x.qty != 0 || x.CancelOrder))
            {
                MessageBox2.GetService().ShowN("No items in the bill", "", 2);
                return;
            }
            if (!string.IsNullOrEmpty(printerName)) _InvoiceDtx.PrinterName = printerName;
            _InvoiceDtx.BillMode = BillMode.PayLater;
            await SaveInvoice(_InvoiceDtx, print, ShowBalanceWindow);
        }

        /// <summary>Saves the bill as an order in <paramref name="mode"/> (sales, POS or booking order) to the orders table.</summary>
        public static async Task OrderSave(InvoiceMainDatas _InvoiceDtx, bool print, BillMode mode)
        {
            if (_InvoiceDtx == null || _InvoiceDtx.IsSaving) return;
            if (mode == BillMode.Unknown || mode == BillMode.Bill1 || mode == BillMode.Bill2 || mode == BillMode.Bill3 || mode == BillMode.Bill4)
                mode = BillMode.SalesOrder;
            _InvoiceDtx.BillMode = mode;
            await SaveInvoice(_InvoiceDtx, print, false);
        }

        /// <summary>Saves the bill as an estimate (estimate table) and prints it when asked.</summary>
        public static async Task printwhithsaveEstimate(InvoiceMainDatas _InvoiceDtx, bool print)
        {
            if (_InvoiceDtx == null || _InvoiceDtx.IsSaving) return;
            if (_InvoiceDtx.BillMode != BillMode.BookEst) _InvoiceDtx.BillMode = BillMode.Estimate;
            await SaveInvoice(_InvoiceDtx, print, false);
        }

        /// <summary>Holds the running bill as an unpaid bill so the counter can start the next one.</summary>
        public static Task HoldInvoice(InvoiceMainDatas _InvoiceDtx) => PayLaterInvoice(_InvoiceDtx, false, "", false);

        /// <summary>
        /// Saves a POS bill (a split part or the rest of a split order): settled bills go to
        /// sales_items, others stay an order (SaveInvoice decides by BillStatus).
        /// </summary>
        public static async Task savePosBill(InvoiceMainDatas _InvoiceDtx, bool print, bool ShowBalanceWindow = false)
        {
            if (_InvoiceDtx == null || _InvoiceDtx.IsSaving) return;
            if (_InvoiceDtx.BillMode != BillMode.PosBill && _InvoiceDtx.BillMode != BillMode.PosOrder
                && _InvoiceDtx.BillMode != BillMode.TabBill && _InvoiceDtx.BillMode != BillMode.TabOrder && _InvoiceDtx.BillMode != BillMode.BookOrder)
                _InvoiceDtx.BillMode = BillMode.PosBill;
            await SaveInvoice(_InvoiceDtx, print, ShowBalanceWindow);
        }

        /// <summary>
        /// Saves the job card bill (BillMode JobCard) in the table its card belongs to; a new card
        /// is an order unless saved as an estimate. An order carries the bill's total and, as on
        /// the order payment card, its advance needs a customer and is taken as part payment.
        /// </summary>
        public static async Task SaveJobCard(InvoiceMainDatas _InvoiceDtx, bool print = false)
        {
            if (_InvoiceDtx == null || _InvoiceDtx.IsSaving) return;
            _InvoiceDtx.BillMode = BillMode.JobCard;
            if (_InvoiceDtx.Table != "estimate")
                _InvoiceDtx._jobCard.table = _InvoiceDtx.Table = string.IsNullOrEmpty(_InvoiceDtx._jobCard.table) ? "orders" : _InvoiceDtx._jobCard.table;
            if (_InvoiceDtx.Table == "orders")
            {
                if (_InvoiceDtx.Orderx.AdvanceAmount > 0 && string.IsNullOrEmpty(_InvoiceDtx.Customerx.cosid))
                {
                    MessageBox2.GetService().Alert("Please Select a Customer", "", MessageType.Notification);
                    return;
                }
                _InvoiceDtx.invPay.invTotal = _InvoiceDtx.totalSumRound;
                if (_InvoiceDtx.Orderx.AdvanceAmount > 0)
                    ApplyOrderAdvanceAsPartPayment(_InvoiceDtx);
            }
            await SaveInvoice(_InvoiceDtx, print, false);
        }

        /// <summary>The older name of SaveJobCard used by the order payment screens.</summary>
        public static Task saveJobCard(InvoiceMainDatas _InvoiceDtx, bool print) => SaveJobCard(_InvoiceDtx, print);

        /// <summary>Whether <paramref name="a"/> exceeds <paramref name="b"/> once both are rounded to the currency's decimals.</summary>
        public static bool IsRoundedGreater(double a, double b)
        {
            int dec = Math.Max(0, PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2);
            return Math.Round(a, dec, MidpointRounding.AwayFromZero) > Math.Round(b, dec, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The bill's ledger is the order-advance ledger: an order (or a bill converted from one)
        /// that carries an advance, whose wallet credit is the advance already taken.
        /// </summary>
        public static bool IsOrderAdvanceLedger(InvoiceMainDatas _InvoiceDtx)
            => _InvoiceDtx != null && (_InvoiceDtx.Orderx?.AdvanceAmount ?? 0) > 0
               && (_InvoiceDtx.convertedFromOrder || _InvoiceDtx.Table == "orders" || _InvoiceDtx._tableTemp == "orders");

        /// <summary>
        /// A sale to a customer dealt with in a foreign currency keeps the rate it was made at:
        /// the rate the customer's currency stood at on the bill date is stamped on the bill, so
        /// later rates do not restate it. Customers in the home currency are left alone; a bill
        /// already stamped keeps its rate.
        /// </summary>
        public static async Task KeepPartyDocRateAsync(InvoiceMainDatas _InvoiceDtx)
        {
            string party = _InvoiceDtx?.Customerx?.cosid ?? "";
            if (string.IsNullOrWhiteSpace(party) || string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo)) return;
            try
            {
                var quote = await PelbeVanForex.PartyQuoteAsync(party, _InvoiceDtx.invDate, _InvoiceDtx.InvoiceNo);
                if (quote == null || quote.RateSet || quote.Rate <= 0) return;
                await PelbeVanForex.SetDocRateAsync(party, _InvoiceDtx.InvoiceNo, quote.Rate);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, nameof(KeepPartyDocRateAsync));
            }
        }

        /// <summary>
        /// When a sale is edited, the UPI and card part of its original payment (the ledger rows of
        /// the original number <paramref name="originalInvoiceNo"/>) is settled again from the
        /// edited payment: the old rows are removed by the returned SQL and the save posts the new
        /// ones. When the UPI / card amount changes, the user is asked first, since money taken on
        /// a terminal does not change with the bill; a No returns false and nothing is written.
        /// </summary>
        public static async Task<(bool, string)> BuildUpiCardResettleSqlAsync(InvoiceMainDatas _InvoiceDtx, string originalInvoiceNo, IReadOnlyList<(int SlNo, string ItemUid, double Qty, double GrossTotal)> intraStateImport)
        {
            if (_InvoiceDtx == null || string.IsNullOrEmpty(originalInvoiceNo)) return (true, "");
            string before = await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(SUM(`Amount`),0) FROM `acctransaction` WHERE `Reference` = @no AND `Type` = 'Invoice' AND `ccc` IN ('UPI','Card');",
                new Dictionary<string, object?> { ["@no"] = originalInvoiceNo });
            double old = ZendeRixHelper.ToDouble(before);
            double now = _InvoiceDtx.invPay.TUPI + _InvoiceDtx.invPay.TCard;
            if (old <= 0) return (true, "");

            if (IsRoundedGreater(Math.Abs(old - now), 0))
            {
                var answer = await MessageBox2.GetService().ShowMD(
                    $"The UPI / card amount of this bill changes from {old} to {now}.\nMoney taken on the terminal is not changed by this edit.\n\nSave anyway?",
                    "UPI / card payment", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (answer != MessageBoxResult.Yes) return (false, "");
            }
            return (true, $" DELETE FROM `acctransaction` WHERE `Reference` = '{PelbeVanDb.MEs(originalInvoiceNo)}' AND `Type` = 'Invoice' AND `ccc` IN ('UPI','Card');");
        }
    }
}
