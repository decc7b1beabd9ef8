/*
 * A flat customer record for printing: opening balance, name, number, place, tax number, tags, and
 * one member's name, age and birth date. Dates are kept as strings.
 */
namespace ZendeRix.Models;

public class CustomerPrintModel
{
    public string SLNO { get; set; } = "";
    public double OPENING_AMOUNT { get; set; }
    public string OPENING_DATE { get; set; } = "";
    public string CUSTOMER_NAME { get; set; } = "";
    public string CUSTOMER_NUMBER { get; set; } = "";
    public string PLACE { get; set; } = "";
    public string STATE { get; set; } = "";
    public string COUNTRY { get; set; } = "";
    public string GSTIN { get; set; } = "";
    public string TAGS { get; set; } = "";
    public string MEMBER_NAME { get; set; } = "";
    public int MEMBER_AGE { get; set; }
    public string MEMBER_DOB { get; set; } = "";

    /// <summary>
    /// Every property is a string or a number, so this shallow copy shares nothing that can change
    /// with the original.
    /// </summary>
    public CustomerPrintModel ShallowCopy()
    {
        return (CustomerPrintModel)MemberwiseClone();
    }
}
