/*
 * Runs caller-supplied SQL on the shared connection CoreStatic.con and turns each result row into
 * a Customer or Supplier, returning them as a list. Each method reads columns by name,
 * substituting empty strings for NULL text columns and null for NULL numbers and dates. The JSON
 * column moredetails is handed to ZendeRixHelper.TryDeserialize, with "{}" standing in for NULL.
 */
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace ZendeRix.cs;

public static partial class PrintBulid
{
    #region customer
    /// <summary>
    /// The query must return every column read below by name, because reading a column by a name
    /// the result set lacks throws. A query that matches no rows yields an empty list.
    /// </summary>
    private static async Task<List<Customer>> QueryCustomerList(string sql)
    {
        var list = new List<Customer>();
        // The connection is neither opened nor closed here, so it must already be open; only the
        // command and reader are disposed when the method returns.
        await using var cmd = new MySqlConnector.MySqlCommand(sql, CoreStatic.con);
        await using MySqlConnector.MySqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        string? jsonString;
        while (await r.ReadAsync().ConfigureAwait(false))
        {
            // A NULL moredetails becomes "{}" so the deserializer always gets a JSON object; for
            // example, a customer row with no extra details still produces a Moredetails value
            // from an empty object.
            jsonString = r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails");
            // Text columns map NULL to string.Empty, while SlNo, Credit, Point, Opening and the
            // dates keep null, so callers can tell a missing number from zero.
            var cus = new Customer
            {
                Id = r.IsDBNull("id") ? string.Empty : r.GetString("id"),
                SlNo = r.IsDBNull("slno") ? null : r.GetInt32("slno"),
                Name = r.IsDBNull("Name") ? string.Empty : r.GetString("Name"),
                Address = r.IsDBNull("address") ? string.Empty : r.GetString("address"),
                Code = r.IsDBNull("code") ? string.Empty : r.GetString("code"),
                Credit = r.IsDBNull("Credit") ? null : r.GetDouble("Credit"),
                DueDate = r.IsDBNull("DueDate") ? null : r.GetDateTime("DueDate"),
                Giftcard = r.IsDBNull("Giftcard") ? string.Empty : r.GetString("Giftcard"),
                MobNo = r.IsDBNull("MobNo") ? string.Empty : r.GetString("MobNo"),
                UID = r.IsDBNull("UID") ? string.Empty : r.GetString("UID"),
                Place = r.IsDBNull("place") ? string.Empty : r.GetString("place"),
                Group = r.IsDBNull("group") ? string.Empty : r.GetString("group"),
                State = r.IsDBNull("state") ? string.Empty : r.GetString("state"),
                GSTIN = r.IsDBNull("GSTIN") ? string.Empty : r.GetString("GSTIN"),
                Statecode = r.IsDBNull("statecode") ? string.Empty : r.GetString("statecode"),
                Point = r.IsDBNull("Point") ? null : r.GetDouble("Point"),
                Opening = r.IsDBNull("opening") ? null : r.GetDouble("opening"),
                OpeningDate = r.IsDBNull("openingDate") ? null : r.GetDateTime("openingDate"),
                Status = r.IsDBNull("status") ? string.Empty : r.GetString("status"),
                Moredetails = ZendeRixHelper.TryDeserialize<CusMoreLis>(jsonString)
            };
            // Rows are appended in reader order, so list order is whatever the SQL's ORDER BY
            // gives.
            list.Add(cus);
        }
        return list;
    }
    #endregion

    #region supplier
    /// <summary>
    /// Unlike Customer.Id, a NULL SupplierId stays null rather than becoming an empty string, and
    /// SupplierName is read from the column named "Supplier".
    /// </summary>
    private static async Task<List<Supplier>> QuerySupplierList(string sql)
    {
        var list = new List<Supplier>();
        await using var cmd = new MySqlConnector.MySqlCommand(sql, CoreStatic.con);
        await using MySqlConnector.MySqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await r.ReadAsync().ConfigureAwait(false))
        {
            // Same "{}" substitution as for customers, so a supplier without extra details still
            // gets a deserialized object.
            string? jsonString = r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails");
            var supplier = new Supplier
            {
                SupplierId = r.IsDBNull("SupplierId") ? null : r.GetString("SupplierId"),
                SupplierName = r.IsDBNull("Supplier") ? string.Empty : r.GetString("Supplier"),
                Detail = r.IsDBNull("detail") ? string.Empty : r.GetString("detail"),
                ShopAddress = r.IsDBNull("ShopAddress") ? string.Empty : r.GetString("ShopAddress"),
                ShopName = r.IsDBNull("ShopName") ? string.Empty : r.GetString("ShopName"),
                SupplierEmail = r.IsDBNull("SupplierEmail") ? string.Empty : r.GetString("SupplierEmail"),
                SupplierMob = r.IsDBNull("SupplierMob") ? string.Empty : r.GetString("SupplierMob"),
                GST = r.IsDBNull("GST") ? string.Empty : r.GetString("GST"),
                Opening = r.IsDBNull("Opening") ? null : r.GetDouble("Opening"),
                OpeningDate = r.IsDBNull("OpeningDate") ? null : r.GetDateTime("OpeningDate"),
                Status = r.IsDBNull("status") ? string.Empty : r.GetString("status"),
                Moredetails = ZendeRixHelper.TryDeserialize<SupplierModel.supplier_moredetails>(jsonString)
            };
            list.Add(supplier);
        }
        return list;
    }
    #endregion
}
