/*
 * Builds a report of sales lines in a date range that carry a warranty or guarantee date, or whose
 * item has warranty/guarantee enabled, optionally narrowed by customer and free text. SearchAsync
 * composes a MySQL query from DateFrom, DateTo, CustomerId and SearchKey, streams the results into
 * Rows, and derives expiry dates and days left for each row. The customer properties stay in step:
 * emptying the customer text or the selected customer also clears the customer id. SaveRemarkAsync
 * rewrites one line's moredetails JSON with the edited remark. RowCount, TotalAmount and HasRows
 * are computed from Rows and re-announced around each search.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM.Sales;

public partial class WarrantyGuaranteeReportVM : ObservableObject
{
    #region Properties

    /// <summary>
    /// Both dates are formatted as yyyy-MM-dd and used as the bounds of the BETWEEN filter in
    /// SearchAsync.
    /// </summary>
    [ObservableProperty]
    private DateTime _dateFrom = ZendeRixHelper.GetReportStartDate(DateTime.Today);

    [ObservableProperty]
    private DateTime _dateTo = DateTime.Today;

    public ObservableCollection<WarrantyGuaranteeReportRow> Rows { get; } = new();

    /// <summary>Invoice / item / variant search (not used for customer picker).</summary>
    public string SearchKey
    {
        get => _searchKey;
        set
        {
            if (_searchKey == value) return;
            _searchKey = value ?? String.Empty;
            OnPropertyChanged();
        }
    }

    public string CustomerSearchKey
    {
        get => _customerSearchKey;
        set
        {
            if (_customerSearchKey == value) return;
            _customerSearchKey = value ?? String.Empty;
            OnPropertyChanged();
            // Emptying the text drops the picked customer and its Cosid filter; SelectCustomer's
            // null branch then sets this property to empty again, which returns at the equality
            // check.
            if (String.IsNullOrEmpty(_customerSearchKey))
            {
                SelectCustomer = null;
                CustomerId = String.Empty;
            }
        }
    }

    public CustomerModel? SelectCustomer
    {
        get => _selectCustomer;
        set
        {
            // Returning when already null stops the mutual calls between this setter and
            // CustomerSearchKey from repeating.
            if (value == null)
            {
                if (_selectCustomer == null) return;
                _selectCustomer = null;
                OnPropertyChanged();
                CustomerId = String.Empty;
                CustomerSearchKey = String.Empty;
                return;
            }

            CustomerModel picked = value.ShallowCopy();
            // Re-picking the same id keeps the current selection and raises no change; a different
            // id replaces it and feeds CustomerId, which SearchAsync uses as the Cosid filter.
            if (_selectCustomer != null && _selectCustomer.id == picked.id) return;
            _selectCustomer = picked;
            OnPropertyChanged();
            CustomerId = picked.id;
        }
    }

    public String CustomerId
    {
        get => _customerId;
        set
        {
            if (_customerId == value) return;
            _customerId = value ?? String.Empty;
            OnPropertyChanged();
        }
    }

    #endregion

    #region Commands

    /// <summary>
    /// Clears the picked customer, which also empties CustomerId and CustomerSearchKey when a
    /// customer was set.
    /// </summary>
    public ICommand SearchKeyDownCommand => new RelayCommand(_ => SelectCustomer = null);

    /// <summary>
    /// Each read of this property creates a new command instance.
    /// </summary>
    public IAsyncCommand SearchCommand => new RelayCommandAsync(_ => SearchAsync());

    public ICommand SaveRemarkCommand => new RelayCommandAsync<WarrantyGuaranteeReportRow>(SaveRemarkAsync);

    #endregion

    #region Methods

    private async Task SearchAsync()
    {
        // Clearing and notifying first makes the count, total and empty state read zero while the
        // new results stream in.
        Rows.Clear();
        NotifyResultMetrics();

        String dateFilter = $" s.`Date` BETWEEN '{DateFrom:yyyy-MM-dd}' AND '{DateTo:yyyy-MM-dd}' ";
        // Lines with BillStatus 'Disable' and invoice types Return and PayLater never appear in
        // the report.
        String moreWhere = " AND s.`BillStatus` != 'Disable' AND s.`invoicetype` NOT IN ('Return','PayLater') ";

        // CustomerId and the trimmed SearchKey are passed through PelbeVanDb.MEs before being
        // placed into the SQL text.
        if (!String.IsNullOrEmpty(CustomerId))
            moreWhere += $" AND s.`Cosid` = '{PelbeVanDb.MEs(CustomerId)}' ";

        if (!String.IsNullOrWhiteSpace(SearchKey))
        {
            String key = PelbeVanDb.MEs(SearchKey.Trim());
            // The key is a substring match on invoice number, item id, item name, and the variant
            // code and name in moredetails; JSON_VALID keeps the JSON paths from running on rows
            // whose moredetails is not valid JSON.
            moreWhere += $" AND (s.`InvoiceNo` LIKE '%{key}%' " +
                         $"OR s.`ItemID` LIKE '%{key}%' " +
                         $"OR s.`Item` LIKE '%{key}%' " +
                         $" OR (JSON_VALID(s.`moredetails`) AND COALESCE(s.`moredetails`->>'$.VCode','') LIKE '%{key}%') " +
                         $"OR (JSON_VALID(s.`moredetails`) AND COALESCE(s.`moredetails`->>'$.VName','') LIKE '%{key}%')) ";
        }

        // JSON_VALID(string) — never JSON_VALID(JSON NULL): MySQL rejects IF(json IS NOT NULL, JSON_VALID(json), …).
        String warrantyGuaranteeNonNull =
            " AND ( " +
            "(JSON_VALID(s.`moredetails`) AND (NULLIF(s.`moredetails`->>'$.wty','') IS NOT NULL " +
            "OR NULLIF(s.`moredetails`->>'$.gty','') IS NOT NULL)) " +
            " OR (JSON_VALID(i.`moredetails`) AND COALESCE(i.`moredetails`->>'$.WarrantyGuarantee.Enabled','false') IN ('true','True','1')) " +
            ") ";

        // The LEFT JOIN lets a line qualify either through its own wty/gty keys or through the
        // item's WarrantyGuarantee.Enabled flag; a line that qualifies only through the item
        // returns null WtyRaw and GtyRaw, so its dates and days left stay null. Branch scope on
        // outlet_id is appended last, and rows come newest first.
        String query =
            $@"
SELECT s.`id` AS SalesLineId,
       s.`ItemID` AS ItemUid,
       DATE_FORMAT(s.`Date`, '%Y-%m-%d') AS SaleDate,
       s.`InvoiceNo` AS InvoiceNo,
       s.`Item` AS ItemName,
       s.`CosName` AS CustomerName,
       ROUND(s.`GTotal`, 2) AS Price,
       CASE WHEN JSON_VALID(s.`moredetails`) THEN s.`moredetails`->>'$.wty' ELSE NULL END AS WtyRaw,
       CASE WHEN JSON_VALID(s.`moredetails`) THEN s.`moredetails`->>'$.gty' ELSE NULL END AS GtyRaw,
       CASE WHEN JSON_VALID(s.`moredetails`) THEN COALESCE(NULLIF(s.`moredetails`->>'$.VCode',''), '') ELSE '' END AS VariantCode,
       CASE WHEN JSON_VALID(s.`moredetails`) THEN COALESCE(NULLIF(s.`moredetails`->>'$.VName',''), '') ELSE '' END AS VariantName,
       CASE WHEN JSON_VALID(s.`moredetails`) THEN COALESCE(s.`moredetails`->>'$.WarrantyGuaranteeRemark','') ELSE '' END AS LineRemark
FROM `sales_items` s
LEFT JOIN `items` i ON i.`UID` = s.`ItemID`
WHERE {dateFilter} {moreWhere} {warrantyGuaranteeNonNull}{PelbeVanBranchScope.ReportAnd("s.`outlet_id`")}
ORDER BY s.`Date` DESC, s.`InvoiceNo` DESC";

        await foreach (var reader in PelbeVanDb.MySQLStreamAsync(query, r => r))
        {
            var row = new WarrantyGuaranteeReportRow
            {
                SalesLineId = ZendeRixHelper.ConvertToInt(reader["SalesLineId"]?.ToString() ?? "0"),
                ItemUid = reader["ItemUid"]?.ToString() ?? String.Empty,
                SaleDate = reader["SaleDate"]?.ToString() ?? String.Empty,
                InvoiceNo = reader["InvoiceNo"]?.ToString() ?? String.Empty,
                ItemName = reader["ItemName"]?.ToString() ?? String.Empty,
                CustomerName = reader["CustomerName"]?.ToString() ?? String.Empty,
                Price = ZendeRixHelper.ToDouble(reader["Price"]?.ToString() ?? "0"),
                VariantCode = reader["VariantCode"]?.ToString() ?? String.Empty,
                VariantName = reader["VariantName"]?.ToString() ?? String.Empty,
                Remark = reader["LineRemark"]?.ToString() ?? String.Empty
            };

            // Days left is null whenever the matching date is null or unparseable.
            row.WarrantyDate = ParseJsonDate(reader["WtyRaw"]?.ToString());
            row.GuaranteeDate = ParseJsonDate(reader["GtyRaw"]?.ToString());
            row.WarrantyDaysLeft = DaysLeft(row.WarrantyDate);
            row.GuaranteeDaysLeft = DaysLeft(row.GuaranteeDate);

            Rows.Add(row);
        }

        OnPropertyChanged(nameof(Rows));
        NotifyResultMetrics();
    }

    private void NotifyResultMetrics()
    {
        OnPropertyChanged(nameof(RowCount));
        OnPropertyChanged(nameof(TotalAmount));
        OnPropertyChanged(nameof(HasRows));
    }

    public int RowCount => Rows.Count;

    public double TotalAmount => Rows.Sum(r => r.Price);

    public bool HasRows => Rows.Count > 0;

    private static DateTime? ParseJsonDate(string? raw)
    {
        if (String.IsNullOrWhiteSpace(raw)) return null;
        // Text that parses with the invariant culture is taken here; otherwise the current culture
        // is tried; either way the time part is dropped.
        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed))
            return parsed.Date;
        if (DateTime.TryParse(raw, out parsed)) return parsed.Date;
        return null;
    }

    private static Int32? DaysLeft(DateTime? expiry)
    {
        if (!expiry.HasValue) return null;
        // Negative once expired: an expiry three days before today gives -3, and the expiry day
        // itself gives 0.
        return (expiry.Value.Date - DateTime.Today).Days;
    }

    private async Task SaveRemarkAsync(WarrantyGuaranteeReportRow? row)
    {
        // Rows without a positive line id, such as 0, cannot be located in sales_items and are
        // skipped.
        if (row == null || row.SalesLineId <= 0) return;

        String rawMore = await PelbeVanDb.MySQLStringAsync(
            $"SELECT `moredetails` FROM `sales_items` WHERE `id` = '{row.SalesLineId}' LIMIT 1;");

        // Empty or unparseable JSON starts from a new SalesMoreDetails; since the whole object is
        // serialized back, the stored JSON keeps only what SalesMoreDetails models.
        SalesMoreDetails more;
        if (!String.IsNullOrWhiteSpace(rawMore))
            more = ZendeRixHelper.TryDeserialize<SalesMoreDetails>(rawMore) ?? new SalesMoreDetails();
        else
            more = new SalesMoreDetails();

        more.WarrantyGuaranteeRemark = row.Remark ?? String.Empty;
        String json = PelbeVanDb.MEs(JsonConvert.SerializeObject(more, ZendeRixHelper.JsonSettings));

        // Overwrites the line's entire moredetails column with the re-serialized object, passing
        // "Remark saved" as the message for the call.
        await PelbeVanDb.MySQLWorkAsync(
            $"UPDATE `sales_items` SET `moredetails` = '{json}' WHERE `id` = '{row.SalesLineId}';",
            "Remark saved");
    }

    #endregion

    #region Fields

    private CustomerModel? _selectCustomer;
    private string _searchKey = string.Empty;
    private string _customerSearchKey = string.Empty;
    private string _customerId = string.Empty;

    #endregion
}
