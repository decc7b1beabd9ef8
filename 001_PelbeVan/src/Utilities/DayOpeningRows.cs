namespace PelbeVan.Utilities
{
    // The rows DayOpening reads from `opening` and `staff_register` (each column as text; NULL reads as "").

    /// <summary>A counter opening of the signed-in user: id, date, amount, status and its JSON.</summary>
    public class OpeningCounterRow
    {
        public string Id { get; set; } = "";
        public string Date { get; set; } = "";
        public string Amt { get; set; } = "";
        public string Status { get; set; } = "";
        public string Moredetails { get; set; } = "";
    }

    /// <summary>An opening's row id and its moredetails JSON.</summary>
    public class OpeningIdMoreRow
    {
        public string Id { get; set; } = "";
        public string More { get; set; } = "";
    }

    /// <summary>An opening's moredetails JSON.</summary>
    public class OpeningMoreRow
    {
        public string More { get; set; } = "";
    }

    /// <summary>A staff member offered for a shift: name and staff_register id.</summary>
    public class StaffNameRow
    {
        public string FnameStaff { get; set; } = "";
        public string IdstaffRegister { get; set; } = "";
    }
}
