using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.Constants;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The staff of the business (PelbevanPref._hrmModel, and the base of the staff registration
    /// page): every `staff_register` row, the active ones, the sales agents among them, and the
    /// staff being registered or edited (_tempStaff). A load is skipped while the "StaffUpdated"
    /// watermark is unchanged since the last one.
    /// </summary>
    public partial class HrmModel : ObservableObject
    {
        private const string WatermarkMode = "StaffUpdated";

        /// <summary>Every staff member, disabled ones included.</summary>
        [ObservableProperty]
        public partial ObservableCollection<StaffDb> EmployeeList { get; set; } = new();

        /// <summary>The staff not disabled.</summary>
        [ObservableProperty]
        public partial ObservableCollection<StaffDb> ActiveEmployeeList { get; set; } = new();

        /// <summary>The active staff marked as agents (billers/sales agents).</summary>
        [ObservableProperty]
        public partial ObservableCollection<StaffDb> staffAgents { get; set; } = new();

        /// <summary>The staff offered a login on the mobile app: the agents.</summary>
        public IEnumerable<StaffDb> pelbevanMobStaff => staffAgents;

        /// <summary>The staff member being registered or edited.</summary>
        [ObservableProperty]
        public partial StaffDb _tempStaff { get; set; } = new();

        /// <summary>The attendance sheet being marked.</summary>
        [ObservableProperty]
        public partial StaffAttList tempStaffAttendence { get; set; } = new();

        /// <summary>True while the list is being read (a second load meanwhile is skipped).</summary>
        [ObservableProperty]
        public partial bool isStaffLoading { get; set; }

        /// <summary>Shows the biometric-device sync of staff.</summary>
        [ObservableProperty]
        public partial bool showSync { get; set; }

        /// <summary>When the list was last changed (the watermark of the last load); null before one.</summary>
        public DateTime? LastUpdatedTime { get; set; }

        private string _loadedWatermark;
        private bool _loaded;

        /// <summary>
        /// Reads the staff again unless a load has been done and no staff was changed since (the
        /// "StaffUpdated" watermark is the same).
        /// </summary>
        public async Task LoadEmployeeList()
        {
            if (isStaffLoading) return;
            isStaffLoading = true;
            try
            {
                string watermark = await PelbevanPrefWatermarks.GetAsync(WatermarkMode) ?? "";
                if (_loaded && watermark == _loadedWatermark)
                    return;

                List<StaffDb> rows = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT `id`, `idstaff_register`, `fname_staff`, `lname_staff`, `gender_staff`, `qualification_staff`, " +
                    "`address_staff`, `email_staff`, `dob_staff`, `age_staff`, `joindate`, `mob_staff`, `blood_staff`, `job_staff`, " +
                    "`salary_staff`, `job_id`, `OpeningAmt`, `OpeningDate`, `moredetails`, `status` FROM `staff_register` ORDER BY `fname_staff`;",
                    StaffDb.FromReader);

                EmployeeList = new ObservableCollection<StaffDb>(rows);
                ActiveEmployeeList = new ObservableCollection<StaffDb>(rows.Where(x => !x.IsDisable));
                staffAgents = new ObservableCollection<StaffDb>(rows.Where(x => !x.IsDisable && (x.HRMmore?.Agent ?? false)));
                OnPropertyChanged(nameof(pelbevanMobStaff));

                _loadedWatermark = watermark;
                _loaded = true;
                LastUpdatedTime = EpochToTime(watermark);
            }
            finally
            {
                isStaffLoading = false;
            }
        }

        /// <summary>Records that the staff changed, so the next load on every computer reads them again.</summary>
        public async Task LastUpdated()
        {
            DateTime now = DateTime.Now;
            string epoch = new DateTimeOffset(now).ToUnixTimeSeconds().ToString();
            await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode(WatermarkMode, epoch));
            LastUpdatedTime = now;
            _loaded = false;
        }

        /// <summary>Puts a copy of the staff member with this id (`id`, or else `idstaff_register`) into _tempStaff for editing.</summary>
        public async Task GetStaffById(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            StaffDb staff = (await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`, `idstaff_register`, `fname_staff`, `lname_staff`, `gender_staff`, `qualification_staff`, " +
                "`address_staff`, `email_staff`, `dob_staff`, `age_staff`, `joindate`, `mob_staff`, `blood_staff`, `job_staff`, " +
                "`salary_staff`, `job_id`, `OpeningAmt`, `OpeningDate`, `moredetails`, `status` FROM `staff_register` " +
                "WHERE `id` = @id OR `idstaff_register` = @id ORDER BY (`id` = @id) DESC LIMIT 1;",
                StaffDb.FromReader, "", new Dictionary<string, object> { ["@id"] = id })).FirstOrDefault();
            if (staff == null) return;
            staff.isEdit = true;
            _tempStaff = staff;
        }

        private static DateTime? EpochToTime(string epoch) =>
            long.TryParse(epoch, out long s) ? DateTimeOffset.FromUnixTimeSeconds(s).LocalDateTime : null;

        /// <summary>
        /// One staff member (a `staff_register` row; moredetails is HRMmore). `id` is the staff's
        /// account number (the AccNo series), `id_staff_reg` the id bills, logins and attendance refer to.
        /// </summary>
        public partial class StaffDb : ObservableObject, IDisposable
        {
            [ObservableProperty]
            public partial string id { get; set; } = "";

            [ObservableProperty]
            public partial string id_staff_reg { get; set; } = "";

            [ObservableProperty]
            [NotifyPropertyChangedFor(nameof(FullName))]
            public partial string FirstName { get; set; } = "";

            [ObservableProperty]
            [NotifyPropertyChangedFor(nameof(FullName))]
            public partial string LastName { get; set; } = "";

            [JsonIgnore]
            public string FullName => ((FirstName ?? "") + " " + (LastName ?? "")).Trim();

            [ObservableProperty]
            public partial string Gender { get; set; } = "";

            [ObservableProperty]
            public partial string Qualification { get; set; } = "";

            [ObservableProperty]
            public partial string Address { get; set; } = "";

            [ObservableProperty]
            public partial string Email { get; set; } = "";

            [ObservableProperty]
            [NotifyPropertyChangedFor(nameof(MobileNumber))]
            public partial string Mobile { get; set; } = "";

            /// <summary>The same number as Mobile.</summary>
            [JsonIgnore]
            public string MobileNumber => Mobile;

            [ObservableProperty]
            public partial DateTime Dob { get; set; } = DateTime.Today;

            [ObservableProperty]
            public partial string Age { get; set; } = "";

            [ObservableProperty]
            public partial DateTime JoinDate { get; set; } = DateTime.Today;

            [ObservableProperty]
            public partial string Blood { get; set; } = "";

            /// <summary>The job title.</summary>
            [ObservableProperty]
            public partial string Job { get; set; } = "";

            [ObservableProperty]
            public partial string JobId { get; set; } = "";

            /// <summary>The salary (`salary_staff`): monthly, or the contract amount.</summary>
            [ObservableProperty]
            public partial double salary_staff { get; set; }

            /// <summary>The opening balance of the staff account: debit positive, credit negative.</summary>
            [ObservableProperty]
            public partial double OpeningAmt { get; set; }

            [ObservableProperty]
            public partial DateTime OpeningDate { get; set; } = DateTime.Today;

            /// <summary>"Active" or "Disabled".</summary>
            [ObservableProperty]
            [NotifyPropertyChangedFor(nameof(IsDisable), nameof(IsActive))]
            public partial string Status { get; set; } = "Active";

            [JsonIgnore]
            public bool IsDisable => string.Equals(Status, "Disabled", StringComparison.OrdinalIgnoreCase);

            [JsonIgnore]
            public bool IsActive => !IsDisable;

            [ObservableProperty]
            public partial HRMmoreDetails HRMmore { get; set; } = new();

            /// <summary>True when the member was loaded to be edited (Save updates instead of adding).</summary>
            [ObservableProperty]
            [property: JsonIgnore]
            public partial bool isEdit { get; set; }

            /// <summary>The joining date as shown in statements ("dd-MM-yyyy").</summary>
            [JsonIgnore]
            public string JoinDatex => JoinDate.ToString("dd-MM-yyyy");

            /// <summary>The `moredetails` of the row (the same object as HRMmore).</summary>
            [JsonIgnore]
            public HRMmoreDetails moredetails => HRMmore;

            /// <summary>Ticked to be marked on the attendance sheet being made.</summary>
            [ObservableProperty]
            [property: JsonIgnore]
            public partial bool Attend { get; set; }

            // The period a leave/attendance calculation covers.
            [ObservableProperty]
            [property: JsonIgnore]
            public partial DateTime StartDate { get; set; } = DateTime.Today;

            [ObservableProperty]
            [property: JsonIgnore]
            public partial DateTime EndDate { get; set; } = DateTime.Today;

            /// <summary>
            /// Ticks the member for the attendance of <paramref name="day"/> when the week plan
            /// (HRMmore.WorkingX, when in use) has it as a working day; without a plan every
            /// active member is ticked.
            /// </summary>
            public bool PredictAttendEnable(DateTime day)
            {
                var w = HRMmore?.WorkingX;
                if (IsDisable)
                    Attend = false;
                else if (w == null || !w.Enable)
                    Attend = true;
                else
                    Attend = day.DayOfWeek switch
                    {
                        DayOfWeek.Sunday => w.sun,
                        DayOfWeek.Monday => w.mon,
                        DayOfWeek.Tuesday => w.tue,
                        DayOfWeek.Wednesday => w.wed,
                        DayOfWeek.Thursday => w.thu,
                        DayOfWeek.Friday => w.fri,
                        _ => w.sat,
                    };
                return Attend;
            }

            #region payroll and leave (filled by the payroll run, PelbevanHRMHelper2)

            [JsonIgnore] public int SlNo { get; set; }

            /// <summary>Days of the payroll period to pay for (daily wage: less those paid in earlier runs).</summary>
            [JsonIgnore] public double NumDays { get; set; }

            /// <summary>The days earned in the period: NumDays less the unpaid ones (LeaveCalc).</summary>
            [JsonIgnore] public double SalaryDays { get; set; }

            /// <summary>Dates already paid by earlier runs of the same wage type.</summary>
            [JsonIgnore] public HashSet<DateTime> ProcessedDates { get; set; } = new();

            // Earnings and deductions of the run.
            [JsonIgnore] public double BS { get; set; }
            [JsonIgnore] public double GrossSal { get; set; }
            [JsonIgnore] public double OTAmount { get; set; }
            [JsonIgnore] public double PF { get; set; }
            [JsonIgnore] public double ESI { get; set; }
            [JsonIgnore] public double TDS { get; set; }
            [JsonIgnore] public double WLF { get; set; }
            [JsonIgnore] public double INS { get; set; }
            [JsonIgnore] public double PRO { get; set; }
            /// <summary>Pending balance of the staff account, pre-filled as deduction.</summary>
            [JsonIgnore] public double BalanceD { get; set; }
            [JsonIgnore] public double Deduct { get; set; }
            [JsonIgnore] public double TotalDeduct { get; set; }
            [JsonIgnore] public double NetSal { get; set; }

            [JsonIgnore] public ObservableCollection<PayrollEarningLineModel> PayrollEarnings { get; set; } = new();

            /// <summary>The leave kinds the member can take ("Loss of Pay" and the organisation's active leaves).</summary>
            [JsonIgnore] public ObservableCollection<StaffLeavesModel> EmployeeLeaveList { get; set; } = new();

            /// <summary>
            /// Each date of StartDate..EndDate with its attendance code (LeaveCalc): "Present",
            /// "HalfDay", "WorkFromHome", "Holiday", "Weekend", "Unclassified" (not marked), "Absent",
            /// or the name of the leave taken.
            /// </summary>
            [JsonIgnore] public Dictionary<DateTime, string> AttendanceDayMap { get; private set; } = new();

            private static string DayCode(string status) => (status ?? "").Trim() switch
            {
                "Present" => "Present",
                "Half Day" => "HalfDay",
                "WorkFromHome" => "WorkFromHome",
                "Public Holiday" => "Holiday",
                "Off Day" => "Weekend",
                "Not Marked" or "" => "Unclassified",
                "Absent" => "Absent",
                var other => other,
            };

            private bool IsWorkingDay(DateTime day)
            {
                var w = HRMmore?.WorkingX;
                if (w == null || !w.Enable) return true;
                return day.DayOfWeek switch
                {
                    DayOfWeek.Sunday => w.sun,
                    DayOfWeek.Monday => w.mon,
                    DayOfWeek.Tuesday => w.tue,
                    DayOfWeek.Wednesday => w.wed,
                    DayOfWeek.Thursday => w.thu,
                    DayOfWeek.Friday => w.fri,
                    _ => w.sat,
                };
            }

            /// <summary>
            /// Builds AttendanceDayMap for StartDate..EndDate from the member's records in
            /// PelbevanPref._staffAttendenceList.DefaultAttendence (a record counts for every date
            /// from its Datefrm to its Dateto; a date without one is "Weekend" on a day off of the
            /// week plan, else "Unclassified"), and SalaryDays: NumDays less the unpaid dates not
            /// paid before (absent, loss of pay or not marked: 1; half day: 0.5). Leave of an active
            /// leave kind other than "Loss of Pay" is paid.
            /// </summary>
            public void LeaveCalc()
            {
                DateTime from = StartDate.Date, to = EndDate.Date;
                if (to < from) (from, to) = (to, from);

                var records = PelbevanPref._staffAttendenceList?.DefaultAttendence?
                    .Where(a => a != null &&
                                (string.Equals(a.StaffId?.Trim(), id_staff_reg?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(a.StaffId?.Trim(), id?.Trim(), StringComparison.OrdinalIgnoreCase)))
                    .ToList() ?? new List<StaffAttModel>();

                var paidLeaves = new HashSet<string>(
                    (PelbevanPref._orgRules?.LeavesModel ?? new ObservableCollection<StaffLeavesModel>())
                        .Where(l => l.ActiveLeave && !string.Equals(l.NewLeaveMode, "Loss of Pay", StringComparison.OrdinalIgnoreCase))
                        .Select(l => l.NewLeaveMode ?? ""),
                    StringComparer.OrdinalIgnoreCase);

                var map = new Dictionary<DateTime, string>();
                double unpaid = 0;
                for (var d = from; d <= to; d = d.AddDays(1))
                {
                    var rec = records.LastOrDefault(a => a.Datefrm.Date <= d && (a.Dateto.Date < a.Datefrm.Date ? a.Datefrm.Date : a.Dateto.Date) >= d);
                    string code = rec != null ? DayCode(rec.Status) : (IsWorkingDay(d) ? "Unclassified" : "Weekend");
                    map[d] = code;

                    if (ProcessedDates.Contains(d)) continue;
                    if (code == "HalfDay") unpaid += 0.5;
                    else if (code is "Absent" or "Unclassified") unpaid += 1;
                    else if (code is not ("Present" or "WorkFromHome" or "Holiday" or "Weekend") && !paidLeaves.Contains(code)) unpaid += 1;
                }
                AttendanceDayMap = map;
                SalaryDays = Math.Max(0, NumDays - unpaid);
                OnPropertyChanged(nameof(AttendanceDayMap));
                OnPropertyChanged(nameof(SalaryDays));
            }

            /// <summary>Tells the bindings the run's figures changed.</summary>
            public void inputchange() => OnPropertyChanged(string.Empty);

            #endregion

            internal static StaffDb FromReader(MySqlDataReader r)
            {
                string more = r.SafeStr("moredetails");
                return new StaffDb
                {
                    id = r.SafeStr("id"),
                    id_staff_reg = r.SafeStr("idstaff_register"),
                    FirstName = r.SafeStr("fname_staff"),
                    LastName = r.SafeStr("lname_staff"),
                    Gender = r.SafeStr("gender_staff"),
                    Qualification = r.SafeStr("qualification_staff"),
                    Address = r.SafeStr("address_staff"),
                    Email = r.SafeStr("email_staff"),
                    Dob = PelbeVanDb.MyGetDateTime(r, "dob_staff") ?? DateTime.Today,
                    Age = r.SafeStr("age_staff"),
                    JoinDate = PelbeVanDb.MyGetDateTime(r, "joindate") ?? DateTime.Today,
                    Mobile = r.SafeStr("mob_staff"),
                    Blood = r.SafeStr("blood_staff"),
                    Job = r.SafeStr("job_staff"),
                    salary_staff = ZendeRixHelper.ToDouble(r.SafeStr("salary_staff")),
                    JobId = r.SafeStr("job_id"),
                    OpeningAmt = ZendeRixHelper.ToDouble(r.SafeStr("OpeningAmt")),
                    OpeningDate = PelbeVanDb.MyGetDateTime(r, "OpeningDate") ?? DateTime.Today,
                    Status = r.SafeStr("status"),
                    HRMmore = ZendeRixHelper.IsValidJson(more)
                        ? JsonConvert.DeserializeObject<HRMmoreDetails>(more) ?? new HRMmoreDetails()
                        : new HRMmoreDetails()
                };
            }

            /// <summary>
            /// Writes the member: an update of its row when editing, else a new row whose id (and
            /// id_staff_reg, when empty) is the next account number. False when the write fails.
            /// </summary>
            public async Task<bool> Save()
            {
                if (!isEdit || string.IsNullOrEmpty(id))
                {
                    string no = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.AccNo, true);
                    if (string.IsNullOrEmpty(no)) return false;
                    id = no;
                    if (string.IsNullOrEmpty(id_staff_reg)) id_staff_reg = no;
                }

                var p = new Dictionary<string, object>
                {
                    ["@id"] = id,
                    ["@reg"] = id_staff_reg ?? "",
                    ["@fn"] = FirstName ?? "",
                    ["@ln"] = LastName ?? "",
                    ["@gender"] = Gender ?? "",
                    ["@qual"] = Qualification ?? "",
                    ["@addr"] = Address ?? "",
                    ["@email"] = Email ?? "",
                    ["@dob"] = Dob.Date,
                    ["@age"] = Age ?? "",
                    ["@join"] = JoinDate.Date,
                    ["@mob"] = Mobile ?? "",
                    ["@blood"] = Blood ?? "",
                    ["@job"] = Job ?? "",
                    ["@salary"] = salary_staff.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["@jobid"] = JobId ?? "",
                    ["@opamt"] = OpeningAmt.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["@opdate"] = OpeningDate.Date,
                    ["@more"] = JsonConvert.SerializeObject(HRMmore ?? new HRMmoreDetails(), ZendeRixHelper.JsonSettings),
                    ["@status"] = string.IsNullOrEmpty(Status) ? "Active" : Status,
                };

                string sql = isEdit
                    ? "UPDATE `staff_register` SET `idstaff_register` = @reg, `fname_staff` = @fn, `lname_staff` = @ln, `gender_staff` = @gender, " +
                      "`qualification_staff` = @qual, `address_staff` = @addr, `email_staff` = @email, `dob_staff` = @dob, `age_staff` = @age, " +
                      "`joindate` = @join, `mob_staff` = @mob, `blood_staff` = @blood, `job_staff` = @job, `salary_staff` = @salary, `job_id` = @jobid, " +
                      "`OpeningAmt` = @opamt, `OpeningDate` = @opdate, `moredetails` = @more, `status` = @status WHERE `id` = @id;"
                    : "INSERT INTO `staff_register` (`id`, `idstaff_register`, `fname_staff`, `lname_staff`, `gender_staff`, `qualification_staff`, " +
                      "`address_staff`, `email_staff`, `dob_staff`, `age_staff`, `joindate`, `mob_staff`, `blood_staff`, `job_staff`, `salary_staff`, " +
                      "`job_id`, `OpeningAmt`, `OpeningDate`, `moredetails`, `status`) VALUES (@id, @reg, @fn, @ln, @gender, @qual, @addr, @email, " +
                      "@dob, @age, @join, @mob, @blood, @job, @salary, @jobid, @opamt, @opdate, @more, @status);";

                bool ok = await PelbeVanDb.MySQLWorkAsync(sql, p);
                if (ok) isEdit = true;
                return ok;
            }

            /// <summary>
            /// Today's working time of the member from the week plan (HRMmore.WorkingX): whether
            /// today is a working day, and the hours from and to.
            /// </summary>
            public (bool works, TimeSpan from, TimeSpan to) FindWorkingTime()
            {
                var w = HRMmore?.WorkingX;
                if (w == null) return (false, TimeSpan.Zero, TimeSpan.Zero);
                return DateTime.Today.DayOfWeek switch
                {
                    DayOfWeek.Sunday => (w.sun, w.sunF, w.sunT),
                    DayOfWeek.Monday => (w.mon, w.monF, w.monT),
                    DayOfWeek.Tuesday => (w.tue, w.tueF, w.tueT),
                    DayOfWeek.Wednesday => (w.wed, w.wedF, w.wedT),
                    DayOfWeek.Thursday => (w.thu, w.thuF, w.thuT),
                    DayOfWeek.Friday => (w.fri, w.friF, w.friT),
                    _ => (w.sat, w.satF, w.satT),
                };
            }

            public StaffDb ShallowCopy() => (StaffDb)MemberwiseClone();

            /// <summary>Empties the member for the next registration.</summary>
            public void Dispose()
            {
                id = "";
                id_staff_reg = "";
                FirstName = "";
                LastName = "";
                Gender = "";
                Qualification = "";
                Address = "";
                Email = "";
                Mobile = "";
                Dob = DateTime.Today;
                Age = "";
                JoinDate = DateTime.Today;
                Blood = "";
                Job = "";
                JobId = "";
                salary_staff = 0;
                OpeningAmt = 0;
                OpeningDate = DateTime.Today;
                Status = "Active";
                HRMmore = new HRMmoreDetails();
                isEdit = false;
            }

            public override string ToString() => FullName;

            /// <summary>The staff member's sequence id as a payroll run stores it (SeqStaffId); "" when not known.</summary>
            [JsonIgnore] public string idx { get; set; } = "";

            /// <summary>Loss-of-pay days of the run (days to pay less days earned) and the days the salary is paid for.</summary>
            [JsonIgnore] public double LOP => Math.Max(0, NumDays - SalaryDays);

            [JsonIgnore] public double PresentDays => SalaryDays;

            /// <summary>Every date of StartDate..EndDate was already paid by an earlier run.</summary>
            [JsonIgnore]
            public bool IsProcessed
            {
                get
                {
                    if (ProcessedDates == null || ProcessedDates.Count == 0 || EndDate.Date < StartDate.Date) return false;
                    for (var d = StartDate.Date; d <= EndDate.Date; d = d.AddDays(1))
                        if (!ProcessedDates.Contains(d)) return false;
                    return true;
                }
            }

            /// <summary>Raised after the attendance records a payroll run reads were reloaded (the payroll screen recalculates).</summary>
            public static Action? PayrollAttendanceRecordsReloaded;
        }
    }
}
