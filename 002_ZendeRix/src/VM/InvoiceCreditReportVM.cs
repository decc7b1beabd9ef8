/*
 * Builds a report of credit and due invoices for a date range, optionally narrowed to one
 * customer. The search command reads the range and customer name from CreditModel, runs one
 * grouped MySQL query through PelbeVanDb, and turns each result row into an InvCreditModel handed
 * to CreditModel.LoadCreditinvoice. The key-down command clears the chosen customer so the next
 * search covers every customer. CreditModel raises PropertyChanged only when a different instance
 * is assigned.
 */
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.cs;
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Input;

namespace ZendeRix.VM
{
    public class InvoiceCreditReportVM : INotifyPropertyChanged
    {

        private InvCreditModelList? invCreditModelList;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public InvCreditModelList CreditModel
        {
            // Created on first read, so bindings and commands never see a null model.
            get { return invCreditModelList ?? (invCreditModelList = new InvCreditModelList()); }
            set
            {
                if (invCreditModelList == value)
                {
                    return;
                }
                invCreditModelList = value;
                OnPropertyChanged(nameof(CreditModel));
            }
        }



        public InvoiceCreditReportVM()
        {
            CrmStatic._customerList.LoadCustomer();
        }
        public ICommand SearchBtn { get { return new RelayCommand(SearchClick); } }
        public ICommand SearchKeyDownCommand
        {
            get
            {
                return new RelayCommand(e =>
                {
                    // Clears the selected customer and its three fields; with Customer empty, the
                    // next search adds no customer filter.
                    CreditModel.SelectCustomer.Dispose();
                    CreditModel.Customer = "";
                    CreditModel.CustomerId = "";
                    CreditModel.CustomerName = "";
                });
            }
        }
        private void SearchClick(object? obj)
        {
            try
            {
                var cus = "";
                // An empty Customer leaves cus empty, so no customer condition is added.
                if (CreditModel.Customer != "")
                {
                    cus = "  and `CosName`= '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(CreditModel.Customer ?? string.Empty) + "' ";
                }
                // BETWEEN includes both end dates, and yyyy-MM-dd gives MySQL a literal it reads
                // as a date.
                var daterange = " `Date` BETWEEN '" + CreditModel.FromDate.ToString("yyyy-MM-dd") + "' and '" + CreditModel.ToDate.ToString("yyyy-MM-dd") + "' ";

                // Rows are sale items, so grouping by InvoiceNo sums every item's GTotal into one
                // total per invoice.
                var q = "SELECT `InvoiceNo`,`CosName`,`Cosid`,DATE_FORMAT(`Date`, '%d/%m/%Y') as 'Date',sum(`GTotal`) as 'Grand Total' FROM sales_items \r\n              WHERE " + daterange + " and (`ccc`='Credit' or `ccc` = 'Due') " + cus + " group by `InvoiceNo` ";

                var dt = PelbeVanDb.MySQLSelectAda(q);

                // The list is cleared before the null and empty checks, so a search that finds
                // nothing leaves it empty.
                CreditModel.ivnList.Clear();
                if (dt == null) return;
                if (dt.Rows.Count == 0) return;

                foreach (DataRow dr in dt.Rows)
                {
                    var invs = new InvCreditModel()
                    {
                        CusName = dr["CosName"].ToString() ?? string.Empty,
                        Date = dr["Date"].ToString() ?? string.Empty,
                        InvoiceNo = dr["InvoiceNo"].ToString() ?? string.Empty,
                        GTotal = Math.Round(ZendeRixHelper.ToDouble(dr["Grand Total"].ToString() ?? "0"), 2),
                    };
                    CreditModel.LoadCreditinvoice(invs);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including in the query, is shown as a message.
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }
    }
}
