/*
 * Keeps a register of each vehicle's compliance papers in `transport_document` and raises notices
 * as they near expiry. SaveAsync checks the input, can post the paper's cost as an expense, and
 * then either closes the previous Active paper of that type and inserts a new one, or rewrites an
 * existing row. DueAsync selects the Active rows inside their reminder window, and
 * NotificationsAsync turns them into notices keyed "vehicleId|docType". SaveAsync resolves that
 * same key after each save. LapsedAsync checks a vehicle's required types, and a driver's own
 * papers, against a date. Scans are stored through the driver file helpers under the owner key
 * from FileOwner and the kind FileKind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using static ZendeRix.cs.PelbeVanDb;
using static ZendeRix.cs.PelbeVanTransport;

namespace ZendeRix.cs;

/// <summary>Compliance documents of a vehicle: the types are configured per country (India RC, Insurance,
/// Fitness, PUC…; Saudi Istimara, Fahas, WASL…), each document keeps its own expiry and its own reminder days, and a
/// notification (type <c>transport_doc_expiry</c>) is raised as the expiry comes near.</summary>
public static class PelbeVanTransportDocs
{
  public const string Table = "transport_document";
  /// <summary>
  /// The same type string is used both to raise notices (NotificationsAsync) and to resolve them
  /// (SaveAsync), so the two must stay equal.
  /// </summary>
  public const string NotificationType = "transport_doc_expiry";

  /// <summary>
  /// The code in this class only ever writes the status values 'Active' and 'Renewed'.
  /// `ix_td_expiry` (status, expiry_date) matches the filter in DueAsync, and `ix_td_vehicle`
  /// matches the per-vehicle listing. `expiry_date` is NOT NULL, while `issue_date` may be NULL.
  /// </summary>
  public const string CreateTableSql = "CREATE TABLE IF NOT EXISTS `transport_document` (" +
      "  `id` int NOT NULL AUTO_INCREMENT," +
      "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
      "  `vehicle_no` varchar(30) NOT NULL DEFAULT ''," +
      "  `doc_type` varchar(40) NOT NULL DEFAULT ''," +
      "  `doc_name` varchar(80) NOT NULL DEFAULT ''," +
      "  `doc_no` varchar(80) NOT NULL DEFAULT ''," +
      "  `issue_date` date NULL," +
      "  `expiry_date` date NOT NULL," +
      "  `remind_days` int NOT NULL DEFAULT 30," +
      "  `cost` double NOT NULL DEFAULT 0," +
      "  `expid` varchar(45) NOT NULL DEFAULT ''," +
      "  `notes` varchar(300) NOT NULL DEFAULT ''," +
      "  `status` varchar(12) NOT NULL DEFAULT 'Active'," +
      "  `moredetails` json NULL," +
      "  `outlet_id` int NOT NULL DEFAULT 0," +
      "  `created_by` int NULL," +
      "  `updated_by` int NULL," +
      "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
      "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
      "  PRIMARY KEY (`id`)," +
      "  KEY `ix_td_vehicle` (`vehicle_id`, `status`)," +
      "  KEY `ix_td_expiry` (`status`, `expiry_date`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; ";

  /// <summary>
  /// Scans are found by this kind together with the owner key from FileOwner, so changing either
  /// one hides the scans already saved.
  /// </summary>
  public const string FileKind = "vdoc";

  /// <summary>The document types a country normally keeps, as the starting list of the settings.</summary>
  public static List<TransportDocTypeDef> DefaultTypes(string country)
  {
    // A null country is treated as empty, and the name is trimmed and then matched
    // case-sensitively, so "india" gets the generic list. Each call builds new lists, so a caller
    // may change the result freely.
    return (country ?? "").Trim() switch
    {
      "India" => new List<TransportDocTypeDef>
      {
        new() { Key = "Insurance", Name = "Insurance", RemindDays = 30, Required = true },
        new() { Key = "RC", Name = "Registration (RC)", RemindDays = 60 },
        new() { Key = "NationalPermit", Name = "National permit", RemindDays = 30, Required = true },
        new() { Key = "StatePermit", Name = "State permit", RemindDays = 30 },
        new() { Key = "Fitness", Name = "Fitness certificate", RemindDays = 30, Required = true },
        new() { Key = "PUC", Name = "PUC (emission)", RemindDays = 15, Required = true },
        new() { Key = "RoadTax", Name = "Road tax", RemindDays = 30 }
      },
      "Saudi Arabia" => new List<TransportDocTypeDef>
      {
        new() { Key = "Istimara", Name = "Istimara (registration)", RemindDays = 30, Required = true },
        new() { Key = "Fahas", Name = "Fahas (periodic inspection)", RemindDays = 30, Required = true },
        new() { Key = "Insurance", Name = "Insurance", RemindDays = 30, Required = true },
        new() { Key = "OperatingCard", Name = "Operating card (TGA)", RemindDays = 30, Required = true },
        new() { Key = "Wasl", Name = "WASL tracking subscription", RemindDays = 15, Required = true }
      },
      "United Arab Emirates" => new List<TransportDocTypeDef>
      {
        new() { Key = "Mulkiya", Name = "Mulkiya (registration)", RemindDays = 30, Required = true },
        new() { Key = "Insurance", Name = "Insurance", RemindDays = 30, Required = true },
        new() { Key = "TechTest", Name = "Technical test", RemindDays = 30 },
        new() { Key = "Salik", Name = "Salik / Darb account", RemindDays = 15 }
      },
      _ => new List<TransportDocTypeDef>
      {
        new() { Key = "Registration", Name = "Registration", RemindDays = 30, Required = true },
        new() { Key = "Insurance", Name = "Insurance", RemindDays = 30, Required = true },
        new() { Key = "Inspection", Name = "Inspection", RemindDays = 30 },
        new() { Key = "Permit", Name = "Permit", RemindDays = 30 }
      }
    };
  }

  /// <summary>
  /// Only `issue_date` is checked for NULL, because the other columns read here are NOT NULL in the
  /// schema. `moredetails`, `outlet_id` and the audit columns are not read.
  /// </summary>
  private static TransportDocument Map(MySqlDataReader r) => new()
  {
    Id = Convert.ToInt64(r["id"], CultureInfo.InvariantCulture),
    VehicleId = PelbeVanDb.SafeStr(r, "vehicle_id"),
    VehicleNo = PelbeVanDb.SafeStr(r, "vehicle_no"),
    DocType = PelbeVanDb.SafeStr(r, "doc_type"),
    DocName = PelbeVanDb.SafeStr(r, "doc_name"),
    DocNo = PelbeVanDb.SafeStr(r, "doc_no"),
    IssueDate = r["issue_date"] is not DBNull ? Convert.ToDateTime(r["issue_date"], CultureInfo.InvariantCulture) : null,
    ExpiryDate = Convert.ToDateTime(r["expiry_date"], CultureInfo.InvariantCulture),
    RemindDays = Convert.ToInt32(r["remind_days"], CultureInfo.InvariantCulture),
    Cost = D(r["cost"]),
    ExpId = PelbeVanDb.SafeStr(r, "expid"),
    Notes = PelbeVanDb.SafeStr(r, "notes"),
    Status = PelbeVanDb.SafeStr(r, "status")
  };

  /// <summary>The owner key of one document's scans, such as "VDOC:12".</summary>
  public static string FileOwner(long documentId) => $"VDOC:{documentId.ToString(CultureInfo.InvariantCulture)}";

  /// <summary>The documents, the Active ones first, then by expiry. A vehicle keeps the renewal history; only the
  /// Active ones are the current papers. For one vehicle each document also carries its attached scans.</summary>
  public static async Task<List<TransportDocument>> ListAsync(string vehicleId = "", bool includeRenewed = true, string cs = "")
  {
    await EnsureTablesAsync(cs);
    // Passing an empty vehicle id makes `@v = ''` true, which lists every vehicle. The boolean
    // `status = 'Active'` sorts as 1 or 0, so with DESC the Active rows come first. Then the
    // earliest expiry comes first, and rows that share an expiry are ordered newest id first.
    string sql = "SELECT * FROM `transport_document` WHERE (@v = '' OR `vehicle_id` = @v) "
        + (includeRenewed ? "" : "AND `status` = 'Active' ") + "ORDER BY (`status` = 'Active') DESC, `expiry_date`, `id` DESC;";
    List<TransportDocument> list = await MySQLSelectTAsync(sql, Map, cs, new Dictionary<string, object> { ["@v"] = vehicleId ?? "" }) ?? new List<TransportDocument>();
    // Scans are loaded with one call per document, and only when a single vehicle is asked for;
    // the all-vehicle listing leaves Files unset.
    if (!string.IsNullOrEmpty(vehicleId))
      foreach (var d in list) d.Files = await PelbeVanTransportDriver.ListFilesAsync(FileOwner(d.Id), FileKind, cs);
    return list;
  }

  /// <summary>Attaches the scans of one document.</summary>
  public static Task<(int Saved, List<string> Skipped)> AttachFilesAsync(long documentId, IEnumerable<string> paths, string by, string cs = "")
    => PelbeVanTransportDriver.AttachFilesAsync(FileOwner(documentId), FileKind, paths, by, cs);

  /// <summary>The documents that are due now (expiry within each document's own reminder days; an already expired
  /// one is always due).</summary>
  public static async Task<List<TransportDocument>> DueAsync(string cs = "")
  {
    await EnsureTablesAsync(cs);
    // DATEDIFF is expiry minus today. A paper expiring in 20 days with 30 reminder days gives 20
    // <= 30, so it is due. An expired paper gives a negative number, which is never above
    // `remind_days` as long as SaveAsync has kept that value at 0 or more. Renewed rows never
    // appear here.
    return await MySQLSelectTAsync("SELECT * FROM `transport_document` WHERE `status` = 'Active' "
        + "AND DATEDIFF(`expiry_date`, CURDATE()) <= `remind_days` ORDER BY `expiry_date`;", Map, cs) ?? new List<TransportDocument>();
  }

  /// <summary>Records a document: a new renewal closes the previous Active paper of the same type (kept as history);
  /// an edit rewrites the row. With a cost and a paid-from account the cost is posted as an expense.</summary>
  public static async Task<string> SaveAsync(TransportDocument d, string paidFromId = "", string expenseCategory = "Other", string userId = "",
      IPelbeVanTransportNumbers numbers = null, string cs = "")
  {
    await EnsureTablesAsync(cs);
    // Each check returns a message for the user, and an empty string means success. All the checks
    // run before any database write.
    if (string.IsNullOrWhiteSpace(d.VehicleId)) return "Pick the vehicle.";
    if (string.IsNullOrWhiteSpace(d.DocType)) return "Pick the document.";
    if (d.Cost < 0) return "The cost cannot be negative.";
    if (d.IssueDate.HasValue && d.IssueDate.Value.Date > d.ExpiryDate.Date) return "The expiry date is before the issue date.";
    // A reminder value outside 0..365 is silently replaced by 30 rather than refused.
    if (d.RemindDays is < 0 or > 365) d.RemindDays = 30;
    var vehicle = await GetVehicleAsync(d.VehicleId, cs);
    if (vehicle == null) return "The vehicle was not found.";
    // The type key is matched to the settings without regard to case. A key that is not configured
    // keeps DocType as its display name.
    var type = (await LoadSettingsAsync(cs)).DocumentTypes.FirstOrDefault(t => t.Key.Equals(d.DocType, StringComparison.OrdinalIgnoreCase));
    d.DocName = type?.Name ?? d.DocType;
    d.VehicleNo = vehicle.VehicleNo;
    // a paper that already has its EXPID is not posted again (no double posting)
    if (d.Cost > 0 && !string.IsNullOrWhiteSpace(paidFromId) && string.IsNullOrEmpty(d.ExpId) && numbers != null)
    {
      // When there is no issue date, the expense is dated today. Writing the returned id into
      // d.ExpId is what lets the check above skip posting when the same object is saved again.
      var (err, expId) = await PelbeVanTransportExpense.SaveAsync(new TransportExpenseInput
      {
        Date = d.IssueDate ?? DateTime.Today, VehicleId = d.VehicleId, Category = expenseCategory, Amount = d.Cost,
        PaidFromId = paidFromId, Notes = Cut(d.DocName + " " + d.DocNo + " renewal", 200)
      }, userId, numbers, cs);
      // An error here stops the save before the document row is written or changed.
      if (err.Length > 0) return "The renewal cost could not be posted: " + err;
      d.ExpId = expId;
    }
    // The lengths given to Cut are the column widths in CreateTableSql. A missing issue date is
    // passed as DBNull, so the column stays NULL.
    var ps = new Dictionary<string, object>
    {
      ["@id"] = d.Id, ["@v"] = d.VehicleId, ["@vn"] = Cut(d.VehicleNo, 30), ["@t"] = Cut(d.DocType, 40), ["@tn"] = Cut(d.DocName, 80),
      ["@no"] = Cut((d.DocNo ?? "").Trim(), 80), ["@i"] = d.IssueDate?.Date ?? (object)DBNull.Value,
      ["@e"] = d.ExpiryDate.Date, ["@r"] = d.RemindDays, ["@c"] = d.Cost, ["@x"] = d.ExpId ?? "",
      ["@n"] = Cut(d.Notes ?? "", 300)
    };
    // An id of 0 marks a new paper, which is treated as a renewal. The UPDATE must run before the
    // INSERT in the same batch; in the other order, the new Active row would be marked Renewed at
    // once.
    if (d.Id == 0)
    {
      // renewing closes the previous Active paper of the same type — the history is kept
      if (!await MySQLWorkAsync("UPDATE `transport_document` SET `status` = 'Renewed' WHERE `vehicle_id` = @v AND `doc_type` = @t "
            + "AND `status` = 'Active'; INSERT INTO `transport_document` (`vehicle_id`,`vehicle_no`,`doc_type`,`doc_name`,`doc_no`,`issue_date`,"
            + "`expiry_date`,`remind_days`,`cost`,`expid`,`notes`,`status`) VALUES (@v,@vn,@t,@tn,@no,@i,@e,@r,@c,@x,@n,'Active');", ps, cs: cs))
        return "The document could not be saved.";
      // The new id is read back as the largest id for this vehicle and type, which is the row just
      // inserted as long as the auto-increment ids keep rising.
      d.Id = (long)D(await MySQLStringAsync("SELECT MAX(`id`) FROM `transport_document` WHERE `vehicle_id` = @v AND `doc_type` = @t;", ps, cs));
    }
    else
    {
      // An edit leaves the vehicle, the vehicle number and the status untouched, so editing a
      // Renewed row does not make it Active again.
      if (!await MySQLWorkAsync("UPDATE `transport_document` SET `doc_type`=@t,`doc_name`=@tn,`doc_no`=@no,`issue_date`=@i,"
            + "`expiry_date`=@e,`remind_days`=@r,`cost`=@c,`expid`=@x,`notes`=@n WHERE `id` = @id;", ps, cs: cs))
        return "The document could not be saved.";
    }
    await PelbeVanItemHelper.InsertUserLogs(d.VehicleNo + " " + d.DocName, d.Cost, "Vehicle document", Table, "Vehicle document", d.Id != 0);
    // the due notice of this vehicle's paper of the same type is resolved
    await PelbeVanNotifications.ResolveAsync(NotificationType, d.VehicleId + "|" + d.DocType, cs);
    return "";
  }

  public static async Task<string> DeleteAsync(long id, string cs = "")
  {
    // The row is removed first. The scans are removed only if that succeeds, so a failed delete
    // leaves both the row and its scans in place.
    bool ok = await MySQLWorkAsync("DELETE FROM `transport_document` WHERE `id` = @id;", new Dictionary<string, object> { ["@id"] = id }, cs: cs);
    if (ok) ok = await PelbeVanTransportDriver.DeleteFilesOfAsync(FileOwner(id), FileKind, cs);
    return ok ? "" : "The document could not be removed.";
  }

  /// <summary>The vehicle's required papers whose current copy expired before the date, and the driver's own papers
  /// expired before it. Returns the reasons (empty when all is in order).</summary>
  public static async Task<List<string>> LapsedAsync(string vehicleId, string driverId, DateTime date, string cs = "")
  {
    var list = new List<string>();
    if (string.IsNullOrWhiteSpace(vehicleId)) return list;
    var settings = await LoadSettingsAsync(cs);
    var current = await ListAsync(vehicleId, false, cs);
    // Only required types are checked. A required type with no Active copy at all adds no reason;
    // only an expired current copy does.
    foreach (var t in settings.DocumentTypes.Where(t => t.Required))
    {
      var doc = current.FirstOrDefault(x => x.DocType.Equals(t.Key, StringComparison.OrdinalIgnoreCase));
      // The comparison is strict on whole days, so a paper that expires on the trip date itself
      // still counts as valid.
      if (doc != null && doc.ExpiryDate.Date < date.Date) list.Add(t.Name + " expired on " + doc.ExpiryText);
    }
    // Driver ids that begin with "AG:" are not checked against staff papers.
    if (!string.IsNullOrWhiteSpace(driverId) && !driverId.StartsWith("AG:", StringComparison.Ordinal))
    {
      // JSON_TABLE turns each entry of `moredetails.docs` into a row. Invalid JSON gives no rows,
      // and entries with a missing or empty ExpireDate are filtered out in SQL.
      const string sql = "SELECT j.`DocumentType` t, j.`ExpireDate` e FROM `staff_register`, JSON_TABLE(CASE WHEN JSON_VALID(`moredetails`) "
          + "THEN `moredetails`->>'$.docs' ELSE NULL END, '$[*]' COLUMNS(`DocumentType` varchar(80) PATH '$.DocumentType', "
          + "`ExpireDate` varchar(30) PATH '$.ExpireDate')) j WHERE `idstaff_register` = @d AND COALESCE(j.`ExpireDate`,'') <> '';";
      await foreach (var (docType, expiry) in MySQLStreamAsync(sql, r => (PelbeVanDb.SafeStr(r, "t"), PelbeVanDb.SafeStr(r, "e")), cs,
          new Dictionary<string, object> { ["@d"] = driverId }))
      {
        // An expiry string that cannot be parsed is skipped without adding any reason.
        if (TryDate(expiry, out var expired) && expired.Date < date.Date)
          list.Add($"Driver's {(docType.Length > 0 ? docType : "document")} expired on {expired:dd-MM-yyyy}");
      }
    }
    return list;
  }

  // a date in any of the notations the driver's papers may be stored in
  private static bool TryDate(string s, out DateTime d)
  {
    // The exact formats are tried first, so a hyphenated day-month-year string is read by
    // "dd-MM-yyyy" before the general invariant-culture parse is tried as a last resort.
    return DateTime.TryParseExact(s, new[] { "yyyy-MM-dd", "M/d/yyyy h:mm:ss tt", "M/d/yyyy", "dd-MM-yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
        || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
  }

  /// <summary>The documents that are due, as notifications (type <c>transport_doc_expiry</c>).</summary>
  public static async Task<List<NotificationInput>> NotificationsAsync(string cs)
  {
    // Here the table is only checked for, not created, so a database without it gives no notices
    // and is left unchanged.
    if (!await TablesExistAsync(cs)) return new List<NotificationInput>();
    var due = await DueAsync(cs);
    // RefKey has the same "vehicleId|docType" form that SaveAsync resolves, so renewing a paper
    // clears its notice. A DaysLeft of -3 gives "Expired 3 day(s) ago" with critical severity.
    // SortValue grows as a paper becomes more overdue.
    return due.Select(d => new NotificationInput
    {
      RefKey = d.VehicleId + "|" + d.DocType,
      Category = "Vehicle Documents",
      Title = d.VehicleNo + " · " + d.DocName,
      Message = d.IsExpired ? $"Expired {-d.DaysLeft} day(s) ago ({d.ExpiryText})"
          : d.DaysLeft == 0 ? "Expires today" : $"Expires in {d.DaysLeft} day(s) ({d.ExpiryText})",
      Value = d.DaysLeft, ValueKind = "days", SortValue = -d.DaysLeft,
      Severity = d.IsExpired ? "critical" : "warning", ClickMenu = 10810
    }).ToList();
  }
}
