namespace ZendeRix.Models
{
    /// <summary>The organisation's working hours (OrgRules.WH); left out of the saved rules while it holds nothing.</summary>
    public class StaffWorkingHour
    {
        public StaffWorkingHour ShallowCopy() => (StaffWorkingHour)MemberwiseClone();
    }
}
