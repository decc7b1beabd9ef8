namespace ZendeRix.Models
{
    /// <summary>
    /// A task visit stored in `staff_workflow`.moredetails: the day (dd-MM-yyyy), the staff member
    /// and customer ids, the task id (a 'Test Task' row of pelbevan_pref), check-in/out times and
    /// a note. idx, cusname and task are filled in for display from the row id and the joined names.
    /// </summary>
    public class vmTaskReport
    {
        public string Date { get; set; } = "";
        public string task_staff { get; set; } = "";
        public string task_Customer { get; set; } = "";
        public string tasks { get; set; } = "";
        public string tim_checkin { get; set; } = "";
        public string tim_checkout { get; set; } = "";
        public string task_Note { get; set; } = "";

        [Newtonsoft.Json.JsonIgnore] public string idx { get; set; } = "";
        [Newtonsoft.Json.JsonIgnore] public string cusname { get; set; } = "";
        [Newtonsoft.Json.JsonIgnore] public string task { get; set; } = "";

        public vmTaskReport ShallowCopy() => (vmTaskReport)MemberwiseClone();
    }
}
