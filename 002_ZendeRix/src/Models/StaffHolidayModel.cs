namespace ZendeRix.Models
{
    /// <summary>A holiday of the organisation (OrgRules.HDays): its name, date and whether it repeats every year.</summary>
    public class StaffHolidayModel
    {
        public string HDay { get; set; } = "";
        public DateTime HDate { get; set; } = DateTime.Today;
        public bool RepeatYearly { get; set; }
    }
}
