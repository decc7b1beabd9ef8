/*
 * Shows up to ten recent invoices as a list that a view can bind to, and lets the user open one in
 * a preview. The constructor starts LoadPreviousInvoice, which clears the list and streams
 * database rows into it through AddPreviousInvoiceSearch. PreviousBillShownCommand opens the
 * chosen invoice through PelbeVanHelper2's service. It then cancels cancellationTokenSource, so
 * that property must be assigned before the command runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using static ZendeRix.VM.Sales.BtnInvoiceSearchVM;

namespace ZendeRix.VM.Sales
{
    public class PreviousInvoiceSearchVM : ObservableObject
    {
        ObservableCollection<PreviousInvoiceSearch> _previousInvoiceSearches;

        PreviousInvoiceSearch _selectedPreviousValue;
        public PreviousInvoiceSearchVM()
        {            
            LoadPreviousInvoice();
        }

        public async Task LoadPreviousInvoice()
        {
            // GROUP BY reduces item rows to one row per invoice. The ORDER BY strips non-digits so
            // numbering sorts numerically: "INV-120" becomes 120 and ranks above "INV-99" at 99,
            // which plain text order would reverse. PelbeVanBranchScope.And appends a branch
            // condition to the WHERE clause.
            string query = @"SELECT 
                    CosName,
                    InvoiceNo,
                    DATE_FORMAT(date, '%d/%m/%Y') AS Datef,
                    invoicetype AS 'BillMode'
                    FROM sales_items
                    WHERE BillStatus != 'Disable'" + PelbeVanBranchScope.And("`outlet_id`") + @"
                    GROUP BY InvoiceNo
                    ORDER BY CAST(REGEXP_REPLACE(InvoiceNo, '[^0-9]', '') AS UNSIGNED) DESC
                    LIMIT 10";

            // Clearing first makes a repeat call replace the list instead of appending to it.
            PreviousInvoiceSearchList.Clear();

            // Each NULL column becomes an empty string, so the item fields are never null.
            await foreach (var (cname, invNo, datef, billMode) in PelbeVanDb.MySQLStreamAsync(
                               query,
                               r => (
                                   r["CosName"] is DBNull ? "" : r["CosName"].ToString(),
                                   r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString(),
                                   r["Datef"] is DBNull ? "" : r["Datef"].ToString(),
                                   r["BillMode"] is DBNull ? "" : r["BillMode"].ToString()
                               )))
            {
                var item = new PreviousInvoiceSearch
                {
                    CustomerName = cname,
                    InvoiceNo = invNo,
                    InvoiceDate = DateTime.TryParseExact(datef, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null,
                    BillMode = billMode
                };
                AddPreviousInvoiceSearch(item);
            }
        }

        public CancellationTokenSource cancellationTokenSource { get; set; }

        public ObservableCollection<PreviousInvoiceSearch> PreviousInvoiceSearchList
        {
            // The list is created lazily, so the getter never returns null.
            get => _previousInvoiceSearches ?? (_previousInvoiceSearches = new ObservableCollection<PreviousInvoiceSearch>());
            set => _previousInvoiceSearches = value;
        }

        public PreviousInvoiceSearch SelectedPreviousValue
        {
            // When nothing is selected, the getter stores and returns an empty placeholder without
            // raising a notification.
            get => _selectedPreviousValue ?? (_selectedPreviousValue = new PreviousInvoiceSearch());
            set
            {
                if (_selectedPreviousValue != value)
                {
                    _selectedPreviousValue = value;
                    OnPropertyChanged();
                }
            }
        }

        public void AddPreviousInvoiceSearch(PreviousInvoiceSearch invoice)
        {
            PreviousInvoiceSearchList.Add(invoice);
            OnPropertyChanged(nameof(PreviousInvoiceSearchList));
        }

        public System.Windows.Input.ICommand PreviousBillShownCommand => new RelayCommand<object>(e =>
        {
            // Only a PreviousInvoiceSearch parameter opens a preview, but the cancel below runs
            // for any parameter.
            if (e is PreviousInvoiceSearch context)
            {
                var service = PelbeVanHelper2.GetService();
                service.OpenInvPreview(context.InvoiceNo, context.BillMode, "sales_items", true, true, true, false, false, false, null);
            }
            cancellationTokenSource.Cancel();
        }, null);
    }
}
