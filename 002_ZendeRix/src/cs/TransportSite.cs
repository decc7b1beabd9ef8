/*
 * Models delivery sites and stores them in the transport_site table; a site belongs to one
 * customer or, with an empty customer id, is shared shop-wide. Map turns a result row into a
 * TransportSite, and both ListAsync and SaveAsync call EnsureTablesAsync before touching the
 * table. SaveAsync trims and bounds the fields and rejects a blank name or a name the same
 * customer already uses. It fills a missing customer name from the customer table, then inserts or
 * updates, returning an empty string on success and a message otherwise.
 */
using System.Globalization;

using MySqlConnector;

using static ZendeRix.cs.PelbeVanDb;
using static ZendeRix.cs.PelbeVanTransport;

namespace ZendeRix.cs;

// ════════════════════════════════════════════════════════════════════════
//  The transport_site book: the places a customer's
//  goods are delivered to, each with its own address and contact, so
//  trip entry stops retyping them and the loading statement asks the
//  site's own receiver.
// ════════════════════════════════════════════════════════════════════════

/// <summary>One delivery site.</summary>
public sealed class TransportSite
{
    /// <summary>
    /// Zero means not yet saved; SaveAsync then inserts the row and sets this to the new id.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Empty means a shop-wide site, listed for every customer by ListAsync.
    /// </summary>
    public string CustomerId { get; set; } = "";
    /// <summary>
    /// A name snapshot stored with the site; SaveAsync fills it from the customer table when only
    /// the id is given.
    /// </summary>
    public string CustomerName { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";

    /// <summary>The default receiver, for the loading statement.</summary>
    public string Contact { get; set; } = "";

    public string Phone { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// On save, only "Inactive" is kept as written; any other value is stored as "Active".
    /// </summary>
    public string Status { get; set; } = "Active";

    /// <summary>
    /// Blank parts are skipped, e.g. an address with no contact and phone "555" gives the address,
    /// " · ", then the phone.
    /// </summary>
    public string Detail => string.Join(" · ", new[] { Address, Contact, Phone }.Where(x => !string.IsNullOrWhiteSpace(x)));

    public override string ToString() => Name;
}

// ───────────────────────────────────────────────────────────────────────
//  Database.
// ───────────────────────────────────────────────────────────────────────
public static class PelbeVanTransportSites
{
    public const string Table = "transport_site";

    /// <summary>
    /// The unique key on customer id and name is what SaveAsync's duplicate check mirrors, and the
    /// varchar widths match the lengths SaveAsync passes to Cut.
    /// </summary>
    public const string CreateTableSql = @"CREATE TABLE IF NOT EXISTS `transport_site` (  `id` int NOT NULL AUTO_INCREMENT,  `customer_id` varchar(45) NOT NULL DEFAULT '',  `customer_name` varchar(150) NOT NULL DEFAULT '',  `name` varchar(150) NOT NULL DEFAULT '',  `address` varchar(300) NOT NULL DEFAULT '',  `contact` varchar(100) NOT NULL DEFAULT '',  `phone` varchar(30) NOT NULL DEFAULT '',  `notes` varchar(300) NOT NULL DEFAULT '',  `status` varchar(10) NOT NULL DEFAULT 'Active',  `moredetails` json NULL,  `outlet_id` int NOT NULL DEFAULT 0,  `created_by` int NULL,  `updated_by` int NULL,  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,  PRIMARY KEY (`id`),  UNIQUE KEY `ux_ts_customer_name` (`customer_id`, `name`),  KEY `ix_ts_status` (`status`, `name`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; ";

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Columns are read by name: id is converted with the invariant culture, and the text columns
    /// go through SafeStr.
    /// </summary>
    static TransportSite Map(MySqlDataReader r) => new()
    {
        Id = Convert.ToInt64(r["id"], Inv),
        CustomerId = PelbeVanDb.SafeStr(r, "customer_id"),
        CustomerName = PelbeVanDb.SafeStr(r, "customer_name"),
        Name = PelbeVanDb.SafeStr(r, "name"),
        Address = PelbeVanDb.SafeStr(r, "address"),
        Contact = PelbeVanDb.SafeStr(r, "contact"),
        Phone = PelbeVanDb.SafeStr(r, "phone"),
        Notes = PelbeVanDb.SafeStr(r, "notes"),
        Status = PelbeVanDb.SafeStr(r, "status")
    };

    /// <summary>
    /// Active sites, the customer's own first then the shop-wide ones, by
    /// name; without a customer, only the shop-wide ones.
    /// </summary>
    public static async Task<List<TransportSite>> ListAsync(string customerId = "", string cs = "")
    {
        await PelbeVanTransport.EnsureTablesAsync(cs);

        customerId = (customerId ?? "").Trim();
        // With a customer, that customer's sites and the shop-wide ones (empty id) both match;
        // without one, only shop-wide sites match.
        string andCs = customerId.Length > 0 ? " AND `customer_id` IN (@c, '')" : " AND `customer_id` = ''";

        // ORDER BY customer_id = '' sorts false (0) before true (1), so the customer's own sites
        // come first, then shop-wide ones, each group by name. At most 1000 rows are returned, and
        // a null result becomes an empty list.
        return await MySQLSelectTAsync<TransportSite>(
            "SELECT * FROM `transport_site` WHERE `status` = 'Active'" + andCs +
            " ORDER BY `customer_id` = '' , `name` LIMIT 1000;",
            Map, cs,
            new Dictionary<string, object> { ["@c"] = customerId })
            ?? new List<TransportSite>();
    }

    /// <summary>Insert when Id = 0, otherwise update.</summary>
    public static async Task<string> SaveAsync(TransportSite x, string cs = "")
    {
        await PelbeVanTransport.EnsureTablesAsync(cs);

        // Name and customer id are trimmed on the object itself, so the caller sees the values
        // actually stored.
        x.Name = (x.Name ?? "").Trim();
        x.CustomerId = (x.CustomerId ?? "").Trim();

        if (x.Name.Length == 0)
            return "Enter the site's name.";

        var p = new Dictionary<string, object>
        {
            ["@id"] = x.Id,
            ["@c"] = x.CustomerId,
            ["@cn"] = Cut((x.CustomerName ?? "").Trim(), 150),
            ["@n"] = Cut(x.Name, 150),
            ["@a"] = Cut((x.Address ?? "").Trim(), 300),
            ["@ct"] = Cut((x.Contact ?? "").Trim(), 100),
            ["@ph"] = Cut((x.Phone ?? "").Trim(), 30),
            ["@no"] = Cut((x.Notes ?? "").Trim(), 300),
            ["@s"] = x.Status == "Inactive" ? "Inactive" : "Active"
        };

        // On update, id <> @id keeps the row from matching itself; on insert Id is 0, so any
        // same-named site of that customer counts as a duplicate.
        string dup = await MySQLStringAsync(
            "SELECT `id` FROM `transport_site` WHERE `customer_id` = @c AND `name` = @n AND `id` <> @id LIMIT 1;", p, cs);
        if ((dup ?? "").Length > 0)
            return "There is already a site called \"" + x.Name + "\"" +
                   (x.CustomerName.Length > 0 ? " for " + x.CustomerName + "." : ".");

        // Keep the name snapshot honest when only the id was given.
        if (x.CustomerId.Length > 0 && (x.CustomerName ?? "").Trim().Length == 0)
            p["@cn"] = await MySQLStringAsync("SELECT `Name` FROM `customer` WHERE `id` = @c LIMIT 1;", p, cs) ?? "";

        if (x.Id == 0)
        {
            // The insert and LAST_INSERT_ID run in one call, so the id read back is the new row's.
            // A missing, unparseable or non-positive id is reported as a failure.
            string id = await MySQLStringAsync(
                "INSERT INTO `transport_site` (`customer_id`,`customer_name`,`name`,`address`,`contact`,`phone`,`notes`,`status`) " +
                "VALUES (@c,@cn,@n,@a,@ct,@ph,@no,@s); SELECT LAST_INSERT_ID();", p, cs);
            if (!long.TryParse(id ?? "", NumberStyles.Integer, Inv, out long newId) || newId <= 0)
                return "The site could not be saved.";
            x.Id = newId;
            return "";
        }

        // The update rewrites every column, customer id included, and reports failure only when
        // MySQLWorkAsync returns false.
        return await MySQLWorkAsync(
            "UPDATE `transport_site` SET `customer_id`=@c,`customer_name`=@cn,`name`=@n,`address`=@a,`contact`=@ct," +
            "`phone`=@ph,`notes`=@no,`status`=@s WHERE `id` = @id;", p, "", cs)
            ? "" : "The site could not be saved.";
    }
}
