using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.VM;
using ZendeRix.VM.Hrm;
using static ZendeRix.Models.HRMmoreDetails;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using static System.Net.Mime.MediaTypeNames;
using System.Threading;
using ClosedXML.Excel;
using StaffDb = ZendeRix.Models.HrmModel.StaffDb;
using System.Data;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.HrmModel;
using ZendeRix.Models.SalesModel;
using System.Data.Common;
using ZendeRix.Models.Sealed;
using static ZendeRix.Models.Sealed.HrmClasses;

namespace ZendeRix.cs
{
    public class PelbevanHRMHelper2
    {
        /// <summary>
        /// Holds the service given to SetService for the whole process, since the field is static;
        /// it stays null until then, and being public it can also be assigned directly.
        /// </summary>
        public static IPelbevanHRMHelper _currentService;

        /// <summary>
        /// Replaces the stored service with no check; passing null puts the class back in the state
        /// where GetService throws.
        /// </summary>
        public static void SetService(IPelbevanHRMHelper service)
        {
            _currentService = service;
        }
        /// <summary>
        /// Returns the stored service, or throws InvalidOperationException while none is set, so
        /// callers get an error at this call instead of a null reference later.
        /// </summary>
        public static IPelbevanHRMHelper GetService()
        {
            if (_currentService == null)
            {
                throw new InvalidOperationException("Service not set. Please set the service using SetService method.");
            }
            return _currentService;
        }

        /// <summary>
        /// Deletes one staff_workflow row after a Yes/No prompt. The prompt is skipped when the
        /// workflow is null, and that case and a No answer both end in the same 'No Row Selected'
        /// notice. Database errors are caught and sent to Debug, so the caller sees no exception.
        /// </summary>
        public static async Task DeleteWorkflow(Staff_workflow _Workflow)
        {
            if (_Workflow != null && await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {


                    // The row is matched on the id column using the model's idx value; a null idx
                    // leaves the table untouched and shows no message.
                    var roew = _Workflow.idx;
                    if (roew != null)
                    {
                        await PelbeVanDb.MySQLWorkAsync($"Delete FROM `staff_workflow` WHERE `id` = '{PelbeVanDb.MEs(roew)}';", "Deleted");
                    }
                }

                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message);
                }
            }
            else
            {
                MessageBox2.GetService().ShowI("No Row Selected");
            }
        }



        /// <summary>
        /// Writes one attendance model to staff_attendance and refreshes the shared attendance
        /// list. The model goes whole into moredetails as JSON, while att_date, staff_id and
        /// shift_id are copied out into columns so SQL filters can use them, and Editing picks
        /// UPDATE over INSERT. With both reload dates the list is reloaded for that range,
        /// otherwise for the default financial year, and PayrollAttendanceRecordsReloaded is raised
        /// last so its handlers read the refreshed list.
        /// </summary>
        public static async Task SaveSingleAttendance(StaffAttModel att, DateTime? reloadAttendanceFrom = null, DateTime? reloadAttendanceTo = null)
        {
            if (string.IsNullOrEmpty(att.idx))
            {
                // A new idx comes from the attendance counter of GetInvoiceNo; it is set before
                // serializing so the JSON and the idx column carry the same value.
                att.idx = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.attendance, true);
            }
            string jsonStr = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(att, ZendeRixHelper.JsonSettings));
            string staffId = PelbeVanDb.MEs(att.StaffId ?? "");
            string idx = PelbeVanDb.MEs(att.idx);
            // Only the date part of Datefrm reaches att_date; the check-in time stays inside the
            // JSON.
            string attDate = att.Datefrm.ToString("yyyy-MM-dd");
            if (!att.Editing)
            {
                string insertQuery = $"INSERT INTO `staff_attendance` (`idx`, `att_date`, `staff_id`, `shift_id`, `moredetails`) " +
                                $"VALUES ('{idx}', '{attDate}', '{staffId}', {att.ShiftId}, '{jsonStr}');";
                await PelbeVanDb.MySQLWorkAsync(insertQuery);
            }
            else
            {
                // Rows written by SyncBiometricAttendnace share one idx for every member on a
                // date, so staff_id is matched as well to change just this member's row.
                string updateQuery = $"UPDATE `staff_attendance` SET `moredetails`='{jsonStr}', " +
                               $"`att_date`='{attDate}', `staff_id`='{staffId}', " +
                               $"`shift_id`={att.ShiftId} WHERE `idx` = '{idx}' AND `staff_id` = '{staffId}'";
                await PelbeVanDb.MySQLWorkAsync(updateQuery);

            }
            // Both ends must be present; a single date falls back to the default range.
            if (reloadAttendanceFrom != null && reloadAttendanceTo != null)
            {
                await Staff_AttendenceLoad(reloadAttendanceFrom, reloadAttendanceTo);
            }
            else
            {
                await Staff_AttendenceLoad();
            }
            HrmModel.StaffDb.PayrollAttendanceRecordsReloaded?.Invoke();
        }


        /// <summary>
        /// Clears PelbevanPref._staffAttendenceList.DefaultAttendence and refills it with the
        /// records whose stored Datefrm..Dateto span meets the requested range. With both dates
        /// given they are cut to their date part and swapped if reversed; with either missing, the
        /// financial year that contains today is used, built from _govRules.FYStartM and FYStartD.
        /// </summary>
        public static async Task Staff_AttendenceLoad(DateTime? fromDate = null, DateTime? toDate = null)
        {
            DateTime from;
            DateTime to;

            // Process input date values if provided.
            if (fromDate.HasValue && toDate.HasValue)
            {
                from = fromDate.Value.Date;
                to = toDate.Value.Date;
                // If the provided fromDate is later than toDate, swap them.
                if (from > to)
                {
                    var temp = from;
                    from = to;
                    to = temp;
                }
            }
            else
            {
                // Default date range calculation.
                var fyStart = new DateTime(DateTime.Now.Year, PelbevanPref._govRules.FYStartM, PelbevanPref._govRules.FYStartD);
                // If this year's start day has not come yet, today belongs to the period that
                // began on last year's start day. The end is the next start day itself, and since
                // the query compares with <=, records on that day are taken as well.
                if (fyStart <= DateTime.Now.Date)
                {
                    // Current year’s financial period.
                    from = new DateTime(DateTime.Now.Year, PelbevanPref._govRules.FYStartM, PelbevanPref._govRules.FYStartD);
                    to = new DateTime(DateTime.Now.Year + 1, PelbevanPref._govRules.FYStartM, PelbevanPref._govRules.FYStartD);
                }
                else
                {
                    // Previous year’s financial period.
                    from = new DateTime(DateTime.Now.Year - 1, PelbevanPref._govRules.FYStartM, PelbevanPref._govRules.FYStartD);
                    to = new DateTime(DateTime.Now.Year, PelbevanPref._govRules.FYStartM, PelbevanPref._govRules.FYStartD);
                }
            }


            // SQL query: It returns records where the stored date range intersects the selected range.
            // It uses the JSON functions to extract the start date (from moredetails->'$.Datefrm')
            // and the end date (from moredetails->'$.Dateto'), defaulting to '0001-01-01' if null.
            string query = $@"SELECT * FROM staff_attendance
WHERE COALESCE(moredetails->>'$.Datefrm', '0001-01-01') <= '{to:yyyy-MM-dd}'
  AND COALESCE(moredetails->>'$.Dateto', moredetails->>'$.Datefrm', '0001-01-01') >= '{from:yyyy-MM-dd}'";

            // The list is cleared before the query runs, so an exception while streaming leaves it
            // holding the rows read so far.
            PelbevanPref._staffAttendenceList.DefaultAttendence.Clear();
            StaffAttModel _tempStaff;
            // Each model is rebuilt from the moredetails JSON, or is a blank model when the JSON
            // is null or does not deserialize; idx is then copied from the column, so the column
            // value wins over any idx stored in the JSON.
            await foreach (var rows in PelbeVanDb.MySQLStreamAsync<StaffAttendance>(query, r =>
            {
                var row = new StaffAttendance
                {
                    Moredetails = ZendeRixHelper.TryDeserialize<StaffAttModel>(r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString("moredetails")) ?? new StaffAttModel(),
                    Idx = r.IsDBNull(r.GetOrdinal("idx")) ? "" : r.GetString("idx")
                };
                row.Moredetails.idx = row.Idx;
                return row;
            }))
            {
                _tempStaff = new StaffAttModel();
                _tempStaff = rows.Moredetails;
                // AddDefaultStaffAtt receives a ShallowCopy of the streamed model.
                PelbevanPref._staffAttendenceList.AddDefaultStaffAtt(_tempStaff.ShallowCopy());
            }
        }

        /// <summary>
        /// Validates and saves the member held in _staffM.StaffSingle, then disposes that entry and
        /// reloads the whole list. Status is compared in lower case: 'half day' sets Absent to 0.5,
        /// any other status except 'absent' sets it to 1 and takes the supplied check-in and
        /// check-out times, and 'absent' keeps Absent as it was and blanks both times.
        /// </summary>
        public static async Task AttendanceRegister(StaffAttList _staffM, TimeSpan? chckin = null, TimeSpan? chkout = null)
        {
            // These tests catch empty strings, not null. A null StaffId or Status passes them,
            // fails the IsNullOrEmpty test below and skips the save, yet the entry is still
            // disposed and the list reloaded.
            if (_staffM.StaffSingle.StaffId == "")
            {
                MessageBox2.GetService().Alert("Select any staff to continue");
                return;
            }
            if (_staffM.StaffSingle.Status == "")
            {
                MessageBox2.GetService().Alert("Select attendence status");
                return;
            }
            if (!string.IsNullOrEmpty(_staffM.StaffSingle.StaffId) && !string.IsNullOrEmpty(_staffM.StaffSingle.Status))
            {
                if (_staffM.StaffSingle.Status.ToLower() != "absent")
                {
                    if (_staffM.StaffSingle.Status.ToLower() == "half day")
                    {
                        _staffM.StaffSingle.Absent = 0.5;
                    }
                    else
                    {
                        _staffM.StaffSingle.Absent = 1;
                    }
                    // Update Checkin and Checkout from the updated TimeSpan values
                    if (chckin.HasValue)
                        _staffM.StaffSingle.Checkin = DateTime.Today.Add(chckin.Value).ToString("hh:mm tt");

                    // Times are stored as 12-hour text in the current culture, for check-in above
                    // as for check-out here: 14:05 becomes '02:05 PM'. A null argument keeps the
                    // time text already on the model.
                    if (chkout.HasValue)
                        _staffM.StaffSingle.Checkout = DateTime.Today.Add(chkout.Value).ToString("hh:mm tt");
                }
                else
                {
                    _staffM.StaffSingle.Checkin = "";
                    _staffM.StaffSingle.Checkout = "";
                }
                // The Debug calls report the received times; nothing in these branches changes the
                // model.
                if (chckin.HasValue)
                {
                    MessageBox2.GetService().Debug("Checkin Value: " + DateTime.Today.Add(chckin.Value).ToString("hh:mm tt"));
                }
                else
                {
                    MessageBox2.GetService().Debug("Checkin is null.");
                }

                if (chkout.HasValue)
                {
                    MessageBox2.GetService().Debug("Checkout Value: " + DateTime.Today.Add(chkout.Value).ToString("hh:mm tt"));
                }
                else
                {
                    MessageBox2.GetService().Debug("Checkout is null.");
                }


                // Serialize _staff to JSON
                if (string.IsNullOrEmpty(_staffM.StaffSingle.idx))
                {
                    _staffM.StaffSingle.idx = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.attendance, true);
                }
                // The JSON is produced after idx is assigned, so the stored document carries the
                // new idx too.
                var jsonAtt = Newtonsoft.Json.JsonConvert.SerializeObject(_staffM.StaffSingle, ZendeRixHelper.JsonSettings);
                string attDate = _staffM.StaffSingle.Datefrm.ToString("yyyy-MM-dd");
                string staffId = PelbeVanDb.MEs(_staffM.StaffSingle.StaffId ?? "");
                int shiftId = _staffM.StaffSingle.ShiftId;
                string idx = PelbeVanDb.MEs(_staffM.StaffSingle.idx);

                // Editing chooses between inserting a new row and updating the row found by idx,
                // with 'Added' or 'Updated' passed to MySQLWorkAsync as its message.
                if (!_staffM.StaffSingle.Editing)
                {
                    string insertQuery = $"INSERT INTO `staff_attendance` (`idx`, `att_date`, `staff_id`, `shift_id`, `moredetails`) " +
                                         $"VALUES ('{idx}', '{attDate}', '{staffId}', {shiftId}, '{PelbeVanDb.MEs(jsonAtt)}');";
                    await PelbeVanDb.MySQLWorkAsync(insertQuery, "Added");
                }
                else
                {
                    string updateQuery = $"UPDATE `staff_attendance` SET `moredetails`='{PelbeVanDb.MEs(jsonAtt)}', `att_date`='{attDate}', `staff_id`='{staffId}', `shift_id`={shiftId} WHERE `idx` = '{idx}'";
                    await PelbeVanDb.MySQLWorkAsync(updateQuery, "Updated");
                }
            }
            // StaffSingle is disposed once the save step is done, and LoadStaffAttendence then
            // rebuilds the list from the table.
            _staffM.StaffSingle.Dispose();
            await LoadStaffAttendence(_staffM);
        }

        /// <summary>
        /// Rebuilds _staffM from every staff_attendance row, with no date or staff filter. The row
        /// mapper reads just moredetails and idx; the JSON model supplies the rest, with idx
        /// overwritten from the column. Each model gets InputChange before a ShallowCopy of it is
        /// added.
        /// </summary>
        public static async Task LoadStaffAttendence(StaffAttList _staffM)
        {
            var sql = @"SELECT s.`moredetails`, s.`idx`, ss.fname_staff, s.id,
                    s.`att_date` AS 'Datefrm',
                    s.`staff_id` AS 'StaffName',
                    COALESCE(moredetails->>'$.Status','') AS 'Status'
                    FROM `staff_attendance` s
                    LEFT OUTER JOIN `staff_register` ss ON ss.id = s.`staff_id`";
            bool hasRows = false;
            await foreach (var rows in PelbeVanDb.MySQLStreamAsync<StaffAttendance>(sql, r =>
            {
                var row = new StaffAttendance
                {
                    Moredetails = ZendeRixHelper.TryDeserialize<StaffAttModel>(r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString("moredetails")) ?? new StaffAttModel(),
                    Idx = r.IsDBNull(r.GetOrdinal("idx")) ? "" : r.GetString("idx")
                };
                row.Moredetails.idx = row.Idx;
                return row;
            }))
            {
                // Clear the collection on the first successful call.
                if (!hasRows)
                {
                    hasRows = true;
                    // Because this runs on the first row rather than before the query, an empty
                    // result leaves _staffM as it was.
                    _staffM.Dispose();
                }
                var temp = rows.Moredetails.ShallowCopy();

                temp.InputChange();
                _staffM.AddStaffAtt(temp.ShallowCopy());
            }
        }

        /// <summary>
        /// Reloads the shared employee list and returns the entry whose id matches, or a new empty
        /// StaffDb when none does, so callers get no null.
        /// </summary>
        public static async Task<HrmModel.StaffDb> StaffLoad(string id)
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            if (!PelbevanPref._hrmModel.EmployeeList.Any(x => x.id == id))
            {
                return new HrmModel.StaffDb();
            }
            return PelbevanPref._hrmModel.EmployeeList.First(x => x.id == id);
        }

        public static async Task StaffBillList(HrmModel.StaffDb _staffdata)
        {
            try
            {
                var _mainQuery = $" SELECT @a:=@a+1 AS 'Slno', x.* FROM (SELECT `Agent`, `fname_staff`, InvoiceNo, `Date`, `TotalAmount`, " +
                $" `commi` AS 'BillerPoint' FROM agentac a LEFT OUTER JOIN (SELECT fname_staff, idstaff_register FROM staff_register)s ON " +
                $" s.idstaff_register = a.`agent` WHERE (`Date` BETWEEN '{_staffdata.HRMmore.StaffBillDetails.SearchStaffBill.Datefrom.ToString(@"yyyy-MM-dd")}' " +
                $" AND '{_staffdata.HRMmore.StaffBillDetails.SearchStaffBill.Dateto.ToString(@"yyyy-MM-dd")}') AND `Agent` = '{PelbeVanDb.MEs($"{_staffdata.id_staff_reg}")}' " +
                $"AND COALESCE(CASE WHEN JSON_VALID(a.moredetails) THEN a.moredetails->>'$.BillStatus' ELSE null END, '') != 'Disabled')x,(SELECT @a:= 0) AS a ";
                await Task.Delay(1);
                bool _norows = false;
                // BillingList is emptied first, but BillerBillList and InputChange are reached
                // only when at least one row streams in, so an empty result leaves the earlier
                // BillerBillList in place.
                _staffdata.HRMmore.StaffBillDetails.BillingList.Clear();
                // Slno, BillerPoint and TotalAmount are read as text with GetString and turned
                // into numbers when the report model is built.
                await foreach (var rows in PelbeVanDb.MySQLStreamAsync<StaffBillListModel>(_mainQuery, r => new StaffBillListModel
                {
                    Date = r.GetDateTime("Date"),
                    InvNo = r.GetString("InvoiceNo"),
                    Slno = r.GetString("Slno"),
                    BillerPoint = r.GetString("BillerPoint"),
                    TotalAmount = r.GetString("TotalAmount"),
                }))
                {
                    _norows = true;
                    var _add = new InvoiceReportModel
                    {
                        InvoiceDate = DateTime.Parse(rows.Date.ToString()),
                        InvoiceNo = rows.InvNo.ToString(),
                        Slno = (int)ZendeRixHelper.ToDouble(rows.Slno),
                        BillerPoint = rows.InvNo.ToString() == "Redeem Point" ? ZendeRixHelper.ToDouble(rows.BillerPoint.ToString()) * -1 : ZendeRixHelper.ToDouble(rows.BillerPoint.ToString()),
                        TotalWithFreight = ZendeRixHelper.ToDouble(rows.TotalAmount.ToString()),
                    };
                    _staffdata.HRMmore.StaffBillDetails.AddReportModel(_add.ShallowCopy());
                }
                if (_norows)
                {
                    // The flags are tried in the order ShowAllBill, ShowEarnedBill,
                    // ShowRedeemBill, and the first true one decides; with none set BillerBillList
                    // keeps its value. 'Redeemed' is the InvoiceNo written by
                    // SaveStaffPointRedeemed, so the earned view holds every other row.
                    if (_staffdata.HRMmore.StaffBillDetails.ShowAllBill)
                    {
                        _staffdata.HRMmore.StaffBillDetails.BillerBillList = _staffdata.HRMmore.StaffBillDetails.BillingList.ToList();
                    }
                    else if (_staffdata.HRMmore.StaffBillDetails.ShowEarnedBill)
                    {
                        _staffdata.HRMmore.StaffBillDetails.BillerBillList = _staffdata.HRMmore.StaffBillDetails.BillingList.Where(x => x.InvoiceNo != "Redeemed").ToList();
                    }
                    else if (_staffdata.HRMmore.StaffBillDetails.ShowRedeemBill)
                    {
                        _staffdata.HRMmore.StaffBillDetails.BillerBillList = _staffdata.HRMmore.StaffBillDetails.BillingList.Where(x => x.InvoiceNo == "Redeemed").ToList();
                    }
                    _staffdata.HRMmore.StaffBillDetails.InputChange();
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message);
            }
        }

        /// <summary>
        /// Turns loyalty points into a wallet entry for the member after three checks:
        /// ConvertRedeem may not exceed BalanceRedeem, may not be below MinRedeem, and must be
        /// above zero. With BalanceRedeem 200 and MinRedeem 50, a value of 100 passes and 30 stops
        /// at the minimum. Both inserts go to MySQLWorkAsync as one text, after which the redeem
        /// entry is disposed, the card hidden and the bill list reloaded.
        /// </summary>
        public static async Task SaveStaffPointRedeemed(HrmModel.StaffDb _Staffreg)
        {
            try
            {
                if (_Staffreg.HRMmore.StaffBillDetails.RedeemPointSingle.ConvertRedeem > _Staffreg.HRMmore.StaffBillDetails.RedeemPointSingle.BalanceRedeem)
                {
                    MessageBox2.GetService().Alert("You have only " + _Staffreg.HRMmore.StaffBillDetails.RedeemPointSingle.BalanceRedeem + " Points ");
                    return;
                }
                if (_Staffreg.HRMmore.StaffBillDetails.RedeemPointSingle.MinRedeem > _Staffreg.HRMmore.StaffBillDetails.RedeemPointSingle.ConvertRedeem)
                {
                    MessageBox2.GetService().Alert("You must have Min Redeem point " + _Staffreg.HRMmore.StaffBillDetails.RedeemPointSingle.MinRedeem + " ");
                    return;
                }
                if (_Staffreg.HRMmore.StaffBillDetails.RedeemPointSingle.ConvertRedeem > 0)
                {
                    var jsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(new SalesPointMoredetails()
                    {
                        BillerId = PelbevanPref._runtime.LoginData.userId,
                    }, ZendeRixHelper.JsonSettings);
                    string date = DateTime.Now.ToString(@"yyyy-MM-dd");
                    string staffRegId = PelbeVanDb.MEs($"{_Staffreg.id_staff_reg}");
                    // The acctransaction row takes its date from CURRENT_DATE() on the server,
                    // while the agentac row below uses the client's DateTime.Now; its moredetails
                    // is '{}', and jsonStr goes to agentac instead.
                    var _qry = $" INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES \r\n                            ('-7','" + staffRegId + "', '" + _Staffreg.HRMmore.StaffBillDetails.RedeemPointSingle.ConvertRedeem.ToString() + "', CURRENT_DATE(),'Wallet','','Loyalty Point','','{}',''); ";


                    // Division runs before the sign flip: ConvertRedeem 100 with PointCash 2 gives
                    // -50, stored as commi, while commiAmd keeps 100 and InvoiceNo is 'Redeemed',
                    // which StaffBillList uses to split its views.
                    double billerpoint = _Staffreg.HRMmore.StaffBillDetails.RedeemPointSingle.ConvertRedeem / _Staffreg.HRMmore.StaffBillDetails.RedeemPointSingle.PointCash * -1;
                    var _qry2 = $" INSERT INTO `agentac` (Agent, commi, commiAmd, InvoiceNo, TotalAmount, Date, moredetails) VALUES ('" + staffRegId + "', '" + billerpoint.ToString() + @"',
                                '" + _Staffreg.HRMmore.StaffBillDetails.RedeemPointSingle.ConvertRedeem.ToString() + "', 'Redeemed', 0, '" + date + "', '" + PelbeVanDb.MEs(jsonStr) + "'); ";

                    await PelbeVanDb.MySQLWorkAsync(_qry + _qry2, "Successfully Redeemed Point!");
                    _Staffreg.HRMmore.StaffBillDetails.RedeemPointSingle.Dispose();
                    _Staffreg.HRMmore.StaffBillDetails.RedeemCardShow = false;
                    await StaffBillList(_Staffreg);
                }
                else
                {
                    MessageBox2.GetService().Alert("Please Enter Redeem Point", "Redeem point was null");
                }

            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message);
            }
        }


        /// <summary>
        /// The leave kinds a payroll row offers: copies of the organisation's active kinds, none
        /// ticked. Paid Leave is left out when the member is not entitled to it and carries the
        /// member's allowance otherwise (HRMmoreDetails.ResolvePaidLeaveSettings).
        /// </summary>
        private static List<StaffLeavesModel> BuildEmployeeLeaveTypes(HRMmoreDetails md)
        {
            var (monthly, annual, paidEnabled) = HRMmoreDetails.ResolvePaidLeaveSettings(md);
            var list = new List<StaffLeavesModel>();
            // A null _orgRules or a null LeavesModel gives an empty result, and kinds with
            // ActiveLeave false are skipped.
            foreach (var kind in (PelbevanPref._orgRules?.LeavesModel ?? new ObservableCollection<StaffLeavesModel>()).Where(x => x.ActiveLeave))
            {
                // The name is trimmed and compared without case, so ' paid leave ' matches as
                // well.
                bool isPaid = string.Equals((kind.NewLeaveMode ?? "").Trim(), "Paid Leave", StringComparison.OrdinalIgnoreCase);
                if (isPaid && !paidEnabled) continue;
                var copy = kind.ShallowCopy();
                copy.IsSelect = false;
                if (isPaid) { copy.PM = monthly; copy.PY = annual; }
                list.Add(copy);
            }
            return list;
        }

        /// <summary>
        /// Rebuilds _staffM.staffLeaves, doing nothing when StaffId is empty, after reloading
        /// default-range attendance through Staff_AttendenceLoad. With existing staffLeaves, a
        /// ShallowCopy of each is appended to EmployeeLeaveList; then, for every attendance record
        /// of this member, a leave whose LeaveEf month equals the record's Datefrm month is removed
        /// when the member's non-'Manual Entry' Absent total is above zero, and the remaining list
        /// becomes staffLeaves.
        /// </summary>
        public static async Task LoadStaffLeave(StaffAttModel _staffM)
        {
            if (!string.IsNullOrEmpty(_staffM.StaffId))
            {
                await Staff_AttendenceLoad();
                if (_staffM.staffLeaves != null)
                {
                    foreach (var item in _staffM.staffLeaves)
                    {
                        _staffM.EmployeeLeaveList.Add(item.ShallowCopy());
                    }
                    if (PelbevanPref._staffAttendenceList.staffAttModels.Any(x => x.StaffId == _staffM.StaffId))
                    {
                        foreach (var staff in PelbevanPref._staffAttendenceList.staffAttModels.Where(x => x.StaffId == _staffM.StaffId))
                        {
                            var _sel = new StaffLeavesModel();
                            if (PelbevanPref._staffAttendenceList.staffAttModels.Where(x => x.StaffId == _staffM.StaffId && x.Status != "Manual Entry").Sum(x => x.Absent) > 0 && _staffM.EmployeeLeaveList.Where(x => x.LeaveEf != null && DateTime.Parse(x.LeaveEf.ToString()).Month == DateTime.Parse(staff.Datefrm.ToString()).Month).Count() > 0)
                            {
                                _sel = _staffM.EmployeeLeaveList.Where(x => x.LeaveEf != null && DateTime.Parse(x.LeaveEf.ToString()).Month == DateTime.Parse(staff.Datefrm.ToString()).Month).First();
                            }
                            _staffM.EmployeeLeaveList.Remove(_sel);
                        }
                    }
                    _staffM.staffLeaves = _staffM.EmployeeLeaveList.ToList();
                }
                else
                {
                    // Without staffLeaves the list is 'Loss of Pay' followed by the organisation's
                    // LeavesModel as it stands, without the ActiveLeave filter used elsewhere in
                    // this class.
                    _staffM.staffLeaves = new List<StaffLeavesModel>() { new StaffLeavesModel() { NewLeaveMode = "Loss of Pay" } }.Concat(PelbevanPref._orgRules.LeavesModel).ToList();
                }
            }
        }

        /// <summary>
        /// Deletes attendance by idx after a Yes/No prompt; errors are shown with ShowE and also
        /// sent to Debug. A null model and a No answer both end in 'No Row Selected', and an empty
        /// idx deletes nothing.
        /// </summary>
        public static async Task DeleteStaffAtt(StaffAttModel _staffM)
        {
            if (_staffM != null && await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    var roew = _staffM.idx;
                    if (!string.IsNullOrEmpty(roew))
                    {
                        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `staff_attendance` WHERE `idx` = '" + PelbeVanDb.MEs(roew) + "';", "Deleted");
                    }
                }

                catch (Exception ex)
                {
                    MessageBox2.GetService().ShowE(ex.Message);
                    MessageBox2.GetService().Debug(ex.Message);
                }
            }
            else
            {
                MessageBox2.GetService().ShowI("No Row Selected");
            }
        }

    
        /// <summary>
        /// Opens the day sheet for _staffM.DefaultDate. If no staff_attendance row for that date
        /// carries an idx, new rows are built for ticked staff (Attend) through AddEmployeeList and
        /// the save button is shown. Otherwise every row with the found idx is loaded for editing,
        /// its times and leave choices rebuilt, punch logs attached from attendance_logs, and
        /// ticked staff without a row appended. Errors go to Debug.
        /// </summary>
        public static async Task LoadAttendenceEmployee(Models.StaffAttList _staffM)
        {
            try
            {
                if (_staffM.staffList.Any(x => x.Attend))
                {
                    string staffFilter = string.Join(", ", _staffM.staffList.Where(x => x.Attend).Select(x => x.id_staff_reg));
                    string staffCondition = $" AND `idstaff_register` IN ({staffFilter}) ";
                }

                // _staffM is reset through Dispose before anything is added, and DefaultDate is
                // read after that call.
                _staffM.Dispose();
                string dateFormatted = _staffM.DefaultDate.ToString("yyyy-MM-dd");

                // Check attendance by att_date column (fast)
                _staffM.AttendenceId = await PelbeVanDb.MySQLStringAsync("SELECT `idx` FROM `staff_attendance` WHERE `att_date` = '" + dateFormatted + "' AND `idx` != '' LIMIT 1", "") ?? "";
                
                // Fallback: check moredetails.Datefrm for records that might not have att_date populated
                if (string.IsNullOrEmpty(_staffM.AttendenceId))
                {
                    // The fallback compares the first ten characters of the JSON Datefrm, its date
                    // part, and reads idx from the JSON rather than from the column; rows with
                    // invalid JSON are kept out by JSON_VALID.
                    _staffM.AttendenceId = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(moredetails->>'$.idx','') FROM `staff_attendance` WHERE JSON_VALID(moredetails) AND LEFT(COALESCE(moredetails->>'$.Datefrm',''), 10) = '" + dateFormatted + "' AND moredetails->>'$.idx' IS NOT NULL LIMIT 1", "") ?? "";
                }

                // An empty result from both lookups means no sheet exists yet for the date.
                if (string.IsNullOrEmpty(_staffM.AttendenceId))
                {
                    await AddEmployeeList(_staffM, _staffM.staffList.Where(x => x.Attend).ToList());
                    _staffM.ShowSaveButton = true;
                    return;
                }

                // If AttendenceId exist for this date give an new  option in messagebox to show edit of current data
                MessageBox2.GetService().ShowN("Already Attendance taken for this date. Do you want to edit?",
                  "Edit Attendance");

                // Loading goes on right after the notice, with no answer read from it; every row
                // sharing the sheet's idx is fetched, and rows opened here start with IsEditable
                // false.
                string sql = $"SELECT * FROM `staff_attendance` WHERE `idx` = '{PelbeVanDb.MEs(_staffM.AttendenceId)}'";
                await foreach (var staff_attendance in PelbeVanDb.MySQLStreamAsync(sql, r =>
                {
                    var sta = new Models.Sealed.StaffAttendance
                    {
                        Moredetails = ZendeRixHelper.TryDeserialize<Models.StaffAttModel>(
                            r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString("moredetails")) ?? new Models.StaffAttModel(),
                        Idx = r.IsDBNull(r.GetOrdinal("idx")) ? "" : r.GetString("idx"),
                    };

                    sta.Moredetails.idx = sta.Idx;
                    return sta;
                }))
                {
                    var staffAtt = staff_attendance.Moredetails;

                    staffAtt.IsEditable = false;
                    // The matching member in the shared EmployeeList is marked Attend, and the
                    // model's enroll ids are rebuilt from that member's zkDeviceEnrolls values
                    // plus zkId when set.
                    if (Models.Sealed.PelbevanPref._hrmModel.EmployeeList.Any(x => x.id_staff_reg == staffAtt.StaffId))
                    {
                        var _staff = Models.Sealed.PelbevanPref._hrmModel.EmployeeList.First(x => x.id_staff_reg == staffAtt.StaffId);
                        _staff.Attend = true;
                        staffAtt.zkAllEnrollIds = [.. _staff.HRMmore.zkDeviceEnrolls.Values];
                        if (!string.IsNullOrEmpty(_staff.HRMmore.zkId)) staffAtt.zkAllEnrollIds.Add(_staff.HRMmore.zkId);
                    }
				    
                    // Datefrm gets the check-in time on its own date. Dateto keeps its own date
                    // when that is not before Datefrm's, else takes Datefrm's date, and a
                    // check-out earlier than check-in on the same date moves it one day on:
                    // check-in 22:00 with check-out 06:00 gives a Dateto of 06:00 the following
                    // day.
                    if (staffAtt.TimeCheckIn != null && staffAtt.TimeCheckOut != null)
                    {
                        staffAtt.Datefrm = new DateTime(staffAtt.Datefrm.Year, staffAtt.Datefrm.Month, staffAtt.Datefrm.Day, staffAtt.TimeCheckIn.Value.Hours, staffAtt.TimeCheckIn.Value.Minutes, staffAtt.TimeCheckIn.Value.Seconds);

                        DateTime effReportedDatetoDate = (staffAtt.Dateto.Date >= staffAtt.Datefrm.Date)
                            ? staffAtt.Dateto.Date
                            : staffAtt.Datefrm.Date;

                        // Calculate TO date using same day in case of Overnight shift is selected, otherwise wierd hours calculation triggered.
                        if (staffAtt.TimeCheckOut < staffAtt.TimeCheckIn && effReportedDatetoDate == staffAtt.Datefrm.Date)
                            effReportedDatetoDate = staffAtt.Datefrm.Date.AddDays(1);
                        staffAtt.Dateto = new DateTime(effReportedDatetoDate.Year, effReportedDatetoDate.Month, effReportedDatetoDate.Day, staffAtt.TimeCheckOut.Value.Hours, staffAtt.TimeCheckOut.Value.Minutes, staffAtt.TimeCheckOut.Value.Seconds);
                    }

                    // Editing true sends a later SaveSingleAttendance down its UPDATE path.
                    staffAtt.Editing = true;
                    staffAtt.EmployeeLeaveList.Clear();

                    // Leave choices are rebuilt as 'Loss of Pay' plus the active organisation
                    // kinds. The kinds are the organisation's own objects, not copies, so the
                    // IsSelect and PY values set below also land on
                    // PelbevanPref._orgRules.LeavesModel.
                    List<Models.StaffLeavesModel> filteredModel = new List<Models.StaffLeavesModel>{
                    new Models.StaffLeavesModel { NewLeaveMode = "Loss of Pay" }}
                        .Concat([.. Models.Sealed.PelbevanPref._orgRules.LeavesModel.Where(x => x.ActiveLeave)]).ToList();
                    staffAtt.EmployeeLeaveList = new ObservableCollection<Models.StaffLeavesModel>(filteredModel);

                    // A kind is ticked when a SingleLeaveList entry has the same NewLeaveMode, and
                    // takes that entry's PY; with an empty SingleLeaveList the IsSelect values are
                    // left as they were.
                    if (staffAtt.SingleLeaveList.Count > 0)
                    {
                        // Mark IsSelect based on leave availability
                        foreach (var item in staffAtt.EmployeeLeaveList.ToList())
                        {
                            item.IsSelect = false;
                            staffAtt.SingleLeaveList.ToList().ForEach(single =>
                            {
                                if (single.NewLeaveMode == item.NewLeaveMode)
                                {
                                    item.IsSelect = true;
                                    item.PY = single.PY;
                                }
                            });
                        }
                    }

                    // Selected names and their BalLeave values are joined with ', ' in the same
                    // order, so the nth balance belongs to the nth name.
                    staffAtt.SelectedLeaveModes = string.Join(", ", staffAtt.EmployeeLeaveList.ToList().Where(x => x.IsSelect).Select(x => x.NewLeaveMode));
                    staffAtt.BalanceLeaves = string.Join(", ", staffAtt.EmployeeLeaveList.Where(x => x.IsSelect).Select(x => x.BalLeave));
                    staffAtt.InputChange();
                    // AttendenceId takes the loaded row's idx, which equals the sheet idx because
                    // the query matched on it.
                    _staffM.AttendenceId = staffAtt.idx;
                    _staffM.AddStaffList(staffAtt.StaffId);
                    _staffM.AddStaffAtt(staffAtt.ShallowCopy());
                }


                // Populate logs for all staff in bulk.
                if (!string.IsNullOrEmpty(_staffM.AttendenceId))
                {
                    // Punches are read once for the whole sheet in punch_time order and given to
                    // the first model whose StaffId equals the trimmed staff_id; punches with no
                    // matching model are dropped.
                    var attId = PelbeVanDb.MEs(_staffM.AttendenceId);
                    string sqlLogs = $"SELECT `staff_id`, `punch_time`, `in_out`, `machine_id` FROM `attendance_logs` WHERE `attendance_id` = '{attId}' ORDER BY `punch_time`";
                    
                    await foreach (var logRow in PelbeVanDb.MySQLStreamAsync(sqlLogs, r => (
                        StaffId: r.GetString("staff_id").Trim(),
                        PunchTime: r.GetDateTime("punch_time"),
                        InOut: r.GetInt32("in_out"),
                        Mid: r.GetInt32("machine_id")
                    )))
                    {
                        var item = _staffM.staffAttModels?.FirstOrDefault(x => x.StaffId == logRow.StaffId);
                         if (item != null) {
                             item.AddLogs(new Models.AttendanceLogs {
                                 time = logRow.PunchTime,
                                 inOut = logRow.InOut,
                                 mid = logRow.Mid
                             });
                         }
                    }
                }

                // Missing employees added with new list saftey
                if (_staffM.staffList.Where(x => x.Attend).Any(x => !_staffM.staffAttModels.Select(a => a.StaffId).Contains(x.id_staff_reg)))
                    await AddEmployeeList(_staffM, _staffM.staffList.Where(x => x.Attend && !_staffM.staffAttModels.Select(a => a.StaffId).Contains(x.id_staff_reg)).ToList());

                // Ticked staff without a row on the opened sheet have just been given fresh rows
                // by AddEmployeeList, so a sheet grows when more staff are ticked. The save button
                // stays hidden on this path; the new-sheet path above is where it is set true.
                _staffM.ShowSaveButton = false;
            }
            catch (Exception e)
            {
                MessageBox2.GetService().Debug(e.Message);
            }
        }


        /// <summary>
        /// Builds one new attendance model per given member for _staffM.DefaultDate and adds a
        /// ShallowCopy of it to _staffM. Check-in and check-out come from the member's WorkingX
        /// schedule for that weekday in staff_register and are placed on Datefrm and Dateto. A null
        /// or empty list adds nothing, and an exception, such as text that TimeSpan.Parse rejects,
        /// goes to Debug and stops the loop, keeping the rows added before it.
        /// </summary>
        public static async Task AddEmployeeList(Models.StaffAttList _staffM, List<Models.HrmModel.StaffDb> attendanceStaff)
        {
            try
            {
                if (attendanceStaff != null && attendanceStaff.Any())
                {
                    int totalRows = attendanceStaff.Count;
                    int processedRows = 0;

                    foreach (var item in attendanceStaff)
                    {
                        // Employee Attendance
                        Models.StaffAttModel staffAtt = new Models.StaffAttModel
                        {
                            StaffId  = item.id_staff_reg,
                            StaffName = item.FullName,
                            zkId = item.HRMmore.zkId,
                            zkAllEnrollIds = [.. item.HRMmore.zkDeviceEnrolls.Values],
                            EmployeeId = string.IsNullOrEmpty(item.HRMmore.employeeid) ? item.HRMmore.zkId : item.HRMmore.employeeid,
                            Designation = item.Job ?? "",
                            ShiftId = item.HRMmore.DefaultShiftId,
                            IsCheckingTime =false,
                            Datefrm = _staffM.DefaultDate,
                        };


                        // zkId joins the device enroll ids when set, so the list holds both the
                        // per-device ids and zkId.
                        if (!string.IsNullOrEmpty(staffAtt.zkId)) staffAtt.zkAllEnrollIds.Add(staffAtt.zkId);
                        string day = staffAtt.Datefrm.ToString("ddd", System.Globalization.CultureInfo.InvariantCulture).ToLower();
                        string staff_id = PelbeVanDb.MEs(staffAtt.StaffId ?? "");
                        // "ddd" gives the invariant culture's abbreviated day name, lower-cased
                        // here, such as "mon" → WorkingX.monF and WorkingX.monT. A missing key
                        // yields 00:00:00.
                        string sql_Dt = $"SELECT COALESCE((`moredetails`->>'$.WorkingX.{day}F'),'00:00:00') FROM `staff_register` WHERE `idstaff_register`='{staff_id}';";
                        string sql_Tt = $"SELECT COALESCE((`moredetails`->>'$.WorkingX.{day}T'),'00:00:00') FROM `staff_register` WHERE `idstaff_register`='{staff_id}';";

                        // Both lookups start before either is awaited; after WhenAll the awaits
                        // below return the finished results at once.
                        var t1Task = PelbeVanDb.MySQLStringAsync(sql_Dt, ""); // PArallel processing, as it was slow
                        var t2Task = PelbeVanDb.MySQLStringAsync(sql_Tt, ""); // PArallel processing, as it was slow
                        await Task.WhenAll(t1Task, t2Task);
                        // A stored value such as '09:30:00' parses to 9.5 hours, and the
                        // '00:00:00' default gives midnight.
                        staffAtt.TimeCheckIn = TimeSpan.Parse(await t1Task);
                        staffAtt.TimeCheckOut = TimeSpan.Parse(await t2Task);

                        staffAtt.Datefrm = new DateTime(staffAtt.Datefrm.Year, staffAtt.Datefrm.Month, staffAtt.Datefrm.Day,
                            staffAtt.TimeCheckIn.Value.Hours, staffAtt.TimeCheckIn.Value.Minutes, staffAtt.TimeCheckIn.Value.Seconds);
                        // Dateto starts on Datefrm's date and moves one day on when check-out is
                        // earlier than check-in: 21:00 to 05:00 ends at 05:00 the next day, while
                        // equal times stay on one date.
                        DateTime effReportedDatetoDate = staffAtt.Datefrm.Date;
                        // Calculate TO date using same day in case of Overnight shift is selected, otherwise wierd hours calculation triggered.
                        if (staffAtt.TimeCheckOut < staffAtt.TimeCheckIn) effReportedDatetoDate = effReportedDatetoDate.AddDays(1);
                        staffAtt.Dateto = new DateTime(effReportedDatetoDate.Year, effReportedDatetoDate.Month, effReportedDatetoDate.Day,
                            staffAtt.TimeCheckOut.Value.Hours, staffAtt.TimeCheckOut.Value.Minutes, staffAtt.TimeCheckOut.Value.Seconds);

                        // DefaultLeaveChecking and InputChange1 run after both times are set, and
                        // IsCheckingTime, false from the initializer, becomes true after both
                        // calls.
                        staffAtt.DefaultLeaveChecking();
                        staffAtt.InputChange1();
                        staffAtt.IsCheckingTime = true;
                        _staffM.AddStaffAtt(staffAtt.ShallowCopy());

                         processedRows++;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox2.GetService().Debug(e.Message);
            }
        }

        /// <summary>
        /// Rebuilds _payroll.Data with one row per qualifying active employee for the
        /// dateFrom..dateTo period, after fetching balances and attendance summaries for all of
        /// them in parallel. Per employee it skips missing or 'Free service' wage types and staff
        /// with no working days unless they have attendance in DefaultAttendence, collects dates
        /// already paid in earlier runs, sets NumDays, pre-fills a positive balance as a deduction,
        /// builds leave options and overtime, then prices the row by wage type. An exception is
        /// shown with ShowE and stops the build, keeping the rows added so far.
        /// </summary>
        public static async Task LoadEmployees(PayrollVM _payroll)
        {
            try
            {
                await PelbevanPref._hrmModel.LoadEmployeeList();
                int index = 1;
                _payroll.Data.Clear();

                // ActiveEmployeeList is read after LoadEmployeeList has refreshed it. The period
                // length below counts both ends: a 1st-to-15th period gives 15, a single day gives
                // 1, and a reversed range is held at 1 by Math.Max.
                var allEmployees = PelbevanPref._hrmModel.ActiveEmployeeList.ToList();

                // Use PayRoll period (not calendar month) so daily / time-based pay match imported attendance for these dates.
                double payrollPeriodDays = Math.Max(1, (_payroll.dateTo.Date - _payroll.dateFrom.Date).TotalDays + 1);

                // Warm up balance and attendance summary lookups in parallel.
                var balanceTasks = allEmployees.Select(emp => new
                {
                    id = emp.id,
                    Task = PelbeVanFinanceHelper.GetAccountBalance(emp.id, "")
                }).ToList();

                // GetAttendanceSummary is called with emp.id for the run's dates, so
                // staff_attendance rows are matched on that id.
                var attSummaryTasks = allEmployees
                    .Select(emp => new
                    {
                        id = emp.id,
                        Task = GetAttendanceSummary(emp.id, _payroll.dateFrom, _payroll.dateTo)
                    })
                    .ToList();

                // Wait for both caches to be populated
                await Task.WhenAll(balanceTasks.Select(x => (Task)x.Task).Concat(attSummaryTasks.Select(x => (Task)x.Task)));

                // Build lookup dictionaries for quick access
                var balanceLookup = balanceTasks.ToDictionary(x => x.id, x => x.Task.Result);
                // Result does not block here because WhenAll has completed. Both dictionaries are
                // keyed by emp.id, so two employees with the same id make ToDictionary throw,
                // which the catch shows and which ends the build.
                var attSummaryLookup = attSummaryTasks.ToDictionary(x => x.id, x => x.Task.Result);

                foreach (StaffDb _temp in allEmployees)
                {
                    // A null HRMmore or empty WageType skips the employee, and 'Free service' is
                    // matched trimmed and without case.
                    if (string.IsNullOrEmpty(_temp.HRMmore?.WageType)) continue;
                    if (string.Equals(_temp.HRMmore.WageType.Trim(), "Free service", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // ── Criteria: Do not show employees without Working Days configured ──
                    // A staff is considered to "have no Working Days" if EITHER of the following is true:
                    //   1. WorkingX is set and all 7 days are explicitly false.
                    //   2. The WeeklyOffDays string contains all 7 days of the week (Mon..Sun).
                    bool noWorkingDays = false;
                    if (_temp.HRMmore?.WorkingX != null)
                    {
                        var wx = _temp.HRMmore.WorkingX;
                        if (!wx.mon && !wx.tue && !wx.wed && !wx.thu && !wx.fri && !wx.sat && !wx.sun)
                        {
                            noWorkingDays = true;
                        }
                    }

                    if (!noWorkingDays)
                    {
                        if (!string.IsNullOrEmpty(_temp.HRMmore?.WeeklyOffDays))
                        {
                            var offDays = _temp.HRMmore.WeeklyOffDays.Split(',').Select(d => d.Trim()).Where(d => !string.IsNullOrEmpty(d)).ToList();
                            // Names must match exactly, case included: 'Mon, Tue, Wed, Thu, Fri,
                            // Sat, Sun' counts after trimming, while 'mon' or 'Monday' does not.
                            if (offDays.Count >= 7 &&
                                offDays.Contains("Mon") && offDays.Contains("Tue") &&
                                offDays.Contains("Wed") && offDays.Contains("Thu") &&
                                offDays.Contains("Fri") && offDays.Contains("Sat") &&
                                offDays.Contains("Sun"))
                            {
                                noWorkingDays = true;
                            }
                        }
                    }

                    // If there are no working days enabled, skip this staff entirely (UNLESS mass attendance was configured)
                    if (noWorkingDays)
                    {
                        // DefaultAttendence holds whatever range Staff_AttendenceLoad last loaded.
                        // A record counts when its StaffId, trimmed and without case, equals the
                        // member's id or id_staff_reg and its Datefrm..Dateto dates meet the
                        // payroll period.
                        bool hasMassAttendance = false;
                        if (PelbevanPref._staffAttendenceList?.DefaultAttendence != null)
                        {
                            hasMassAttendance = PelbevanPref._staffAttendenceList.DefaultAttendence.Any(att =>
                                (string.Equals(att.StaffId?.Trim(), _temp.id?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(att.StaffId?.Trim(), _temp.id_staff_reg?.Trim(), StringComparison.OrdinalIgnoreCase)) &&
                                att.Datefrm.Date <= _payroll.dateTo.Date &&
                                att.Dateto.Date >= _payroll.dateFrom.Date);
                        }

                        if (!hasMassAttendance)
                        {
                            continue;
                        }
                    }

                    // SlNo counts the employees that reach this point, so skipped staff leave no
                    // gaps in the numbering.
                    var _staffreg = _temp.ShallowCopy();

                    _staffreg.SlNo = index;
                    index++;

                    // Apply pending balance
                    double balanceDue = balanceLookup.TryGetValue(_staffreg.id, out var bal) ? bal : 0;

                    _staffreg.StartDate = _payroll.dateFrom;
                    _staffreg.EndDate = _payroll.dateTo;

                    // Track processed dates to prevent double payment
                    HashSet<DateTime> processedDates = new HashSet<DateTime>();
                    // Dates already paid for this member are gathered from earlier runs of the
                    // same wage type as _payroll.SelectedWageType. A run lists the member when a
                    // payrollSlaryStaff entry has SeqStaffId equal to a non-empty idx, or StaffId
                    // equal, without case, to the trimmed id or id_staff_reg.
                    if (_payroll.MoredetailsList != null)
                    {
                        foreach (var prevPayroll in _payroll.MoredetailsList)
                        {
                            // Infer the wage type from the period length when it was not stored
                            var currentWageType = prevPayroll.WageType?.Trim() ?? "";
                            if (string.IsNullOrEmpty(currentWageType))
                            {
                                double pDays = (prevPayroll.EndDate.Date - prevPayroll.StartDate.Date).TotalDays + 1;
                                // The inference matches CheckPayrollOverlap: a span of 28 to 31
                                // days counts as Monthly and any other length as Daily, so a 7-day
                                // run with no stored type is read as Daily.
                                currentWageType = pDays >= 28 && pDays <= 31 ? "Monthly" : "Daily";
                            }
                            if (string.Equals(currentWageType, _payroll.SelectedWageType, StringComparison.OrdinalIgnoreCase) &&
                                prevPayroll.payrollSlaryStaff != null &&
                                prevPayroll.payrollSlaryStaff.Any(s =>
                                    (!string.IsNullOrEmpty(_staffreg.idx) && s.SeqStaffId == _staffreg.idx) ||
                                    string.Equals(s.StaffId, _staffreg.id?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(s.StaffId, _staffreg.id_staff_reg?.Trim(), StringComparison.OrdinalIgnoreCase)))
                            {
                                // Each day of the earlier run is added, ends included, even days
                                // outside the current period; the NumDays count below takes just
                                // those inside it.
                                for (var d = prevPayroll.StartDate.Date; d <= prevPayroll.EndDate.Date; d = d.AddDays(1))
                                {
                                    processedDates.Add(d);
                                }
                            }
                        }
                    }
                    // For daily wage, a 15-day period with 5 of its days already paid gives
                    // NumDays 10, and a fully paid period gives 0.
                    _staffreg.ProcessedDates = processedDates;

                    // Sync NumDays: For daily wage, count only days NOT already processed in other runs
                    if ((_staffreg.HRMmore?.WageType ?? "").Trim().ToLowerInvariant() == "daily")
                    {
                        // Count already processed days within this payroll range
                        var processedCount = processedDates.Count(d => d >= _payroll.dateFrom.Date && d <= _payroll.dateTo.Date);
                        // Clamp NumDays so it never goes negative.
                        _staffreg.NumDays = Math.Max(0, payrollPeriodDays - processedCount);
                    }
                    else
                    {
                        _staffreg.NumDays = payrollPeriodDays; // Reset to period length for monthly/hourly
                    }

                    // Pending balance is pre-filled as deduction
                    if (balanceDue > 0)
                    {
                        // A positive balance overwrites Deduct; otherwise Deduct keeps the value
                        // from the copied employee.
                        _staffreg.BalanceD = balanceDue;
                        _staffreg.Deduct = balanceDue;
                    }

                    // Init leave list
                    _staffreg.EmployeeLeaveList = new ObservableCollection<StaffLeavesModel>(BuildEmployeeLeaveTypes(_staffreg.HRMmore));

                    _staffreg.LeaveCalc();
                    _staffreg.inputchange();

                    // Sync OTAmount from AttendanceSummary (pre-computed, no recomputation needed)
                    if (attSummaryLookup.TryGetValue(_staffreg.id, out var empSummary) && empSummary.TotalOvertimeHours > 0)
                    {
                        // Overtime hours are multiplied by OvertimeMultiplier directly, with no
                        // rate: 10 hours at 1.5 gives 15.00. A null HRMmore gives a multiplier of
                        // 0, and zero overtime hours leave OTAmount as copied.
                        var multiplier = _staffreg.HRMmore?.OvertimeMultiplier ?? 0;
                        _staffreg.OTAmount = Math.Round(empSummary.TotalOvertimeHours * multiplier, 2);
                    }

                    // Identify wage type, falling back to Monthly if null
                    var wageType = (_staffreg.HRMmore?.WageType ?? "Monthly").Trim().ToLowerInvariant();

                    // Daily, weekly and bi-weekly rows price SalaryDays from a per-day or per-week
                    // rate. Daily uses DailyRate, or salary_staff / 30 when that is not positive;
                    // weekly and bi-weekly use WeeklyRate, or salary_staff / 30 × 7. With
                    // salary_staff 30000 and no rates, 10 SalaryDays give 1000 × 10 = 10000 for
                    // daily and (7000 / 7) × 10 = 10000 for weekly.
                    if (wageType == "daily" || wageType == "weekly" || wageType == "bi-weekly" || wageType == "biweekly")
                    {
                        // Daily and weekly/biweekly staff get a single payroll row
                        // spanning the entire date range.
                        double daysCount = _staffreg.SalaryDays;

                        double monthlyAmount = wageType switch
                        {
                            "daily" => _staffreg.HRMmore.DailyRate > 0 ? _staffreg.HRMmore.DailyRate : _staffreg.salary_staff / 30d,
                            "weekly" => _staffreg.HRMmore.WeeklyRate > 0 ? _staffreg.HRMmore.WeeklyRate : (_staffreg.salary_staff / 30d) * 7d,
                            "bi-weekly" or "biweekly" => _staffreg.HRMmore.WeeklyRate > 0
                                ? _staffreg.HRMmore.WeeklyRate
                                : (_staffreg.salary_staff / 30d) * 7d,
                            _ => 0d
                        };

                        // Calculate total merged Basic
                        var basic = wageType switch
                        {
                            "daily" => Math.Round(daysCount * monthlyAmount, 2),
                            "weekly" => Math.Round((monthlyAmount / 7d) * daysCount, 2),
                            "bi-weekly" or "biweekly" => Math.Round((monthlyAmount / 7d) * daysCount, 2),
                            _ => 0d
                        };

                        _staffreg.BS = basic;

                        // Rebuild a single clean payroll earning row
                        _staffreg.PayrollEarnings.Clear();
                        // MonthlyAmount shows the rate times 26 for daily and times 4 for the
                        // other two, so 1000 per day reads 26000 and 7000 per week reads 28000;
                        // bi-weekly rows carry the 'Weekly Wage' name.
                        _staffreg.PayrollEarnings.Add(new PayrollEarningLineModel
                        {
                            ComponentName = wageType == "daily" ? "Daily Wage" : "Weekly Wage",
                            MonthlyAmount = Math.Round(monthlyAmount * (wageType == "daily" ? 26 : 4), 2),
                            EarnedAmount = basic
                        });

                        _staffreg.GrossSal = basic;

                        // Deductions
                        double pfEligibleBasic = Math.Min(basic, 15000);
                        // The PF base is capped at 15000: basic 20000 with HRMmore.PF 12 gives
                        // 15000 / 100 × 12 = 1800. WLF and INS spread the WFR and INS values by
                        // SalaryDays / 30, and TDS is a plain percentage of basic.
                        _staffreg.PF = Math.Round((pfEligibleBasic / 100) * _staffreg.HRMmore.PF, 2);
                        _staffreg.ESI = HRMmoreDetails.ComputeStatutoryEsiContribution(basic, _staffreg.HRMmore.ESI);
                        _staffreg.WLF = Math.Round((_staffreg.HRMmore.WFR / 30d) * daysCount, 2);
                        _staffreg.INS = Math.Round((_staffreg.HRMmore.INS / 30d) * daysCount, 2);
                        _staffreg.TDS = Math.Round((basic / 100) * _staffreg.HRMmore.TDS, 2);
                        _staffreg.PRO = 0;
                        // Deduct, including any pre-filled balance, is part of TotalDeduct, and
                        // NetSal is held at 0 when deductions exceed gross.
                        _staffreg.TotalDeduct = Math.Round(_staffreg.PF + _staffreg.ESI + _staffreg.TDS + _staffreg.WLF + _staffreg.INS + _staffreg.Deduct, 2);
                        _staffreg.NetSal = Math.Max(0, Math.Round(_staffreg.GrossSal - _staffreg.TotalDeduct, 2));
                        _staffreg.inputchange();

                        // Add exactly one row covering the PayRoll's entire start-end dates
                        _payroll.StaffRegAdd(_staffreg.ShallowCopy(), false);
                    }
                    // ── HOURLY: Use pre-computed AttendanceSummary (no recomputation) ──
                    else if (wageType == "hourly" && attSummaryLookup.TryGetValue(_staffreg.id, out var hourlySummary))
                    {
                        // Hourly pay is TotalWorkHours from the summary times HourlyRate, with a
                        // rate of 0 when HourlyRate is not positive, and OTAmount added on top.
                        // 160 hours at 100 plus 1500 overtime gives 17500, and PF on the capped
                        // 15000 at 12 is 1800.
                        var hourlyRate = _staffreg.HRMmore.HourlyRate > 0 ? _staffreg.HRMmore.HourlyRate : 0;
                        var hourlyBasic = Math.Round(hourlySummary.TotalWorkHours * hourlyRate, 2);
                        var otAmount = _staffreg.OTAmount;
                        var totalHourlyBasic = Math.Round(hourlyBasic + otAmount, 2);

                        _staffreg.BS = totalHourlyBasic;

                        // Rebuild payroll earnings for hourly
                        _staffreg.PayrollEarnings.Clear();
                        _staffreg.PayrollEarnings.Add(new PayrollEarningLineModel
                        {
                            ComponentName = "Hourly Wage",
                            MonthlyAmount = Math.Round(hourlyRate * 8 * 26, 2), // Est monthly (8h × 26 days)
                            EarnedAmount = hourlyBasic
                        });
                        // The overtime line is added when OTAmount is above zero; the amount is
                        // already inside GrossSal through totalHourlyBasic.
                        if (otAmount > 0)
                        {
                            // Include OT line item
                            _staffreg.PayrollEarnings.Add(new PayrollEarningLineModel
                            {
                                ComponentName = "Overtime",
                                MonthlyAmount = 0,
                                EarnedAmount = otAmount
                            });
                        }

                        _staffreg.GrossSal = totalHourlyBasic;

                        // PF/ESI
                        var hPfEligibleBasic = Math.Min(totalHourlyBasic, 15000);
                        _staffreg.PF = Math.Round((hPfEligibleBasic / 100) * _staffreg.HRMmore.PF, 2);
                        // ESI here is rounded up with Math.Ceiling on the full gross rather than
                        // computed by ComputeStatutoryEsiContribution: 17500 at 0.75 gives 131.25,
                        // stored as 132.
                        _staffreg.ESI = Math.Ceiling(totalHourlyBasic / 100 * _staffreg.HRMmore.ESI);
                        _staffreg.TDS = Math.Round((totalHourlyBasic / 100) * _staffreg.HRMmore.TDS, 2);
                        // WLF, INS and PRO are zero, and TotalDeduct adds PF, ESI, TDS and Deduct.
                        _staffreg.WLF = 0;
                        _staffreg.INS = 0;
                        _staffreg.PRO = 0;

                        _staffreg.TotalDeduct = Math.Round(_staffreg.PF + _staffreg.ESI + _staffreg.TDS + _staffreg.Deduct, 2);
                        _staffreg.NetSal = Math.Max(0, Math.Round(_staffreg.GrossSal - _staffreg.TotalDeduct, 2));
                        _staffreg.inputchange();
                        _payroll.StaffRegAdd(_staffreg.ShallowCopy(), false);
                    }
                    // Contract always uses fixed salary
                    else if (wageType == "contract")
                    {
                        // Contract pay is salary_staff, or 0 when not positive, with no statutory
                        // deductions: Deduct is the one amount taken off.
                        var contractBasic = _staffreg.salary_staff > 0 ? _staffreg.salary_staff : 0;
                        _staffreg.BS = contractBasic;
                        _staffreg.PayrollEarnings.Clear();
                        _staffreg.PayrollEarnings.Add(new PayrollEarningLineModel
                        {
                            ComponentName = "Contract",
                            MonthlyAmount = contractBasic,
                            EarnedAmount = contractBasic
                        });
                        _staffreg.GrossSal = contractBasic;
                        _staffreg.TotalDeduct = Math.Round(_staffreg.Deduct, 2);
                        _staffreg.NetSal = Math.Max(0, Math.Round(contractBasic - _staffreg.TotalDeduct, 2));
                        _staffreg.inputchange();
                        _payroll.StaffRegAdd(_staffreg.ShallowCopy(), false);
                    }
                    else
                    {
                        // Other wage types, such as Monthly, get no pay computed here and are
                        // added with the flag set to true, while the computed branches above pass
                        // false.
                        _payroll.StaffRegAdd(_staffreg.ShallowCopy(), true);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }


        /// <summary>
        /// Fills the report VM with attendance rows whose JSON Datefrm date falls in the search
        /// range, optionally for one StaffId read from valid JSON, after disposing VM. For rows
        /// holding both times, Datefrm and Dateto are rebuilt as in LoadAttendenceEmployee,
        /// including the next-day move for overnight times, and InputChange runs once more for
        /// those rows.
        /// </summary>
        public static async Task LoadAttendenceReport(StaffAttendenceReportVM VM)
        {
            // An empty StaffId adds no staff condition; with one given, rows with invalid JSON
            // yield null and drop out.
            var isBranch = string.IsNullOrEmpty(VM.SearchAtt.StaffId) ? "" : " AND (CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.StaffId' ELSE null END) = '" + PelbeVanDb.MEs(VM.SearchAtt.StaffId) + "'";
            // The period filter compares the date part of the stored Datefrm text against the two
            // dates, both ends inclusive. A missing Datefrm compares as an empty string.
            var isPeriod = $" WHERE (LEFT(COALESCE(moredetails->>'$.Datefrm', ''), 10) BETWEEN '{VM.SearchAtt.DateFrom:yyyy-MM-dd}' AND '{VM.SearchAtt.DateTo:yyyy-MM-dd}') {isBranch} ";
            string CmdText = "SELECT * FROM staff_attendance " + isPeriod;
            VM.Dispose();
            
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(CmdText, r => new StaffAttendance
            {
                Moredetails = ZendeRixHelper.TryDeserialize<StaffAttModel>(r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString("moredetails")) ?? new StaffAttModel(),
                Idx = r.IsDBNull(r.GetOrdinal("idx")) ? "" : r.GetString("idx")
            }))
            {
                row.Moredetails.idx = row.Idx;
                var StaffAtt = new StaffAttModel();
                StaffAtt = row.Moredetails;
                if (StaffAtt.TimeCheckIn != null)
                {
                    if (StaffAtt.TimeCheckOut != null)
                    {
                        StaffAtt.Datefrm = new DateTime(StaffAtt.Datefrm.Year, StaffAtt.Datefrm.Month, StaffAtt.Datefrm.Day, StaffAtt.TimeCheckIn.Value.Hours, StaffAtt.TimeCheckIn.Value.Minutes, StaffAtt.TimeCheckIn.Value.Seconds);
                        var timeout = StaffAtt.Dateto.Date >= StaffAtt.Datefrm.Date ? StaffAtt.Dateto.Date : StaffAtt.Datefrm.Date;
                        if (StaffAtt.TimeCheckOut.Value < StaffAtt.TimeCheckIn.Value && timeout == StaffAtt.Datefrm.Date)
                        {
                            timeout = StaffAtt.Datefrm.Date.AddDays(1);
                        }
                        StaffAtt.Dateto = new DateTime(timeout.Year, timeout.Month, timeout.Day, StaffAtt.TimeCheckOut.Value.Hours, StaffAtt.TimeCheckOut.Value.Minutes, StaffAtt.TimeCheckOut.Value.Seconds);
                        StaffAtt.InputChange();
                    }
                }
                StaffAtt.InputChange();
                VM.AddStaffAtt(StaffAtt.ShallowCopy());
            }
        }


        /// <summary>
        /// Posts the selected payroll rows as expense entries and records the voucher on the run.
        /// It stops with a notice when no row is both IsSelectExpence and IsEnableExp, when no
        /// Account or PayeeRef is chosen, or when the user does not answer Yes. It returns true
        /// when the moredetails rewrite reports success; the expense itself is saved before that
        /// write.
        /// </summary>
        public static async Task<bool> SavePayrollExpence(PayrollExpenceVM VM)
        {
            bool saveExp = false;
            if (VM.payrollSlaryStaff.Where(expence => expence.IsSelectExpence && expence.IsEnableExp).Count() == 0)
            {
                MessageBox2.GetService().Alert("Please select Expence Entry", "", MessageType.Notification);
                saveExp = false;
                return saveExp;
            }

            if (string.IsNullOrEmpty(VM.ExpSingle.ExpenceEntry.Account))
            {
                MessageBox2.GetService().Alert("Please select Account", "", MessageType.Notification);
                saveExp = false;
                return saveExp;
            }

            if (string.IsNullOrEmpty(VM.ExpSingle.ExpenceEntry.PayeeRef))
            {
                MessageBox2.GetService().Alert("Please select Payee", "", MessageType.Notification);
                saveExp = false;
                return saveExp;
            }

            var isSaved = await MessageBox2.GetService().ShowMD("Are you sure want to save", "Expence entery posted",
                MessageBoxButton.YesNo, MessageBoxImage.None);
            if (isSaved == MessageBoxResult.Yes)
            {
                VM.CosMored.Mode = "PayRoll";
                // PayRolId comes from the first entry of MoredetailsList, and Ref is the current
                // year, a dash and the full month name in the current culture.
                VM.CosMored.PayRolId = ZendeRixHelper.ConvertToInt(VM.MoredetailsList.FirstOrDefault().PayrollRefNo);
                VM.CosMored.Ref = DateTime.Now.ToString("yyyy-MMMM");
                VM.CosMored.user = PelbevanPref._runtime.LoginData.userId;
                // Rows that are not both selected and enabled are skipped; each chosen one pays
                // its NetSal to its own StaffId as payee, with the date, account and payee
                // reference taken from ExpSingle.ExpenceEntry and a ShallowCopy of CosMored.
                foreach (var expence in VM.payrollSlaryStaff)
                {
                    if (expence.IsSelectExpence && expence.IsEnableExp)
                    {
                        VM.ExpSingle.expenceList.Add(new ExpenceEntryModel
                        {
                            Date = VM.ExpSingle.ExpenceEntry.Date,
                            Amount = expence.NetSal,
                            Account = VM.ExpSingle.ExpenceEntry.Account,
                            AccountRef = VM.ExpSingle.ExpenceEntry.AccountRef,
                            PayeeName = expence.StaffName,
                            Payee = expence.StaffId,
                            cosMore = VM.CosMored.ShallowCopy(),
                            Location = "",
                            PayeeRef = VM.ExpSingle.ExpenceEntry.PayeeRef,
                        });
                    }
                }       
                // SaveExpense(false) writes the collected expenceList, and the ExpenseId read
                // after it is what the run stores.
                await VM.ExpSingle.SaveExpense(false);
                MessageBox2.GetService().ShowS("Expence Entry Saved");
                // The run keeps the expense voucher it posted, so its salaries are not offered again.
                VM.MoreDetails.ExpenceId = VM.ExpSingle.ExpenceEntry.ExpenseId;
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(VM.MoreDetails, ZendeRixHelper.JsonSettings);
                var refNo = PelbeVanDb.MEs(Convert.ToString(VM.RefNo) ?? "");
                // Deleting before inserting keeps one PayRoll moredetails row per RefNo, with both
                // statements sent together.
                if (await PelbeVanDb.MySQLWorkAsync($"DELETE FROM moredetails WHERE RefNo = '{refNo}' AND `mode` = 'PayRoll' AND `Table` = 'PayRoll'; INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{PelbeVanDb.MEs(json)}', 'PayRoll', 'PayRoll', '{refNo}');"))
                {
                    VM.ExpSingle.Dispose();
                    VM.Dispose();
                    await VM.LoadMonthList();
                    await VM.LoadMoredetails(false);
                    saveExp = true;
                    return saveExp;
                }
            }
            else
            {
                saveExp = false;
                return saveExp;
            }
            return saveExp;
        }

        /// <summary>
        /// Posts the payroll run. It first calls CheckPayrollOverlap, then checks that the salary,
        /// allowance and deduction accounts the run uses are mapped in _orgRules, then asks for
        /// confirmation. On Yes it takes a journal number, lets StoreStaffSalary and
        /// SaveNetSAccount write the salary side, and inserts the run's MoreDetails as a PayRoll
        /// moredetails row. ShowProgress is set false before each return.
        /// </summary>
        public static async Task<bool> SavePayrolJour(VM.Hrm.PayrollVM _payRoll)
        {
            _payRoll.ShowProgress = true;
            var overlapMessage = await CheckPayrollOverlap(_payRoll);

            // Any non-empty message blocks the post, including the one CheckPayrollOverlap returns
            // when its own check fails.
            if (!string.IsNullOrEmpty(overlapMessage))
            {
                MessageBox2.GetService().Alert(overlapMessage, "Salary Settled Already", MessageType.Notification);
                _payRoll.ShowProgress = false;
                return false;
            }

            // ── Validate payroll account mapping ──
            var missingMappings = new List<string>();

            // Check salary account
            if (_payRoll.Data.Sum(x => x.BS) > 0
                && string.IsNullOrWhiteSpace(PelbevanPref._orgRules.BasicPayAccId))
                missingMappings.Add("SALARY ACCOUNT is not mapped");

            // Check allowance accounts
            foreach (var allowRule in PelbevanPref._orgRules.AllowenceList.Where(x => x.IsActive && !string.IsNullOrWhiteSpace(x.Allowence)))
            {
                // An allowance total sums the EarnedAmount of the PayrollEarnings line whose
                // ComponentName equals the rule name without case, with 0 for rows lacking that
                // line; a positive total is what requires an account.
                var totalAllow = _payRoll.Data.Sum(stf =>
                    stf.PayrollEarnings.FirstOrDefault(e => string.Equals(e.ComponentName, allowRule.Allowence, StringComparison.OrdinalIgnoreCase))?.EarnedAmount ?? 0
                );
                if (totalAllow > 0 && string.IsNullOrWhiteSpace(allowRule.AllowAccId))
                    missingMappings.Add($"Allowance account missing: {allowRule.Allowence}");
            }

            // Check deduction accounts
            foreach (var deductRule in PelbevanPref._orgRules.DeductionList.Where(x => x.IsActive && !string.IsNullOrWhiteSpace(x.Deduction)))
            {
                // Deductions use the row's moredetails.StaffDeduction entry with exactly the
                // rule's name; when none exists, a rule whose name contains 'ESI' takes the row's
                // ESI value, so 'ESI Employee' is checked against the computed ESI.
                var totalDeduction = _payRoll.Data.Sum(stf =>
                    stf.moredetails.StaffDeduction?.FirstOrDefault(x => x.Deduction == deductRule.Deduction)?.EarnedAmount
                    ?? (deductRule.Deduction.Contains("ESI", StringComparison.OrdinalIgnoreCase) ? stf.ESI : 0)
                );
                if (totalDeduction > 0 && string.IsNullOrWhiteSpace(deductRule.DeductAccId))
                    missingMappings.Add($"Deduction account missing: {deductRule.Deduction}");
            }

            if (missingMappings.Count > 0)
            {
                var msg = "Please map payroll accounts before posting:\n\n" + string.Join("\n", missingMappings.Select(m => $"• {m}"));
                msg += "\n\nTo fix this:\n1. Go to HRM → Organization Rules\n2. Scroll to 'SALARY ACCOUNT' section\n3. Click 'Auto Gen.' button to auto-create accounts\n   OR select existing accounts from dropdowns";

                MessageBox2.GetService().Alert(msg, "Payroll account mapping required", MessageType.Notification);
                _payRoll.ShowProgress = false;
                return false;
            }

            _payRoll.ShowProgress = true;
            if (await MessageBox2.GetService().ShowMD("Please confirm to post to the journal. Once posted, it can not be edited", "Posting to Journal") == MessageBoxResult.Yes)
            {
                //get invoice no
                string newInvNo = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.journal, true);
                // The journal number is stored on _payRoll before StoreStaffSalary runs.
                _payRoll.JournalId = newInvNo;

                _payRoll.StoreStaffSalary();

                _payRoll.CosMored.Dispose();
                _payRoll.CosMored.Mode = "PayRoll";
                // The new PayRolId is one above the largest PayRoll RefNo, and COALESCE turns an
                // empty set into 100000: no rows give 100001, and a largest RefNo of 100005 gives
                // 100006.
                _payRoll.CosMored.PayRolId = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(RefNo), 100000) + 1 FROM moredetails WHERE `Table` = 'PayRoll' AND `mode` = 'PayRoll' "));
                _payRoll.CosMored.Ref = DateTime.Now.ToString("yyyy-MMMM");
                _payRoll.CosMored.user = PelbevanPref._runtime.LoginData.userId;

                //Jsonize moredetails
                var moredetails = Newtonsoft.Json.JsonConvert.SerializeObject(_payRoll.MoreDetails, ZendeRixHelper.JsonSettings);

                //save moredetails
                string _sql = "";
                //entry net salary account
                if (_payRoll.Payx.TNS > 0)
                {
                    await _payRoll.SaveNetSAccount();
                }
                _payRoll.ProgressValue = 10;
                //save payroll moredetails (includes mode column for PELBEVAN DB compatibility)
                _sql += $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{PelbeVanDb.MEs(moredetails)}', 'PayRoll', 'PayRoll', '{_payRoll.CosMored.PayRolId}');";
                _payRoll.ProgressValue = 80;
                // A false result shows an alert and returns false after hiding the progress
                // display.
                if (await PelbeVanDb.MySQLWorkAsync(_sql))
                {
                    MessageBox2.GetService().ShowS("PayRoll Successfully Saved");
                    _payRoll.ProgressValue = 100;
                    // The success notice stays with the progress display for two seconds before
                    // the display is hidden.
                    await Task.Delay(2000);
                    // close progress;
                    _payRoll.ShowProgress = false;
                    return true;
                }
                else
                {
                    _payRoll.ProgressValue = 100;
                    _payRoll.ShowProgress = false;
                    MessageBox2.GetService().Alert("PayRoll could not be saved");
                    return false;
                }
            }
            _payRoll.ShowProgress = false;
            return false;
        }


        /// <summary>
        /// Checks whether the proposed payroll run overlaps any already committed one.
        /// Rules:
        ///  - Monthly vs Monthly  (or null/legacy WageType) → reject if YEAR + MONTH already saved
        ///                           or the date ranges overlap.
        ///  - Daily vs Daily      → reject if date ranges overlap AND all staff in the
        ///                           current run are already processed.
        ///  - Monthly vs Daily / Daily vs Monthly → allowed (different frequencies).
        /// </summary>
        public static async Task<string?> CheckPayrollOverlap(VM.Hrm.PayrollVM _payRoll)
        {
            try
            {
                // The current type is trimmed and compared without case. Any non-Monthly pair of
                // equal types follows the Daily rule below, so two Weekly runs are checked like
                // Daily ones, while legacy rows are inferred as Monthly or Daily and never match
                // another type.
                var currentWageType = (_payRoll.SelectedWageType ?? "").Trim();
                var currentStart = _payRoll.dateFrom.Date;
                var currentEnd = _payRoll.dateTo.Date;

                // Load committed runs
                var query = @"SELECT `MoreDetails` FROM `moredetails` WHERE `Table` = 'PayRoll' AND `mode` = 'PayRoll'";
                var savedPayrolls = new List<PayRollMoredetails>();
                // Empty rows and rows that fail to deserialize are skipped, so they never block a
                // run.
                await foreach (var json in PelbeVanDb.MySQLStreamAsync(query, r => r.GetString("MoreDetails")))
                {
                    if (!string.IsNullOrEmpty(json))
                    {
                        try
                        {
                            var pm = JsonConvert.DeserializeObject<PayRollMoredetails>(json, ZendeRixHelper.JsonSettings);
                            if (pm != null) savedPayrolls.Add(pm);
                        }
                        catch { /* skip unreadable rows */ }
                    }
                }

                foreach (var saved in savedPayrolls)
                {
                    var savedWageType = (saved.WageType ?? "").Trim();

                    // Legacy rows (null / empty WageType) are inferred from range length
                    if (string.IsNullOrEmpty(savedWageType))
                    {
                        var savedDays = (saved.EndDate.Date - saved.StartDate.Date).TotalDays + 1;
                        savedWageType = savedDays >= 28 && savedDays <= 31 ? "Monthly" : "Daily";
                    }

                    // Only check same-frequency conflicts
                    if (!string.Equals(savedWageType, currentWageType, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var currentMonthly = string.Equals(currentWageType, "Monthly", StringComparison.OrdinalIgnoreCase);
                    var savedMonthly = string.Equals(savedWageType, "Monthly", StringComparison.OrdinalIgnoreCase);

                    if (currentMonthly && savedMonthly)
                    {
                        // Year-Month must match OR ranges overlap
                        if (saved.Year == _payRoll.Year &&
                            string.Equals(saved.Month, _payRoll.Month, StringComparison.OrdinalIgnoreCase))
                            return $"Salary for the month of {saved.Month} {saved.Year} is already settled.";

                        // Ranges overlap when each starts on or before the other's end: a
                        // 1st-to-15th run against a saved 10th-to-20th run overlaps, and one
                        // ending the day before the saved start does not.
                        if (currentStart <= saved.EndDate.Date && currentEnd >= saved.StartDate.Date)
                            return $"Salary for the period {saved.StartDate:dd-MMM-yyyy} to {saved.EndDate:dd-MMM-yyyy} is already settled in {saved.Month} {saved.Year}.";
                    }
                    else if (!currentMonthly && !savedMonthly)
                    {
                        // Daily vs Daily: only block when ranges overlap AND all staff in the
                        // current run are already processed.
                        if (currentStart <= saved.EndDate.Date && currentEnd >= saved.StartDate.Date)
                        {
                            // All returns true on an empty Data, so an overlapping run with no
                            // staff rows is blocked.
                            var allAlreadyProcessed = _payRoll.Data.All(s => s.IsProcessed);
                            if (allAlreadyProcessed)
                                return $"Salary for the dates {currentStart:dd-MMM-yyyy} to {currentEnd:dd-MMM-yyyy} is completely settled for all staff.";
                        }
                    }
                    // Monthly ↔ Daily combination is always allowed — fall through
                }
            }
            catch (Exception ex)
            {
                // An exception, such as a failed query, comes back as a message, which
                // SavePayrolJour treats as a block.
                return $"Could not verify existing payrolls: {ex.Message}";
            }

            return null; // null / empty = no overlap, proceed
        }


        /// <summary>
        /// Offers to reopen settings/PayrollDraft.json, a path relative to the current working
        /// directory, and on No deletes the draft. Being async void, it cannot be awaited, and
        /// exceptions after the prompt go to the captured context instead of the caller. On Yes the
        /// draft is read as a whole PayrollVM, deductions with one of the listed CalcType values
        /// and an Amount above 100 are reset to 0, and its rows, totals, journal settings and dates
        /// are copied into _payRoll.
        /// </summary>
        public static async void LoadPayrollDraft(VM.Hrm.PayrollVM _payRoll)
        {
            if (File.Exists("settings/PayrollDraft.json"))
            {
                if (await MessageBox2.GetService().ShowMD("Do you want to open the draft?", "Draft", MessageBoxButton.YesNo, icon: MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Double-check file still exists before reading
                    if (!File.Exists("settings/PayrollDraft.json")) return;

                    var draft = JsonConvert.DeserializeObject<VM.Hrm.PayrollVM>(
                        System.IO.File.ReadAllText("settings/PayrollDraft.json"), ZendeRixHelper.JsonSettings);

                    // Purge stale calc-type values (>100 means the amount was accidentally overwritten)
                    foreach (var stf in draft.Data ?? new ObservableCollection<StaffDb>())
                    {
                        if (stf?.HRMmore?.StaffDeduction != null)
                        {
                            foreach (var ded in stf.HRMmore.StaffDeduction)
                            {
                                // A PercentageOfGrossSalary deduction with Amount 250 becomes 0,
                                // while 12 is kept; other CalcType values are left as they are.
                                if ((ded.CalcType == "PercentageOfBasicPay" ||
                                     ded.CalcType == "PercentageOfBasicPayPlusDA" ||
                                     ded.CalcType == "PercentageOfGrossSalary" ||
                                     ded.CalcType == "1" || ded.CalcType == "2" || ded.CalcType == "3") &&
                                    ded.Amount > 100)
                                {
                                    ded.Amount = 0;
                                }
                            }
                        }
                    }

                    var dataS = new List<StaffDb>();
                    foreach (var itm in draft.Data)
                        dataS.Add(itm.ShallowCopy());

                    _payRoll.Data = new ObservableCollection<StaffDb>(dataS);
                    _payRoll.Payx = draft.Payx.ShallowCopy();
                    _payRoll.CosMored = draft.CosMored.ShallowCopy();
                    _payRoll.JournalAcc = draft.JournalAcc.ShallowCopy();
                    _payRoll.dateFrom = draft.dateFrom;
                    _payRoll.dateTo = draft.dateTo;
                    _payRoll.inputChange();

                    // Recalculate all staff after draft load to ensure correct values
                    _payRoll.SetupLeaveBudgetEnforcement();
                    // RecalculateAllStaffPayroll runs last, after SetupLeaveBudgetEnforcement and
                    // after Data, the dates and inputChange are in place.
                    _payRoll.RecalculateAllStaffPayroll();
                }
                else
                {
                    _payRoll.DeleteDraft();
                }

            }
        }


        /// <summary>
        /// Reads shift_master into ShiftModel objects ordered by id, optionally keeping status
        /// 'Active' rows. Null columns take defaults: start 00:00, end 18:00, no break, work days
        /// Mon to Fri and status Active, and IsOvernight is true when is_overnight is 1.
        /// </summary>
        public static async Task<ObservableCollection<ShiftModel>> LoadShifts(bool activeOnly = false)
        {
            var where = activeOnly ? " WHERE `status` = 'Active'" : "";
            var query = $"SELECT `id`,`name`,`start_time`,`end_time`,`break_minutes`,`is_overnight`,`work_days`,`status` FROM `shift_master`{where} ORDER BY `id`;";
            var list = new ObservableCollection<ShiftModel>();
            await foreach (var s in PelbeVanDb.MySQLStreamAsync(query, r => new ZendeRix.Models.Sealed.HrmClasses.ShiftMasterRow
            {
                Id = r.GetInt32("id"),
                Name = r.IsDBNull(r.GetOrdinal("name")) ? "" : r.GetString("name"),
                StartTime = r.IsDBNull(r.GetOrdinal("start_time")) ? TimeSpan.Zero : r.GetTimeSpan("start_time"),
                EndTime = r.IsDBNull(r.GetOrdinal("end_time")) ? new TimeSpan(18, 0, 0) : r.GetTimeSpan("end_time"),
                BreakMinutes = r.IsDBNull(r.GetOrdinal("break_minutes")) ? 0 : r.GetInt32("break_minutes"),
                IsOvernight = !r.IsDBNull(r.GetOrdinal("is_overnight")) && r.GetInt32("is_overnight") == 1,
                WorkDays = r.IsDBNull(r.GetOrdinal("work_days")) ? "Mon,Tue,Wed,Thu,Fri" : r.GetString("work_days"),
                Status = r.IsDBNull(r.GetOrdinal("status")) ? "Active" : r.GetString("status")
            }))
            {
                list.Add(new ShiftModel
                {
                    Id = s.Id,
                    Name = s.Name,
                    StartTime = s.StartTime,
                    EndTime = s.EndTime,
                    BreakMinutes = s.BreakMinutes,
                    IsOvernight = s.IsOvernight,
                    WorkDays = s.WorkDays,
                    Status = s.Status
                });
            }
            return list;
        }


        /// <summary>
        /// Inserts the shift when Id is 0 and updates the row with that id otherwise; a blank name
        /// stops with an alert. Times are written with the hh\:mm\:ss custom format, which keeps
        /// the hours part (0–23) and drops any days, so 9.5 hours becomes '09:30:00'.
        /// </summary>
        public static async Task SaveShift(ShiftModel shift)
        {
            if (string.IsNullOrWhiteSpace(shift.Name))
            {
                MessageBox2.GetService().Alert("Shift name cannot be empty");
                return;
            }
            var start = shift.StartTime.ToString("hh\\:mm\\:ss");
            var end = shift.EndTime.ToString("hh\\:mm\\:ss");
            if (shift.Id == 0)
            {
                await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `shift_master` (`name`,`start_time`,`end_time`,`break_minutes`,`is_overnight`,`work_days`,`status`) VALUES ('{PelbeVanDb.MEs(shift.Name)}','{start}','{end}','{shift.BreakMinutes}','{(shift.IsOvernight ? 1 : 0)}','{PelbeVanDb.MEs(shift.WorkDays)}','{PelbeVanDb.MEs(shift.Status)}');");
                MessageBox2.GetService().ShowS("Shift Added");
            }
            else
            {
                await PelbeVanDb.MySQLWorkAsync($"UPDATE `shift_master` SET `name`='{PelbeVanDb.MEs(shift.Name)}',`start_time`='{start}',`end_time`='{end}',`break_minutes`='{shift.BreakMinutes}',`is_overnight`='{(shift.IsOvernight ? 1 : 0)}',`work_days`='{PelbeVanDb.MEs(shift.WorkDays)}',`status`='{PelbeVanDb.MEs(shift.Status)}' WHERE `id`='{shift.Id}';");
                MessageBox2.GetService().ShowS("Shift Updated");
            }
        }


        /// <summary>
        /// A null shift or Id 0 gets a notice; otherwise the row is deleted by id after a Yes
        /// answer.
        /// </summary>
        public static async Task DeleteShift(ShiftModel shift)
        {
            if (shift == null || shift.Id == 0) { MessageBox2.GetService().ShowI("No shift selected"); return; }
            if (await MessageBox2.GetService().ShowMD($"Delete shift '{shift.Name}'?", "Confirm") != MessageBoxResult.Yes) return;
            await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `shift_master` WHERE `id`='{shift.Id}';", "Shift Deleted");
        }


        /// <summary>
        /// Keeps a dated history per staff: the open row (effective_to NULL) is closed on the day
        /// before the new EffectiveFrom, then the new open row is inserted. The close has to come
        /// first, or the new row would match effective_to IS NULL and be closed too. A new config
        /// from day 10 closes the old one on day 9.
        /// </summary>
        public static async Task SaveWageConfig(WageConfigModel config)
        {
            if (string.IsNullOrEmpty(config.StaffId))
            {
                MessageBox2.GetService().Alert("Staff not selected");
                return;
            }
            await PelbeVanDb.MySQLWorkAsync($"UPDATE `staff_wage_config` SET `effective_to`='{config.EffectiveFrom.AddDays(-1):yyyy-MM-dd}' WHERE `staff_id`='{PelbeVanDb.MEs(config.StaffId)}' AND `effective_to` IS NULL;");
            await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `staff_wage_config` (`staff_id`,`wage_type`,`rate`,`overtime_rate`,`overtime_multiplier`,`effective_from`) VALUES ('{PelbeVanDb.MEs(config.StaffId)}','{PelbeVanDb.MEs(config.WageType)}','{config.Rate}','{config.OvertimeRate}','{config.OvertimeMultiplier}','{config.EffectiveFrom:yyyy-MM-dd}');", "Wage Config Saved");
        }


        /// <summary>
        /// Returns the staff's config with the latest effective_from among rows still open or
        /// ending today or later, or a blank config carrying just the staffId. Rows whose
        /// effective_from lies ahead also qualify and, being latest, come first.
        /// </summary>
        public static async Task<WageConfigModel> LoadCurrentWageConfig(string staffId)
        {
            var query = $"SELECT * FROM `staff_wage_config` WHERE `staff_id`='{PelbeVanDb.MEs(staffId)}' AND (`effective_to` IS NULL OR `effective_to` >= CURDATE()) ORDER BY `effective_from` DESC LIMIT 1;";
            WageConfigModel result = null;
            await foreach (var data in PelbeVanDb.MySQLStreamAsync(query, r => new ZendeRix.Models.Sealed.HrmClasses.WageConfigRow
            {
                Id = r.GetInt32("id"),
                StaffId = r.GetString("staff_id"),
                WageType = r.GetString("wage_type"),
                Rate = r.GetFloat("rate"),
                OvertimeRate = r.GetFloat("overtime_rate"),
                OvertimeMultiplier = r.GetFloat("overtime_multiplier"),
                EffectiveFrom = r.GetDateTime("effective_from"),
                EffectiveTo = r.IsDBNull(r.GetOrdinal("effective_to")) ? (DateTime?)null : r.GetDateTime("effective_to")
            }))
            {
                result = new WageConfigModel
                {
                    Id = data.Id,
                    StaffId = data.StaffId.ToString(),
                    WageType = data.WageType,
                    Rate = data.Rate,
                    OvertimeRate = data.OvertimeRate,
                    OvertimeMultiplier = data.OvertimeMultiplier,
                    EffectiveFrom = data.EffectiveFrom,
                    EffectiveTo = data.EffectiveTo
                };
                // The first row is the one used; break ends the stream there.
                break;
            }
            return result ?? new WageConfigModel { StaffId = staffId };
        }


        /// <summary>
        /// Totals the attendance rows of one staff_id, or of every staff when staffId is empty,
        /// whose att_date lies in from..to, both ends included. Absent 1 counts as absent, 0.5 as a
        /// half day and half a present day, 0 as present, and other values count in TotalRecords
        /// alone among these. Rows with Absent 0, 0.5 and 1 give TotalRecords 3, TotalPresent 1.5,
        /// TotalHalfDays 1 and TotalAbsent 1; WorkHours, OvertimeHours and LateMinutes are summed
        /// as stored.
        /// </summary>
        public static async Task<AttendanceSummary> GetAttendanceSummary(string staffId, DateTime from, DateTime to)
        {
            var staffCond = string.IsNullOrEmpty(staffId) ? "" : $" AND `staff_id` = '{PelbeVanDb.MEs(staffId)}'";
            var query = $"SELECT `moredetails` FROM `staff_attendance` WHERE `att_date` BETWEEN '{from:yyyy-MM-dd}' AND '{to:yyyy-MM-dd}'{staffCond};";
            var summary = new AttendanceSummary { StaffId = staffId, From = from, To = to };
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(query, r => new ZendeRix.Models.Sealed.StaffAttendance
            {
                Moredetails = ZendeRixHelper.TryDeserialize<StaffAttModel>(r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString("moredetails")) ?? new StaffAttModel()
            }))
            {
                var att = row.Moredetails;
                summary.TotalRecords++;
                summary.TotalAbsent += att.Absent == 1 ? 1 : 0;
                summary.TotalHalfDays += (att.Absent == 0.5) ? 1 : 0;
                summary.TotalPresent += (att.Absent == 0) ? 1 : (att.Absent == 0.5 ? 0.5 : 0);
                summary.TotalWorkHours += att.WorkHours;
                summary.TotalOvertimeHours += att.OvertimeHours;
                summary.TotalLateMinutes += att.LateMinutes;
            }
            return summary;
        }

        /// <summary>
        /// Runs SyncBiometricAttendnace with the same arguments.
        /// </summary>
        public static Task CheckBiometricData(Models.StaffAttList? staff_Attendence, Action<string>? onProgress = null)
            => SyncBiometricAttendnace(staff_Attendence, onProgress);

        /// <summary>
        /// Merges punches read from the biometric devices into staff_attendance and
        /// attendance_logs, then reloads the day sheet. Per device it resumes from the last saved
        /// punch time, matches punches to staff by zkId, device enroll id or employeeid, and groups
        /// them by member and date. A date whose sheet exists updates those members' rows; a date
        /// without one gets a new idx, rows for punched staff and 'Not Marked' rows for the other
        /// working staff. Later steps add auto check-outs and late or half-day status, save the
        /// last-sync times, optionally clear device logs and reload the view.
        /// </summary>
        public static async Task SyncBiometricAttendnace(Models.StaffAttList? staff_Attendence, Action<string>? onProgress = null)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var diag = new System.Collections.Generic.List<string>();
            onProgress?.Invoke("Loading last sync data...");

            // ── Phase 1a: Load last-sync per device from pelbevan_pref ──
            var lastSyncJson = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'BiometricLastSync'");
            var deviceLastSync = new Dictionary<string, DateTime>();
            if (!string.IsNullOrEmpty(lastSyncJson))
            {
                try
                {
                    // Times are stored as text per device key; an unparsable value drops that
                    // device, and unreadable JSON leaves the dictionary empty.
                    var saved = JsonConvert.DeserializeObject<Dictionary<string, string>>(lastSyncJson);
                    if (saved != null)
                    {
                        foreach (var kv in saved)
                        {
                            if (DateTime.TryParse(kv.Value, out var dt))
                                deviceLastSync[kv.Key] = dt;
                        }
                    }
                }
                catch { }
            }
            diag.Add($"LastSync load: {sw.ElapsedMilliseconds}ms (found {deviceLastSync.Count} device(s), values: {string.Join(", ", deviceLastSync.Select(k => $"{k.Key}={k.Value:yyyy-MM-dd HH:mm:ss}"))})");
            sw.Restart();

            // ── Phase 1: Load employee list ──
            onProgress?.Invoke("Loading employee list...");
            await ZendeRix.Models.Sealed.PelbevanPref._hrmModel.LoadEmployeeList();
            // Active staff with WorkingX.Enable are the ones used, both for matching punches and
            // for the 'Not Marked' rows.
            var workingStaff = ZendeRix.Models.Sealed.PelbevanPref._hrmModel.ActiveEmployeeList
                .Where(x => x.HRMmore?.WorkingX?.Enable ?? false).ToList();
            diag.Add($"LoadEmployeeList: {sw.ElapsedMilliseconds}ms ({workingStaff.Count} staff)");

            // Build zkId lookup
            var zkLookup = new Dictionary<string, StaffDb>();
            foreach (var staff in workingStaff)
            {
                // TryAdd keeps the first member for a key, so an id shared across staff maps to
                // whichever came first in ActiveEmployeeList.
                if (!string.IsNullOrEmpty(staff.HRMmore.zkId)) zkLookup.TryAdd(staff.HRMmore.zkId, staff);
                foreach (var enrollId in staff.HRMmore.zkDeviceEnrolls.Values)
                {
                    if (!string.IsNullOrEmpty(enrollId)) zkLookup.TryAdd(enrollId, staff);
                }
                if (!string.IsNullOrEmpty(staff.HRMmore.employeeid)) zkLookup.TryAdd(staff.HRMmore.employeeid, staff);
            }

            // ── Phase 2: Read device logs (incremental per device) ──
            onProgress?.Invoke("Connecting to biometric devices...");
            sw.Restart();
            // The UI context is captured before Task.Run so device progress can be posted back to
            // it; with no context uiCtx is null and those messages are dropped.
            var uiCtx = SynchronizationContext.Current;
            var rawLogs = await Task.Run(() => BiometricHelper.GetWorkingBiometricLatestEntries2(
                scannedIp: ZendeRix.Models.SettingsModel._PelbevanSet.hrm_zk_device,
                daysBack: 30,
                onProgress: (msg) => uiCtx?.Post(_ => MessageBox2.GetService().Success(msg), null),
                deviceLastSync: deviceLastSync));
            diag.Add($"Device read: {sw.ElapsedMilliseconds}ms ({rawLogs.Count} raw logs)");
            // With no raw logs the method returns here, before the last-sync times are saved or
            // the view reloaded.
            if (!rawLogs.Any())
            {
                MessageBox2.GetService().Debug($"No new biometric logs found\n\nDiagnostics:\n{string.Join("\n", diag)}", "Sync Biometric");
                return;
            }

            // ── Phase 3: Match employees & group by (staff, date) ──
            onProgress?.Invoke("Matching logs to employees...");
            sw.Restart();
            int totalLogs = 0;
            var matched = new Dictionary<(string staffId, DateTime date), (StaffDb member, List<MachineInfo> logs)>();
            foreach (var log in rawLogs)
            {
                // Punches whose IndRegID text has no entry in zkLookup are dropped and do not
                // count in totalLogs.
                if (!zkLookup.TryGetValue(log.IndRegID.ToString(), out var staff))
                    continue;

                totalLogs++;
                // Grouping uses the punch's own date, so a punch after midnight on an overnight
                // shift falls into the next day's group.
                var key = (staff.id_staff_reg, log.DateTime.Date);
                if (!matched.ContainsKey(key)) matched[key] = (staff, new List<MachineInfo>());
                matched[key].logs.Add(log);
            }

            // ── Phase 4: BATCH read existing records ──
            onProgress?.Invoke("Preparing attendance records...");

            var allDates = matched.Keys.Select(k => k.date).Distinct().OrderBy(d => d).ToList();

            // Batch-check which dates already have an attendance idx
            int totalAtt = 0;
            onProgress?.Invoke($"Checking existing records for {allDates.Count} day(s)...");
            var dateIdxMap = new Dictionary<DateTime, string>();
            var existingIdxSet = new HashSet<string>();

            if (allDates.Any())
            {
                var dateClause = string.Join(",", allDates.Select(d => $"'{d:yyyy-MM-dd}'"));
                // A date with several idx values leaves the last one streamed in dateIdxMap, while
                // each of them goes into existingIdxSet.
                var existingSql = $"SELECT `idx`, `att_date` AS dt FROM `staff_attendance` WHERE `att_date` IN ({dateClause}) AND `idx` != '' GROUP BY `idx`, `att_date`";
                await foreach (var (idx, dtStr) in PelbeVanDb.MySQLStreamAsync(existingSql, r =>
                    (r.IsDBNull(r.GetOrdinal("idx")) ? "" : r.GetString("idx"),
                     r.IsDBNull(r.GetOrdinal("dt")) ? "" : r.GetDateTime("dt").ToString("yyyy-MM-dd"))))
                {
                    if (!string.IsNullOrEmpty(idx) && DateTime.TryParse(dtStr, out var dt))
                    {
                        dateIdxMap[dt.Date] = idx;
                        existingIdxSet.Add(idx);
                    }
                }
            }

            // Batch-allocate idx for dates that don't have one, using a single counter increment
            var datesNeedingIdx = allDates.Where(d => !dateIdxMap.ContainsKey(d)).ToList();
            if (datesNeedingIdx.Any())
            {
                // Counter values are reserved in one step: the attendance counter is raised by the
                // number of dates and read back. If it was 500 and three dates need one, it
                // becomes 503, startIdx is 501, and the dates get 501, 502 and 503 in date order.
                var incSql = $"UPDATE `invoiceno` SET `attendance`=`attendance`+{datesNeedingIdx.Count} WHERE `global_pref`='{PelbeVanDb.MEs(ZendeRix.Models.SettingsModel._PelbevanSet.CounterPref ?? "")}'; " +
                             $"SELECT `attendance` FROM `invoiceno` WHERE `global_pref`='{PelbeVanDb.MEs(ZendeRix.Models.SettingsModel._PelbevanSet.CounterPref ?? "")}';";
                var newCounterRes = await PelbeVanDb.MySQLStringAsync(incSql, "", true);
                var newCounter = ZendeRixHelper.ConvertToInt(newCounterRes);
                var startIdx = newCounter - datesNeedingIdx.Count + 1;
                for (var i = 0; i < datesNeedingIdx.Count; i++)
                    dateIdxMap[datesNeedingIdx[i]] = (startIdx + i).ToString();
            }

            // Batch-load ALL existing staff_attendance records for the existing idx values
            var existingRecords = new Dictionary<(string staffId, DateTime date), (StaffAttModel att, long id)>();
            if (existingIdxSet.Any())
            {
                onProgress?.Invoke($"Loading existing records for {existingIdxSet.Count} day(s)...");
                var safeDateIdxList = String.Join(",", existingIdxSet.Select(i => $"'{PelbeVanDb.MEs(i)}'"));
                // Records are keyed by trimmed staff_id and att_date; a JSON that does not
                // deserialize leaves the record out, and a repeated key keeps the last row.
                var existingSql = $"SELECT `id`, `staff_id`, `att_date`, `moredetails` FROM `staff_attendance` WHERE `idx` IN ({safeDateIdxList})";
                await foreach (var (id, staffId, attDate, moredetails) in PelbeVanDb.MySQLStreamAsync(existingSql, r =>
                    (r.GetInt64("id"),
                     r.IsDBNull(r.GetOrdinal("staff_id")) ? "" : r.GetString("staff_id"),
                     r.GetDateTime("att_date"),
                     r.IsDBNull(r.GetOrdinal("moredetails")) ? "" : r.GetString("moredetails"))))
                {
                    var att = ZendeRixHelper.TryDeserialize<StaffAttModel>(moredetails);
                    if (att != null)
                    {
                        var key = (staffId.Trim(), attDate.Date);
                        existingRecords[key] = (att, id);
                    }
                }

                // Load existing logs for ALL existing records in one query
                var logsSql = $"SELECT `staff_id`, `punch_time`, `in_out`, `machine_id` FROM `attendance_logs` WHERE `attendance_id` IN ({safeDateIdxList}) ORDER BY `punch_time`";
                // Stored punches are attached by staff and punch date, so they reach a record when
                // that pair is among the loaded records.
                await foreach (var (staffId, punchTime, inOut, machineId) in PelbeVanDb.MySQLStreamAsync(logsSql, r =>
                    (r.GetString("staff_id").Trim(), r.GetDateTime("punch_time"), r.GetInt32("in_out"), r.GetInt32("machine_id"))))
                {
                    var key = (staffId, punchTime.Date);
                    if (existingRecords.TryGetValue(key, out var entry))
                    {
                        entry.att.AddLogs(new AttendanceLogs { time = punchTime, inOut = inOut, mid = machineId });
                    }
                }
            }

            // ── Phase 5: Build attendance objects ──
            onProgress?.Invoke("Building attendance records...");

            var toInsert = new List<string>();
            var toUpdate = new List<string>();
            var punchInserts = new List<string>();
            var newPunchInserts = new List<string>();

            foreach (var date in allDates)
            {
                var idx = dateIdxMap[date];
                var safeIdx = PelbeVanDb.MEs(idx);
                // hasExistingRecords tells whether the date's idx was found in the table rather
                // than newly reserved, and decides between updating rows and creating the sheet
                // with 'Not Marked' rows.
                var hasExistingRecords = existingIdxSet.Contains(idx);
                var staffProcessed = new HashSet<string>();

                foreach (var grp in matched.Where(k => k.Key.date == date.Date))
                {
                    var staff = grp.Value.member;
                    var logs = grp.Value.logs;
                    var sortedLogs = logs.OrderBy(x => x.DateTime).ToList();

                    var existsKey = (staff.id_staff_reg?.Trim() ?? "", date.Date);
                    if (hasExistingRecords && existingRecords.TryGetValue(existsKey, out var atexist))
                    {
                        var existingAttendance = atexist.att;

                        // Clean up stale auto-checkout logs: if biometric logs exist now,
                        // remove synthetic punches (machine_id=0, in_out=1) from before
                        if (sortedLogs.Any(l => l.dwInOutMode == 1))
                        {
                            var autoLogs = existingAttendance.logs
                                .Where(l => l.inOut == 1 && l.mid == 0).ToList();
                            // This DELETE runs at once for each such member, ahead of the batched
                            // writes below.
                            await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `attendance_logs` WHERE `attendance_id` = '{safeIdx}' AND `staff_id` = '{PelbeVanDb.MEs(staff.id_staff_reg)}' AND `source` = 'AutoCheckout'");
                            foreach (var al in autoLogs)
                                existingAttendance.logs.Remove(al);
                        }

                        // A device punch is new when no stored punch has exactly the same time;
                        // new ones go into the model and into punchInserts.
                        var existingTimes = new HashSet<DateTime>(existingAttendance.logs.Select(l => l.time));
                        foreach (var log in sortedLogs)
                        {
                            if (!existingTimes.Contains(log.DateTime))
                            {
                                existingAttendance.AddLogs(new AttendanceLogs { inOut = log.dwInOutMode, mid = log.MachineNumber, time = log.DateTime });
                                punchInserts.Add($"('{safeIdx}', '{PelbeVanDb.MEs(staff.id_staff_reg)}', '{log.DateTime:yyyy-MM-dd HH:mm:ss}', {log.dwInOutMode}, {log.MachineNumber}, 'Biometric')");
                            }
                        }

                        var checkIns = existingAttendance.logs.Where(l => l.inOut == 0).ToList();
                        var checkOuts = existingAttendance.logs.Where(l => l.inOut == 1).ToList();

                        // Check-in is the earliest in punch (in_out 0), or the earliest punch of
                        // any kind when there is none; check-out is the latest out punch (in_out
                        // 1), or null. Both are placed on the record's date, so an overnight
                        // check-out is not moved to the next day here, and with no check-out
                        // Dateto equals Datefrm.
                        TimeSpan dynamicCheckIn = checkIns.Any()
                            ? checkIns.Min(l => l.time.TimeOfDay)
                            : existingAttendance.logs.Min(l => l.time.TimeOfDay);

                        TimeSpan? dynamicCheckOut = checkOuts.Any()
                            ? checkOuts.Max(l => l.time.TimeOfDay)
                            : null;

                        existingAttendance.TimeCheckIn = dynamicCheckIn;
                        existingAttendance.TimeCheckOut = dynamicCheckOut;

                        existingAttendance.Datefrm = new DateTime(date.Year, date.Month, date.Day, dynamicCheckIn.Hours, dynamicCheckIn.Minutes, dynamicCheckIn.Seconds);
                        existingAttendance.Dateto = dynamicCheckOut.HasValue
                            ? new DateTime(date.Year, date.Month, date.Day, dynamicCheckOut.Value.Hours, dynamicCheckOut.Value.Minutes, dynamicCheckOut.Value.Seconds)
                            : new DateTime(date.Year, date.Month, date.Day, dynamicCheckIn.Hours, dynamicCheckIn.Minutes, dynamicCheckIn.Seconds);

                        // Source and Status are overwritten, so a merged record becomes Present
                        // from Biometric whatever it held before.
                        existingAttendance.Source = "Biometric";
                        existingAttendance.Status = "Present";

                        var json = PelbeVanDb.MEs(JsonConvert.SerializeObject(existingAttendance, ZendeRixHelper.JsonSettings));
                        // The update targets the row's own id, not idx, so other members on the
                        // sheet are untouched.
                        toUpdate.Add($"UPDATE `staff_attendance` SET `moredetails`='{json}', `att_source`='Biometric' WHERE `id`={atexist.id}");
                        staffProcessed.Add(staff.id_staff_reg);
                        totalAtt++;
                        continue;
                    }

                    // New rows use the same check-in and check-out rule on the grouped punches,
                    // with profile fields copied from the member.
                    var checkIns2 = sortedLogs.Where(x => x.dwInOutMode == 0).ToList();
                    var checkOuts2 = sortedLogs.Where(x => x.dwInOutMode == 1).ToList();

                    var checkIn = checkIns2.Any()
                        ? checkIns2.Min(x => x.DateTime.TimeOfDay)
                        : sortedLogs.First().DateTime.TimeOfDay;

                    var checkOut = checkOuts2.Any()
                        ? checkOuts2.Max(x => x.DateTime.TimeOfDay)
                        : (TimeSpan?)null;

                    var attendance = new StaffAttModel
                    {
                        idx = idx,
                        StaffId = staff.id_staff_reg,
                        StaffName = staff.FullName,
                        zkId = staff.HRMmore.zkId,
                        EmployeeId = string.IsNullOrEmpty(staff.HRMmore.employeeid) ? staff.HRMmore.zkId : staff.HRMmore.employeeid,
                        Designation = staff.Job ?? "",
                        Department2 = staff.HRMmore.Department ?? "",
                        JoinDate = staff.JoinDate == default ? "" : staff.JoinDate.ToString("yyyy-MM-dd"),
                        Mobile = staff.Mobile ?? "",
                        Email = staff.Email ?? "",
                        Gender = staff.Gender ?? "",
                        ShiftId = staff.HRMmore.DefaultShiftId,
                        Source = "Biometric",
                        Status = "Present",
                        TimeCheckIn = checkIn,
                        TimeCheckOut = checkOut,
                        Datefrm = new DateTime(date.Year, date.Month, date.Day, checkIn.Hours, checkIn.Minutes, checkIn.Seconds),
                        Dateto = checkOut != null ? new DateTime(date.Year, date.Month, date.Day, checkOut.Value.Hours, checkOut.Value.Minutes, checkOut.Value.Seconds) : new DateTime(date.Year, date.Month, date.Day, checkIn.Hours, checkIn.Minutes, checkIn.Seconds),
                    };

                    foreach (var log in sortedLogs)
                    {
                        attendance.AddLogs(new AttendanceLogs { inOut = log.dwInOutMode, mid = log.MachineNumber, time = log.DateTime });
                        // Punch rows for new records are queued apart and written after the
                        // attendance rows are inserted.
                        newPunchInserts.Add($"('{safeIdx}', '{PelbeVanDb.MEs(staff.id_staff_reg)}', '{log.DateTime:yyyy-MM-dd HH:mm:ss}', {log.dwInOutMode}, {log.MachineNumber}, 'Biometric')");
                    }

                    var jsonConfig = PelbeVanDb.MEs(JsonConvert.SerializeObject(attendance, ZendeRixHelper.JsonSettings));
                    var safeStaffId = PelbeVanDb.MEs(staff.id_staff_reg ?? "");
                    toInsert.Add($"('{safeIdx}', '{date:yyyy-MM-dd}', '{safeStaffId}', {staff.HRMmore.DefaultShiftId}, 'Biometric', '{jsonConfig}')");
                    staffProcessed.Add(staff.id_staff_reg);
                    totalAtt++;
                }

                // Insert absent records for staff not in biometric data
                if (!hasExistingRecords)
                {
                    // A newly created sheet gets 'Not Marked' rows, 09:00 to 18:00 with att_source
                    // 'Manual', for working staff with no punches that day; an existing sheet gets
                    // none added.
                    foreach (var staff in workingStaff.Where(s => !staffProcessed.Contains(s.id_staff_reg)))
                    {
                        var absentAtt = new StaffAttModel
                        {
                            idx = idx,
                            StaffId = staff.id_staff_reg,
                            StaffName = staff.FullName,
                            zkId = staff.HRMmore.zkId,
                            EmployeeId = string.IsNullOrEmpty(staff.HRMmore.employeeid) ? staff.HRMmore.zkId : staff.HRMmore.employeeid,
                            Designation = staff.Job ?? "",
                            Department2 = staff.HRMmore.Department ?? "",
                            JoinDate = staff.JoinDate == default ? "" : staff.JoinDate.ToString("yyyy-MM-dd"),
                            Mobile = staff.Mobile ?? "",
                            Email = staff.Email ?? "",
                            Gender = staff.Gender ?? "",
                            ShiftId = staff.HRMmore.DefaultShiftId,
                            Status = "Not Marked",
                            TimeCheckIn = new TimeSpan(9, 0, 0),
                            TimeCheckOut = new TimeSpan(18, 0, 0),
                            Datefrm = new DateTime(date.Year, date.Month, date.Day, 9, 0, 0),
                            Dateto = new DateTime(date.Year, date.Month, date.Day, 18, 0, 0),
                        };
                        var jsonAbsent = PelbeVanDb.MEs(JsonConvert.SerializeObject(absentAtt, ZendeRixHelper.JsonSettings));
                        var safeStaffIdAbs = PelbeVanDb.MEs(staff.id_staff_reg ?? "");
                        toInsert.Add($"('{safeIdx}', '{date:yyyy-MM-dd}', '{safeStaffIdAbs}', {staff.HRMmore.DefaultShiftId}, 'Manual', '{jsonAbsent}')");
                    }
                }
            }

            // ── Phase 6: Batch UPDATE existing records ──
            if (toUpdate.Any())
            {
                // Updates go in batches of 100 statements: 250 updates make (250 + 99) / 100 = 3
                // batches of 100, 100 and 50.
                var bSz = 100;
                var bCt = (toUpdate.Count + bSz - 1) / bSz;
                for (var b = 0; b < bCt; b++)
                {
                    onProgress?.Invoke($"Updating existing records {b + 1}/{bCt} ({toUpdate.Count} total)...");
                    var batch = toUpdate.Skip(b * bSz).Take(bSz);
                    await PelbeVanDb.MySQLWorkAsync(string.Join("; ", batch) + ";");
                }
            }

            // ── Phase 7: Batch INSERT punch logs for existing records ──
            if (punchInserts.Any())
            {
                var bSz = 500;
                var bCt = (punchInserts.Count + bSz - 1) / bSz;
                for (var b = 0; b < bCt; b++)
                {
                    onProgress?.Invoke($"Saving punch logs (existing) {b + 1}/{bCt}...");
                    var batch = punchInserts.Skip(b * bSz).Take(bSz);
                    // INSERT IGNORE lets the server skip rows it rejects as duplicates under the
                    // table's keys instead of failing the whole batch.
                    await PelbeVanDb.MySQLWorkAsync($"INSERT IGNORE INTO `attendance_logs` (`attendance_id`, `staff_id`, `punch_time`, `in_out`, `machine_id`, `source`) VALUES {string.Join(", ", batch)};");
                }
            }

            // ── Phase 8: Batch INSERT ──
            if (toInsert.Any())
            {
                var bSz = 500;
                var bCt = (toInsert.Count + bSz - 1) / bSz;
                for (var b = 0; b < bCt; b++)
                {
                    onProgress?.Invoke($"Saving new records {b + 1}/{bCt} ({toInsert.Count} total)...");
                    var batch = toInsert.Skip(b * bSz).Take(bSz);
                    // New attendance rows use plain INSERT in batches of 500, before the punch
                    // rows for them in the next step.
                    await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `staff_attendance` (`idx`, `att_date`, `staff_id`, `shift_id`, `att_source`, `moredetails`) VALUES {string.Join(", ", batch)};");
                }
            }

            // ── Phase 8.5: Batch INSERT punch logs for new records ──
            if (newPunchInserts.Any())
            {
                var bSz = 500;
                var bCt = (newPunchInserts.Count + bSz - 1) / bSz;
                for (var b = 0; b < bCt; b++)
                {
                    onProgress?.Invoke($"Saving punch logs (new) {b + 1}/{bCt}...");
                    var batch = newPunchInserts.Skip(b * bSz).Take(bSz);
                    await PelbeVanDb.MySQLWorkAsync($"INSERT IGNORE INTO `attendance_logs` (`attendance_id`, `staff_id`, `punch_time`, `in_out`, `machine_id`, `source`) VALUES {string.Join(", ", batch)};");
                }
            }

            // ── Phase 8.7: Auto-checkout for staff with missing checkout ──
            var orgRules = ZendeRix.Models.Sealed.PelbevanPref._orgRules;
            // Auto check-out applies to records that existed before this sync; they already carry
            // this sync's merged punches, since the update step changed the same objects.
            if (orgRules.AutoCheckoutEnabled && orgRules.AutoCheckoutHours > 0)
            {
                onProgress?.Invoke("Processing auto-checkouts...");
                var autoCheckoutCount = 0;
                var autoCheckoutPunches = new List<string>();
                var autoCheckoutAttUpdates = new List<string>();
                foreach (var date in allDates)
                {
                    var idx = dateIdxMap[date];
                    foreach (var grp in matched.Where(k => k.Key.date == date.Date))
                    {
                        var staff = grp.Value.member;

                        // Check existing record for staff without checkout
                        if (!existingRecords.TryGetValue(
                                (staff.id_staff_reg?.Trim() ?? "", date.Date), out var atExist) || atExist.att == null)
                            continue;
                        var existing = atExist.att;
                        // A record that has a check-out time, from a device or an earlier auto
                        // check-out, is left alone.
                        if (existing.TimeCheckOut.HasValue)
                            continue; // checkout already exists

                        // Find last check-in log
                        var lastCheckIn = existing.logs
                            .Where(l => l.inOut == 0)
                            .OrderByDescending(l => l.time)
                            .FirstOrDefault();
                        if (lastCheckIn == null) continue;

                        // The check-out is the last in punch plus AutoCheckoutHours: a last
                        // check-in at 09:00 with 9 hours gives 18:00, written once that moment has
                        // passed.
                        var autoCheckoutTime = lastCheckIn.time.AddHours(orgRules.AutoCheckoutHours);
                        // Only auto-checkout if that time has passed
                        if (autoCheckoutTime > DateTime.Now) continue;

                        // Remove previous auto-checkout logs to avoid duplicates
                        await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `attendance_logs` WHERE `attendance_id` = '{PelbeVanDb.MEs(idx)}' AND `staff_id` = '{PelbeVanDb.MEs(staff.id_staff_reg)}' AND `source` = 'AutoCheckout'");

                        // Add auto-checkout punch
                        autoCheckoutPunches.Add($"('{PelbeVanDb.MEs(idx)}', '{PelbeVanDb.MEs(staff.id_staff_reg)}', '{autoCheckoutTime:yyyy-MM-dd HH:mm:ss}', 1, 0, 'AutoCheckout')");

                        // Update existing record object
                        existing.TimeCheckOut = autoCheckoutTime.TimeOfDay;
                        // Dateto takes the full auto time, so it can land on the next day when the
                        // hours run past midnight.
                        existing.Dateto = autoCheckoutTime;
                        existing.AddLogs(new AttendanceLogs { time = autoCheckoutTime, inOut = 1, mid = 0 });

                        var json = PelbeVanDb.MEs(JsonConvert.SerializeObject(existing, ZendeRixHelper.JsonSettings));
                        if (existingRecords.TryGetValue((staff.id_staff_reg?.Trim() ?? "", date.Date), out var atExistRec))
                            autoCheckoutAttUpdates.Add($"UPDATE `staff_attendance` SET `moredetails`='{json}' WHERE `id`={atExistRec.id}");
                        autoCheckoutCount++;
                    }
                }

                if (autoCheckoutPunches.Any())
                    await PelbeVanDb.MySQLWorkAsync($"INSERT IGNORE INTO `attendance_logs` (`attendance_id`, `staff_id`, `punch_time`, `in_out`, `machine_id`, `source`) VALUES {string.Join(", ", autoCheckoutPunches)};");
                if (autoCheckoutAttUpdates.Any())
                    await PelbeVanDb.MySQLWorkAsync(string.Join("; ", autoCheckoutAttUpdates) + ";");
                if (autoCheckoutCount > 0)
                    diag.Add($"Auto-checkout: {autoCheckoutCount} staff");
            }

            // ── Phase 8.8: Late/HalfDay computation for existing records ──
            onProgress?.Invoke("Computing late/half-day status...");
            var lateCount = 0;
            int halfDayCount = 0;
            var lateStatusUpdates = new List<string>();
            {
                // Shifts are loaded once and looked up by Id; a record with ShiftId 0 or an
                // unknown id is skipped.
                var shifts = (await PelbevanHRMHelper2.LoadShifts()).ToDictionary(s => s.Id, s => s);
                // This step reads existingRecords, the records loaded before the sync, so rows
                // created in this run are not evaluated.
                foreach (var kv in existingRecords)
                {
                    var att = kv.Value.att;
                    var id = kv.Value.id;

                    // Only present or work-from-home records are evaluated
                    if (att.Status != "Present" && att.Status != "WorkFromHome") continue;
                    if (!att.TimeCheckIn.HasValue || !att.TimeCheckOut.HasValue) continue;

                    // Resolve shift
                    ShiftModel shift = null;
                    if (att.ShiftId > 0 && shifts.TryGetValue(att.ShiftId, out var resolved))
                        shift = resolved;
                    if (shift == null) continue;

                    // Late computation
                    var shiftStart = shift.StartTime;
                    var lateDiff = att.TimeCheckIn.Value - shiftStart;
                    // Late minutes are check-in minus shift start, less LateGraceMinutes, floored
                    // at 0: shift 09:00, check-in 09:25 and grace 10 give 15.
                    var rawLate = (int)lateDiff.TotalMinutes - orgRules.LateGraceMinutes;
                    if (rawLate < 0) rawLate = 0;
                    att.LateMinutes = rawLate;
                    if (rawLate > 0) lateCount++;

                    // Overtime = actual work time - shift work minutes
                    var shiftWork = shift.WorkMinutes;
                    var actualWork = att.TimeDiff.TotalMinutes;
                    var otRaw = (int)(actualWork - shiftWork);
                    // Overtime is the TimeDiff minutes beyond shift.WorkMinutes, floored at 0.
                    att.OvertimeMinutes = otRaw > 0 ? otRaw : 0;

                    // Half-day detection
                    // Use org rule if set, otherwise default to shift half-work-time
                    var minHours = orgRules.HalfDayMinHours > 0
                        ? orgRules.HalfDayMinHours
                        : (shiftWork / 60.0) / 2.0; // shift work in hours / 2
                    // With HalfDayMinHours unset, a shift of 480 work minutes makes 4 hours the
                    // minimum.
                    var isHalfDay = false;

                    // Worked less than minimum hours
                    if (att.WorkHours < minHours)
                        isHalfDay = true;

                    // Late triggers half-day
                    if (rawLate > 0)
                    {
                        // Late rules run in order: reaching LateHalfDayThreshold, then LateAction
                        // 'HalfDay', then 'ExtraWork', where the member must work beyond the shift
                        // by late × LateExtraMultiplier; 15 late minutes at 2 need 30 extra
                        // minutes, or the day becomes a half day.
                        if (orgRules.LateHalfDayThreshold > 0 && rawLate >= orgRules.LateHalfDayThreshold)
                            isHalfDay = true;
                        else if (orgRules.LateAction == "HalfDay")
                            isHalfDay = true;
                        else if (orgRules.LateAction == "ExtraWork")
                        {
                            var extraMins = rawLate * orgRules.LateExtraMultiplier;
                            if (actualWork - shiftWork < extraMins)
                                isHalfDay = true;
                        }
                    }

                    if (isHalfDay)
                    {
                        if (att.Status == "Present" || att.Status == "WorkFromHome")
                        {
                            att.Status = "Half Day";
                            halfDayCount++;

                            // Determine early/late half
                            var noonTime = shiftStart.Add(TimeSpan.FromMinutes(shiftWork / 2.0));
                            // The half is chosen from the shift midpoint: a 09:00 shift with 480
                            // work minutes has its midpoint at 13:00, so a check-in after 13:00
                            // marks Afternoon and an earlier or equal one BeforeMorning.
                            var inTime = (TimeSpan)att.TimeCheckIn;
                            if (inTime > noonTime)
                                att.Afternoon = true;
                            else
                                att.BeforeMorning = true;

                            var json = PelbeVanDb.MEs(JsonConvert.SerializeObject(att, ZendeRixHelper.JsonSettings));
                            // Records turned into half days are the ones written back; LateMinutes
                            // and OvertimeMinutes set on other records stay in memory.
                            lateStatusUpdates.Add($"UPDATE `staff_attendance` SET `moredetails`='{json}' WHERE `id`={id}");
                        }
                    }
                }
            }

            if (lateStatusUpdates.Any())
            {
                var bSz = 100;
                var bCt = (lateStatusUpdates.Count + bSz - 1) / bSz;
                for (var b = 0; b < bCt; b++)
                {
                    var batch = lateStatusUpdates.Skip(b * bSz).Take(bSz);
                    await PelbeVanDb.MySQLWorkAsync(string.Join("; ", batch) + ";");
                }
            }

            if (lateCount > 0 || halfDayCount > 0)
                diag.Add($"Late/HalfDay: {lateCount} late, {halfDayCount} half-day");

            // ── Compute max log time per device for incremental tracking ──
            foreach (var deviceGroup in rawLogs.Where(x => !string.IsNullOrEmpty(x.DeviceUniqueId)).GroupBy(x => x.DeviceUniqueId))
                deviceLastSync[deviceGroup.Key] = deviceGroup.Max(x => x.DateTime);

            // ── Save last-sync timestamp per device to DB ──
            {
                // A device's last-sync time is the newest punch it returned, matched to staff or
                // not; devices absent from this read keep their loaded value, and punches without
                // DeviceUniqueId change nothing.
                var syncJson = JsonConvert.SerializeObject(deviceLastSync.ToDictionary(k => k.Key, v => v.Value.ToString("yyyy-MM-dd HH:mm:ss")));
                await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("BiometricLastSync", PelbeVanDb.MEs(syncJson)));
                // The elapsed time here runs from the matching step, the last restart of the
                // stopwatch, to this save.
                diag.Add($"DB save: {sw.ElapsedMilliseconds}ms ({allDates.Count} day(s), {totalAtt} present)");
            }

            // ── Phase: Clear synced logs from devices (if enabled) ──
            var attLogsCleared = 0;
            if (ZendeRix.Models.SettingsModel._PelbevanSet.essl_clear_logs)
            {
                onProgress?.Invoke("Clearing synced logs from devices...");
                sw.Restart();
                // Device logs are cleared after the last-sync times are saved.
                attLogsCleared = await System.Threading.Tasks.Task.Run(() => BiometricHelper.ClearAllDeviceLogs());
                diag.Add($"Clear devices: {sw.ElapsedMilliseconds}ms ({attLogsCleared} cleared)");
            }
            else
            {
                diag.Add("Clear devices: skipped (disabled in settings)");
            }

            onProgress?.Invoke("Refreshing attendance view...");
            sw.Restart();
            // staff_Attendence is passed as received, and the sheet reloaded is the one for its
            // DefaultDate.
            await PelbevanHRMHelper2.LoadAttendenceEmployee(staff_Attendence);
            diag.Add($"Reload UI: {sw.ElapsedMilliseconds}ms");
            MessageBox2.GetService().Debug($"Synced {allDates.Count} day(s): {totalLogs} logs matched, {totalAtt} present\n\nDiagnostics:\n{string.Join("\n", diag)}", "Sync Biometric");
        }
}
}
