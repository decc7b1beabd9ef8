namespace ZendeRix.Models;

/// <summary>
/// A job card as stored in `jobcard`.`moredetails`: the bill it belongs to (table, invNo), the
/// job number, customer, technician, when it was taken in, and its filled template (JobCardMd).
/// </summary>
public partial class JobCardMain
{
    /// <summary>The `jobcard` row id ("" before the card is stored).</summary>
    public string idx { get; set; } = "";
    public string jobNo { get; set; } = "";
    public string invNo { get; set; } = "";
    /// <summary>The table of the bill: sales_items, estimate or orders.</summary>
    public string table { get; set; } = "";
    /// <summary>The bill mode it was saved under.</summary>
    public string mode { get; set; } = "";
    public string cusid { get; set; } = "";
    public string cusName { get; set; } = "";
    public string date { get; set; } = "";
    public string time { get; set; } = "";
    public string TechnisionId { get; set; } = "";
    public string TechnisionName { get; set; } = "";
    public string findings { get; set; } = "";
    public bool isEditting { get; set; }
    public jobcardtyp JobCardMd { get; set; } = new();
}
