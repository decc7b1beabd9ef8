/*
 * A remark with its id, time and date as strings, plus a sales agent; every property starts empty.
 */
using System.ComponentModel;

namespace ZendeRix.Models;

public class RemarkUpdates
{
    [DefaultValue("")] public string id { get; set; } = "";

    [DefaultValue("")] public string time { get; set; } = "";

    [DefaultValue("")] public string date { get; set; } = "";

    [DefaultValue("")] public string Remark { get; set; } = "";

    /// <summary>
    /// Sales_Agent alone has no DefaultValue attribute, though it also starts empty.
    /// </summary>
    public string Sales_Agent { get; set; } = "";
}
