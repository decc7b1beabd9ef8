using System.Data;
using Telegram.Bot.Types.Enums;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.HrmModel;
using ZendeRix.Models.SalesModel;
using System.Data.Common;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.Sealed.HrmClasses;
using ZendeRix.Models.static_class;

namespace ZendeRix.cs
{
    public class PelbevanHRMHelper2
    {
        public static IPelbevanHRMHelper _currentService;

        public static void SetService(IPelbevanHRMHelper service)
        {
            _currentService = service;
        }
        public static IPelbevanHRMHelper GetService()
        {
            if (_currentService == null)
            {
                throw new InvalidOperationException("Service not set. Please set the service using SetService method.");
            }
            return _currentService;
        }

        public static async Task DeleteWorkflow(Staff_workflow _Workflow)
        {
            if (_Workflow != null && await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {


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



        public static async Task SaveSingleAttendance(StaffAttModel att, DateTime? reloadAttendanceFrom = null, DateTime? reloadAttendanceTo = null)
        {
            if (string.IsNullOrEmpty(att.idx))
            {
                att.idx = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.attendance, true);
            }
            string jsonStr = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(att, ZendeRixHelper.JsonSettings));
            string staffId = PelbeVanDb.MEs(att.StaffId ?? "");
            string idx = PelbeVanDb.MEs(att.idx);
            string attDate = att.Datefrm.ToString("yyyy-MM-dd");
            if (!att.Editing)
            {
                string insertQuery = $"INSERT INTO `staff_attendance` (`idx`, `att_date`, `staff_id`, `shift_id`, `moredetails`) " +
                                $"VALUES ('{idx}', '{attDate}', '{staffId}', {att.ShiftId}, '{jsonStr}');";
                await PelbeVanDb.MySQLWorkAsync(insertQuery);
            }
            else
            {
                string updateQuery = $"UPDATE `staff_attendance` SET `moredetails`='{jsonStr}', " +
                               $"`att_date`='{attDate}', `staff_id`='{staffId}', " +
                               $"`shift_id`={att.ShiftId} WHERE `idx` = '{idx}' AND `staff_id` = '{staffId}'";
                await PelbeVanDb.MySQLWorkAsync(updateQuery);

            }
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
                if (fyStart.Month < DateTime.Now.Month)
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

            PelbevanPref._staffAttendenceList.DefaultAttendence.Clear();
            StaffAttModel _tempStaff;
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
                PelbevanPref._staffAttendenceList.AddDefaultStaffAtt(_tempStaff.ShallowCopy());
            }
        }

        public static async Task AttendanceRegister(StaffAttList _staffM, TimeSpan? chckin = null, TimeSpan? chkout = null)
        {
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

                    if (chkout.HasValue)
                        _staffM.StaffSingle.Checkout = DateTime.Today.Add(chkout.Value).ToString("hh:mm tt");
                }
                else
                {
                    _staffM.StaffSingle.Checkin = "";
                    _staffM.StaffSingle.Checkout = "";
                }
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
                var jsonAtt = Newtonsoft.Json.JsonConvert.SerializeObject(_staffM.StaffSingle, ZendeRixHelper.JsonSettings);
                string attDate = _staffM.StaffSingle.Datefrm.ToString("yyyy-MM-dd");
                string staffId = PelbeVanDb.MEs(_staffM.StaffSingle.StaffId ?? "");
                int shiftId = _staffM.StaffSingle.ShiftId;
                string idx = PelbeVanDb.MEs(_staffM.StaffSingle.idx);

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
            _staffM.StaffSingle.Dispose();
            await LoadStaffAttendence(_staffM);
        }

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
                    _staffM.Dispose();
                }
                var temp = rows.Moredetails.ShallowCopy();

                temp.InputChange();
                _staffM.AddStaffAtt(temp.ShallowCopy());
            }
        }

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
                _staffdata.HRMmore.StaffBillDetails.BillingList.Clear();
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
                        Slno = rows.Slno.GetHashCode(),
                        BillerPoint = rows.InvNo.ToString() == "Redeem Point" ? ZendeRixHelper.ToDouble(rows.BillerPoint.ToString()) * -1 : ZendeRixHelper.ToDouble(rows.BillerPoint.ToString()),
                        TotalWithFreight = ZendeRixHelper.ToDouble(rows.TotalAmount.ToString()),
                    };
                    _staffdata.HRMmore.StaffBillDetails.AddReportModel(_add.ShallowCopy());
                }
                if (_norows)
                {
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
                    var _qry = $" INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES \r\n                            ('-7','" + staffRegId + "', '" + _Staffreg.HRMmore.StaffBillDetails.RedeemPointSingle.ConvertRedeem.ToString() + "', CURRENT_DATE(),'Wallet','','Loyalty Point','','{}',''); ";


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
                        foreach (var staff in PelbevanPref._staffAttendenceList.staffAttModels)
                        {
                            var _sel = new StaffLeavesModel();
                            if (PelbevanPref._staffAttendenceList.staffAttModels.Where(x => x.StaffId == _staffM.StaffId && x.Status != "Manual Entry").Sum(x => x.Absent) > 0 && _staffM.EmployeeLeaveList.Where(x => x.LeaveEf != null && DateTime.Parse(x.LeaveEf.ToString()).Month == DateTime.Parse(staff.Datefrm.ToString()).Month).Count() > 0)
                            {
                                _sel = _staffM.EmployeeLeaveList.Where(x => x.LeaveEf != null && DateTime.Parse(x.LeaveEf.ToString()).Month == DateTime.Parse(staff.Datefrm.ToString()).Month).First();
                            }
                            _staffM.EmployeeLeaveList.Remove(_sel);
                        }
                    }
                }
                else
                {
                    _staffM.staffLeaves = new List<StaffLeavesModel>() { new StaffLeavesModel() { NewLeaveMode = "Loss of Pay" } }.Concat(PelbevanPref._orgRules.LeavesModel).ToList();
                }
                _staffM.staffLeaves = _staffM.EmployeeLeaveList.ToList();
            }
        }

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

    }
}
