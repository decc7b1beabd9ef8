/*
 * Handles RFID check-in and check-out for booked time slots, storing each check event in the JSON
 * moredetails column of sales_items or orders rows. LoadBackupRfid and LoadRfid stream rows from
 * MySQL and load each invoice into a shared InvoiceDetailsSingle through LoadInvoiceDetails. They
 * then match its booking slots against the slot id held on PelbevanPref._runtime.bookingWelcomeVM.
 * That view model is the state shared across these routines: RFID, SlotId, SystemId, CheckTime,
 * InvoiceList and the status calls. Check-out starts in RFIDCheckOut, which finds listed invoices
 * by RFID, and RFIDCheckoutCheck then chooses between wallet checking for overtime and
 * RFIDCheckoutSave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Color = System.Drawing.Color;
using ZendeRix.Constants;
using ZendeRix.Interfaces;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Bunifu;
using MySqlConnector;
using System.Data;
using LiveChartsCore;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.VM;
using System.Net.NetworkInformation;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        #region RFID Backup

        /// <summary>
        /// Rebuilds the view model's invoice lists and CheckTime entries from the rows of
        /// CheckRFIDQuery(true), using one details object as the load target for every row.
        /// </summary>
        public static async Task LoadBackupRfid(InvoiceDetailsSingle _InvoiceDtx)
        {
            try
            {
                // The object is disposed before the loop, then passed to LoadInvoiceDetails again
                // for each streamed row.
                _InvoiceDtx.Dispose();
                // Both lists are cleared before streaming, so a reload starts from empty lists
                // instead of adding to the previous results.
                PelbevanPref._runtime.bookingWelcomeVM.ListInvNo.Clear();
                PelbevanPref._runtime.bookingWelcomeVM.InvoiceList.Clear();
                // Every column maps DBNull to an empty string, so the fields read below are never
                // DBNull values.
                await foreach (RfidBackupRow row in
                    PelbeVanDb.MySQLStreamAsync(CheckRFIDQuery(true), r => new RfidBackupRow
                    {
                        Table = r["table"] is DBNull ? "" : r["table"].ToString(),
                        InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString(),
                        Invoicetype = r["invoicetype"] is DBNull ? "" : r["invoicetype"].ToString(),
                        RFID = r["RFID"] is DBNull ? "" : r["RFID"].ToString(),
                        Slotid = r["Slotid"] is DBNull ? "" : r["Slotid"].ToString(),
                    }))
                {
                    string _invoicetable = row.Table;
                    string _invoiceId = row.InvoiceNo;
                    string _invoiceType = row.Invoicetype;

                    // RFID and SlotId are set per row before loading; the slot filter below
                    // compares against this SlotId.
                    PelbevanPref._runtime.bookingWelcomeVM.RFID = row.RFID;
                    PelbevanPref._runtime.bookingWelcomeVM.SlotId = row.Slotid.ConvertToInt();

                    await PelbeVanInvoiceHelper.LoadInvoiceDetails(_InvoiceDtx, _invoiceId, _invoiceType, _invoicetable, _invoiceType, true);

                    if (_InvoiceDtx.Data.Count > 0)
                    {
                        // All is used only for its side effects: the lambda always returns true,
                        // so every data row is visited.
                        _InvoiceDtx.Data.All(x =>
                        {
                            CheckBookingTimePeriod _checkTime = new CheckBookingTimePeriod { CusName = _InvoiceDtx.Customerx.cosname, InvoiceNo = _InvoiceDtx.InvoiceNo };
                            // Only slots whose id equals the current SlotId count, and the window
                            // runs from the first match's start to the last match's end. Example:
                            // two id-3 slots, 10:00–11:00 and 11:00–12:00, give StartDate 10:00
                            // and EndDate 12:00.
                            List<BookingDetails> _slots = x.moreDetails.bookingX.slot.Where(e => e.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).ToList();
                            if (_slots.Any())
                            {
                                // TryParse leaves a bound null on unreadable text instead of
                                // throwing, unlike the DateTime.Parse calls in LoadRfid.
                                if (DateTime.TryParse(_slots.Last().end, out DateTime _endDate))
                                    _checkTime.EndDate = _endDate;
                                else
                                    _checkTime.EndDate = null;

                                if (DateTime.TryParse(_slots.First().start, out DateTime _startDate))
                                    _checkTime.StartDate = _startDate;
                                else
                                    _checkTime.StartDate = null;
                            }
                            else
                            {
                                // A data row with no matching slot still adds an entry, with both
                                // bounds null.
                                _checkTime.StartDate = null;
                                _checkTime.EndDate = null;
                            }

                            PelbevanPref._runtime.bookingWelcomeVM.CheckTime.Add(_checkTime);

                            return true;
                        });
                    }
                }
            }
            catch (Exception E)
            {
                // Any failure, from the stream or a load, ends the whole loop and is shown in a
                // dialog; entries already added stay in CheckTime.
                MessageBox2.GetService().ShowMD(E.Message, "Error", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
            }
        }

        /// <summary>
        /// Checks in the customer whose cosid is given. It finds booking slots in sales_items and
        /// orders whose window contains the current time, and records a check-in in the JSON and
        /// view model for each slot not yet checked in.
        /// </summary>
        private static async Task LoadRfid(InvoiceDetailsSingle _InvoiceDtx, string id)
        {
            try
            {
                // The time is formatted once and used for both the SQL window test and the stored
                // cin value, so the saved check-in time equals the time that was matched.
                string _timeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // json_table expands each row's bookingX.slot array into one row per slot, and the
                // union tags each row with its source table name, which the UPDATE below uses.
                // Example: an invoice with two slots yields two rows, and only those whose
                // start..end includes now pass the WHERE.
                string _sql = @"SELECT * FROM (
	SELECT s.InvoiceNo, cosid, `start`, `end`, `sid`, invoicetype, CosName, COALESCE((case when json_valid(moredetails) then moredetails->>'$.bookingX.chk' else null end), '') as 'chk',moredetails, 'sales_items' as 'table' FROM sales_items s,
	json_table(case when json_valid(moredetails) then moredetails->>'$.bookingX.slot' else null end, '$[*]' columns(`start` varchar(20) path '$.start',`end` varchar(20) path '$.end',`sid` varchar(20) path '$.id'))j
	Union All
	SELECT o.InvoiceNo, cosid, `start`, `end`, `sid`, invoicetype, CosName, COALESCE((case when json_valid(moredetails) then moredetails->>'$.bookingX.chk' else null end), '') as 'chk',moredetails, 'orders' as 'table' FROM orders o,
	json_table(case when json_valid(moredetails) then moredetails->>'$.bookingX.slot' else null end, '$[*]' columns(`start` varchar(20) path '$.start',`end` varchar(20) path '$.end',`sid` varchar(20) path '$.id'))j
    )x WHERE ('" + _timeString + @"' between STR_TO_DATE(x.`start`, '%Y-%m-%d %H:%i:%s') and STR_TO_DATE(x.`end`, '%Y-%m-%d %H:%i:%s')) and cosid = '" + PelbeVanDb.MEs(id) + "';";

                // Lets an empty result still mark the slot check false once the stream ends.
                bool _anyRfidRows = false;

                await foreach (RFIDBookingRow dr in
                    PelbeVanDb.MySQLStreamAsync(_sql, r => new RFIDBookingRow
                    {
                        Table = r["table"] is DBNull ? "" : r["table"].ToString(),
                        InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString(),
                        InvoiceType = r["invoicetype"] is DBNull ? "" : r["invoicetype"].ToString(),
                        Sid = r["sid"] is DBNull ? "" : r["sid"].ToString(),
                        CosName = r["CosName"] is DBNull ? "" : r["CosName"].ToString(),
                        CosId = r["Cosid"] is DBNull ? "" : r["Cosid"].ToString()
                    }))
                {
                    _anyRfidRows = true;
                    string table = dr.Table;
                    string _invoiceNo = dr.InvoiceNo;
                    string _invoiceType = dr.InvoiceType;

                    // SlotId is overwritten for each streamed row, so the tests below use this
                    // row's slot id.
                    PelbevanPref._runtime.bookingWelcomeVM.SlotId = (dr.Sid ?? "0").ConvertToInt();

                    await PelbeVanInvoiceHelper.LoadInvoiceDetails(_InvoiceDtx, _invoiceNo, _invoiceType, table, _invoiceType, true);

                    if (_InvoiceDtx != null)
                    {
                        List<Task> _updates = new List<Task>();
                        // A data row is checked in only when a slot with this id exists and is not
                        // dis, and chk has no entry for that slot yet; otherwise the status is set
                        // to no slot. Each row calls ischeckSlot, so the last row visited makes
                        // the last call.
                        _InvoiceDtx.Data.All(x =>
                        {
                            if (x.moreDetails.bookingX.slot.Where(z => z.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId && !z.dis).Count() > 0)
                            {
                                if (x.moreDetails.bookingX.chk.Where(y => y.SlotId == PelbevanPref._runtime.bookingWelcomeVM.SlotId).Count() == 0)
                                {
                                    // DateTime.Parse throws on unreadable slot times, and that
                                    // exception lands in the catch below.
                                    PelbevanPref._runtime.bookingWelcomeVM?.CheckTime?.Add(new CheckBookingTimePeriod { CusName = _InvoiceDtx.Customerx.cosname, InvoiceNo = _InvoiceDtx.InvoiceNo, EndDate = DateTime.Parse(x.moreDetails.bookingX.slot.Where(b => b.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).Last().end), StartDate = DateTime.Parse(x.moreDetails.bookingX.slot.Where(c => c.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).First().start) });
                                    PelbevanPref._runtime.bookingWelcomeVM.startTime = DateTime.Parse(x.moreDetails.bookingX.slot.Where(d => d.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).First().start);
                                    PelbevanPref._runtime.bookingWelcomeVM.EndTime = DateTime.Parse(x.moreDetails.bookingX.slot.Where(e => e.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).Last().end);
                                    PelbevanPref._runtime.bookingWelcomeVM.ischeckSlot(true);
                                    // Only a station whose SystemId equals the configured CheckIn
                                    // id shows the message and appends the chk entry; other
                                    // stations still write moreDetails back without a new entry.
                                    if (PelbevanPref._runtime.bookingWelcomeVM.SystemId == SettingsModel._PelbevanSet.CheckIn)
                                    {
                                        PelbevanPref._runtime.bookingWelcomeVM.CheckinMsg();

                                        PelbevanPref._runtime.bookingWelcomeVM.CustomerName = dr.CosName;
                                        // Storing SlotId on the entry is what makes the chk test
                                        // above refuse a second check-in for the same slot.
                                        x.moreDetails.bookingX.chk.Add(new CheckInCheckOut { cin = _timeString, rfid = PelbevanPref._runtime.bookingWelcomeVM.RFID, id = dr.CosId, SlotId = PelbevanPref._runtime.bookingWelcomeVM.SlotId });
                                    }

                                    string moredetails = JsonConvert.SerializeObject(x.moreDetails, ZendeRixHelper.JsonSettings);

                                    // The lambda is synchronous and cannot await, so writes are
                                    // collected and awaited together after the loop;
                                    // RunLoadRfidQuery throws on a failed write, and Task.WhenAll
                                    // passes that to the catch.
                                    _updates.Add(RunLoadRfidQuery("UPDATE " + table + " SET moredetails = '" + PelbeVanDb.MEs(moredetails) + "' WHERE InvoiceNo = '" + PelbeVanDb.MEs(_invoiceNo) + "' "));
                                    return true;
                                }
                            }

                            PelbevanPref._runtime.bookingWelcomeVM.StatusSlot = "Sorry, no slot awailable";
                            PelbevanPref._runtime.bookingWelcomeVM.ischeckSlot(false);

                            return true;
                        });

                        await Task.WhenAll(_updates);

                        // Runs once per streamed row, after that row's writes have finished.
                        PelbevanPref._runtime.bookingWelcomeVM.checkingSlot();
                    }
                }

                if (!_anyRfidRows)
                {
                    PelbevanPref._runtime.bookingWelcomeVM.ischeckSlot(false);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Turns a false result from MySQLWorkAsync into an exception carrying
        /// PelbeVanDb.LastError, so a failed write surfaces through Task.WhenAll.
        /// </summary>
        private static async Task RunLoadRfidQuery(string _sql)
        {
            if (!await PelbeVanDb.MySQLWorkAsync(_sql)) throw new InvalidOperationException("The check-in could not be saved. " + PelbeVanDb.LastError);
        }

        /// <summary>
        /// Records a check-in for every data row of an already loaded invoice, with no time-window
        /// or duplicate test, writing each row's moredetails back one after another.
        /// </summary>
        private static async Task LoadBookingSlot(InvoiceMainDatas _InvoiceSingle, string table)
        {
            // ToList copies Data, so the loop walks a snapshot of the list.
            foreach (var x in _InvoiceSingle.Data.ToList())
            {
                // First() and Last() throw if no slot has the current SlotId, and Parse throws on
                // unreadable times; neither is caught here.
                PelbevanPref._runtime.bookingWelcomeVM.CheckTime.Add(new CheckBookingTimePeriod { CusName = _InvoiceSingle.Customerx.cosname, InvoiceNo = _InvoiceSingle.InvoiceNo, EndDate = DateTime.Parse(x.moreDetails.bookingX.slot.Where(d => d.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).Last().end), StartDate = DateTime.Parse(x.moreDetails.bookingX.slot.Where(e => e.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).First().start) });
                PelbevanPref._runtime.bookingWelcomeVM.startTime = DateTime.Parse(x.moreDetails.bookingX.slot.Where(f => f.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).First().start);
                PelbevanPref._runtime.bookingWelcomeVM.EndTime = DateTime.Parse(x.moreDetails.bookingX.slot.Where(g => g.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).Last().end);
                PelbevanPref._runtime.bookingWelcomeVM.ischeckSlot(true);
                PelbevanPref._runtime.bookingWelcomeVM.CheckinMsg();

                PelbevanPref._runtime.bookingWelcomeVM.CustomerName = _InvoiceSingle.Customerx.cosname;
                CheckInCheckOut cichlist = new CheckInCheckOut { cin = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), rfid = PelbevanPref._runtime.bookingWelcomeVM.RFID, id = _InvoiceSingle.Customerx.cosid, SlotId = PelbevanPref._runtime.bookingWelcomeVM.SlotId };
                x.moreDetails.bookingX.chk.Add(cichlist);

                string _moredetails = JsonConvert.SerializeObject(x.moreDetails, ZendeRixHelper.JsonSettings);
                await PelbeVanDb.MySQLWorkAsync("UPDATE " + table + " SET moredetails = '" + PelbeVanDb.MEs(_moredetails) + "' WHERE InvoiceNo = '" + PelbeVanDb.MEs(_InvoiceSingle.InvoiceNo) + "' ");
                continue;
            }
        }

        #endregion

        #region RFID CheckOut

        /// <summary>
        /// Check-out entry point: runs RFIDCheckoutCheck for each InvoiceList entry whose rfid
        /// matches the scanned RFID, or reports that the slot is unknown.
        /// </summary>
        public static void RFIDCheckOut()
        {
            try
            {
                string _timeString = DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss");
                PelbevanPref._runtime.bookingWelcomeVM.inputchange();

                // With no listed invoice for this RFID, the guest is told to check in and the slot
                // check is set false.
                if (PelbevanPref._runtime.bookingWelcomeVM.InvoiceList.Where(x => x.rfid == PelbevanPref._runtime.bookingWelcomeVM.RFID).Count() > 0)
                {
                    PelbevanPref._runtime.bookingWelcomeVM.InvoiceList.Where(x => x.rfid == PelbevanPref._runtime.bookingWelcomeVM.RFID).All(x =>
                    {
                        RFIDCheckoutCheck(x, _timeString);
                        return true;
                    });
                }
                else
                {
                    PelbevanPref._runtime.bookingWelcomeVM.StatusSlot = "Sorry, Cannot identify this slot, Please check-in";
                    PelbevanPref._runtime.bookingWelcomeVM.ischeckSlot(false);

                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Decides, for each data row, whether the guest left within the grace period. ExtTime, in
        /// minutes, must be set, and the deadline is the slot end plus ExtTime. Example: end 12:00
        /// and ExtTime 15 give 12:15; leaving at 12:20 sends a 20-minute overstay, measured from
        /// 12:00, to RfidWalletChecking, while 12:10 goes to RFIDCheckoutSave.
        /// </summary>
        public static async Task RFIDCheckoutCheck(InvoiceDetailsSingle invoice, String _timeString)
        {
            try
            {
                if (!String.IsNullOrEmpty(SettingsModel._PelbevanSet.ExtTime))
                {
                    // Copies Data so the loop walks a snapshot even if the invoice's list changes
                    // during the awaited calls.
                    List<InvoiceData> _InvoiceData = new List<InvoiceData>(invoice.Data);

                    foreach (InvoiceData item in _InvoiceData)
                    {
                        // First() throws when the row has no slot with the current SlotId, and the
                        // catch below shows that message.
                        string _userSelectedTo = item.moreDetails.bookingX.slot.Where(x => x.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).First().end;
                        // Round-tripping the time through a string drops fractional seconds before
                        // the comparisons.
                        string _currentTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        DateTime _extendedToTime = DateTime.Parse(_userSelectedTo).AddMinutes(SettingsModel._PelbevanSet.ExtTime.ConvertToInt());
                        TimeSpan _extededToTimeSpan = DateTime.Parse(_currentTime).Subtract(DateTime.Parse(_userSelectedTo));

                        if (DateTime.Parse(_currentTime) > _extendedToTime)
                        {
                            await RfidWalletChecking(invoice, _extededToTimeSpan);
                        }
                        else
                        {
                            await RFIDCheckoutSave(invoice, item);
                        }
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowN("Please Extend Time SET in settings", "", 2);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowMD(ex.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
            }
        }

        /// <summary>
        /// Completes a check-out. It updates the view model status, then loads the invoice through
        /// InvoiceDtx1. It appends a chk entry with cout set, writes moredetails back and removes
        /// the invoice from the welcome list.
        /// </summary>
        public static async Task RFIDCheckoutSave(InvoiceDetailsSingle invoice, InvoiceData _item)
        {
            PelbevanPref._runtime.bookingWelcomeVM.ischeckSlot(true);
            PelbevanPref._runtime.bookingWelcomeVM.CheckoutMsg();

            PelbevanPref._runtime.bookingWelcomeVM.checkingSlot();

            // These are copied first because LoadInvoice is called with an empty id; the UPDATE
            // below also reads Table and InvoiceNo from InvoiceDtx1.
            invoice.InvoiceDtx1.InvoiceNo = invoice.InvoiceNo;
            invoice.InvoiceDtx1.BillMode = invoice.BillMode;
            invoice.InvoiceDtx1.Table = invoice.Table;
            await invoice.InvoiceDtx1.LoadInvoice(id: "", IsCredit: false, ExAPI: false, createinv: false);

            // The id comes from InvoiceDtx1.Customerx, so this relies on the load above having
            // filled the customer.
            _item.moreDetails.bookingX.chk.Add(new CheckInCheckOut { cout = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), rfid = PelbevanPref._runtime.bookingWelcomeVM.RFID, id = invoice.InvoiceDtx1.Customerx.cosid });

            string moredetails = JsonConvert.SerializeObject(_item.moreDetails, ZendeRixHelper.JsonSettings);
            await PelbeVanDb.MySQLWorkAsync("UPDATE " + invoice.InvoiceDtx1.Table + " SET moredetails = '" + PelbeVanDb.MEs(moredetails) + "' WHERE InvoiceNo = '" + PelbeVanDb.MEs(invoice.InvoiceDtx1.InvoiceNo) + "' ");

            PelbevanPref._runtime.bookingWelcomeVM.DeleteInvoiceList(invoice);

            PelbevanPref._runtime.bookingWelcomeVM.inputchange();
            PelbevanPref._runtime.bookingWelcomeVM.inputchange();

            // Disposed last, after every read of InvoiceDtx1's Table, InvoiceNo and Customerx
            // above.
            invoice.InvoiceDtx1.Dispose();
        }

        #endregion
    }
}
