/*
 * Models vehicle papers: an organisation's own list of paper kinds, each with a reminder window,
 * and each stored paper with its expiry, cost and attached files. A paper's state is worked out
 * when it is read, from today's date, its expiry and its status. So the state moves from day to
 * day without anything being written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MySql.Data.MySqlClient;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZendeRix.cs;

/// <summary>One kind of vehicle paper, the org's own list.</summary>
public sealed class TransportDocTypeDef
{
    public string Key  { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Days before expiry that it is 'due'.</summary>
    public int    RemindDays { get; set; } = 30;
    public bool     Required      { get; set; }

    public override string ToString() => Name;
}

/// <summary>One vehicle paper.</summary>
public sealed class TransportDocument
{
    public long          Id          { get; set; }
    public string        VehicleId   { get; set; } = "";
    public string        VehicleNo   { get; set; } = "";
    public string        DocType     { get; set; } = "";
    public string        DocName     { get; set; } = "";
    public string        DocNo       { get; set; } = "";
    public DateTime?     IssueDate   { get; set; }
    public DateTime      ExpiryDate  { get; set; } = DateTime.Today.AddYears(1);
    public int           RemindDays  { get; set; } = 30;
    public double        Cost        { get; set; }
    public string        ExpId       { get; set; } = "";
    public string        Notes       { get; set; } = "";
    public string        Status      { get; set; } = "Active";
    public List<PelbeVanTransportDriver.StoredFile> Files { get; set; } = new();

    public bool HasFiles => Files.Count > 0;

    /// <summary>
    /// Whole days from today to the expiry date, negative once it has passed. For example, an
    /// expiry ten days away gives 10, and yesterday gives -1.
    /// </summary>
    public int DaysLeft => (int)(ExpiryDate.Date - DateTime.Today).TotalDays;
    public bool IsExpired => DaysLeft < 0;
    /// <summary>
    /// A paper is due when it has not expired and is within RemindDays. With the default of 30, 30
    /// days left is due, 31 is valid, and the expiry day itself (0) is due.
    /// </summary>
    public bool IsDue => !IsExpired && DaysLeft <= RemindDays;
    /// <summary>
    /// Renewed is checked before the date tests, so a renewed paper never shows as expired or due.
    /// </summary>
    public string State => Status == "Renewed" ? "Renewed" : IsExpired ? "Expired" : IsDue ? "Due" : "Valid";
    public string ExpiryText => ExpiryDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
    public string DaysText => Status == "Renewed" ? "" : IsExpired ? $"expired {-DaysLeft} day(s) ago" : DaysLeft == 0 ? "expires today" : $"{DaysLeft} day(s) left";
    public bool IsCurrent => Status == "Active";
    public string ExpiryLine => IsCurrent ? "Expires " + ExpiryText + " · " + DaysText : "Expired " + ExpiryText + " · renewed";
}
