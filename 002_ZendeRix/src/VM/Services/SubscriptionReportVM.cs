/*
 * Builds a subscription report by querying sales rows whose moredetails JSON holds subscription
 * start and end values, limited to a date range and an optional item or customer search.
 * SearchClick streams the rows, turns each into a SubNodel of display strings and appends it to
 * SubscriptionList. Typing in Search starts a new query at once. A version counter makes any older
 * query that is still streaming stop adding rows once a newer one has started.
 */
using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;
using ZendeRix.cs;
namespace ZendeRix.VM.Services
{

    public partial class SubscriptionReportVM:ObservableObject
    {
        private string _search = string.Empty;
        /// <summary>
        /// Incremented by every SearchClick. A running query compares its captured value with this
        /// field to tell whether a newer search has replaced it.
        /// </summary>
        private int _searchVersion;
        [ObservableProperty]
        private DateTime _dateFrom = ZendeRixHelper.GetReportStartDate(DateTime.Today);
        [ObservableProperty]
        private DateTime _dateTo = DateTime.Today;

        public string Search
        {
            get => _search;
            set
            {
                if (_search == value)
                {
                    return;
                }

                _search = value;
                OnPropertyChanged(nameof(Search));
                // The returned task is not awaited, so each keystroke starts a query without
                // waiting for the previous one.
                SearchClick();
            }
        }

        private ObservableCollection<SubNodel> _SubscriptionList;

        public ObservableCollection<SubNodel> SubscriptionList
        {
            // Created on first read, so the getter returns null only if the setter was given null.
            get => _SubscriptionList ??= new ObservableCollection<SubNodel>();
            set { _SubscriptionList = value; }
       
        }
        private void AddToList(SubNodel sub)
        {
            SubscriptionList.Add(sub.ShallowCopy());
            OnPropertyChanged(nameof(SubscriptionList));
        }

        [JsonIgnore]
        public IAsyncCommand SearchAsyncBtn
        {
            get { return new RelayCommandAsync(async _ => await SearchClick()); }
        }

        private async Task SearchClick()
        {
            // The incremented value is captured first, so when searches overlap only the newest
            // one keeps adding rows.
            int version = ++_searchVersion;
            // Both dates are formatted as yyyy-MM-dd, and SQL BETWEEN includes both ends of the
            // range.
            string strdate = " (Date between '" + DateFrom.ToString("yyyy-MM-dd") + "' and '" + DateTo.ToString("yyyy-MM-dd") + "') ";
            string s = "";
            if (!String.IsNullOrEmpty(Search))
            {
                // The search text goes through PelbeVanDb.MEs before it is placed inside the LIKE
                // patterns. One term is matched against both Item and CosName.
                string eserch = PelbeVanDb.MEs(Search);
                s = " and (Item like '%" + eserch + "%' or CosName like '%" + eserch + "%') ";
            }
            
            bool ret = false;
            string query = "";

            // period is DATEDIFF of end minus start in days. validity is the number of days from
            // today to the end, so a subscription that ended five days ago gives -5.
            query = "select Date , Item, CosName as 'Customer',   moredetails->>'$.descri' as 'Description', moredetails->>'$.sub_start' as 'strdate',  moredetails->>'$.sub_end' as 'EndDate', DATEDIFF( moredetails->>'$.sub_end',   moredetails->>'$.sub_start') as 'period', DATEDIFF(moredetails->>'$.sub_end', current_date())  as 'validity' from sales_items where " + strdate + s + " and moredetails->>'$.sub_start' != ''  and moredetails->>'$.sub_end'";
            var stream = PelbeVanDb.MySQLStreamAsync<SubscriptionReportModel>(query,reader => new SubscriptionReportModel()
            {
                Date = reader.GetDateTime("Date"),
                Item = reader.GetString("Item"),
                Customer = reader.GetString("Customer"),
                Description = reader.IsDBNull(reader.GetOrdinal("Description")) ? string.Empty : reader.GetString("Description"),
                StrDate = reader.GetString("strdate"),
                EndDate = reader.GetString("EndDate"),
                Period =reader.GetInt32("period"),
                Validity = reader.GetInt32("validity"),
               
            },
            "");
            // Cleared before the first row arrives, so the list is empty while the query runs and
            // stays empty if no rows match.
            SubscriptionList.Clear();
            await foreach (var x in stream)
            {
                // A newer search has already cleared the list and taken over, so this run stops
                // without adding the row.
                if (version != _searchVersion)
                {
                    return;
                }
                ret = true;
                var data = new SubNodel
                {
                    Date = x.Date.ToString() ?? string.Empty,
                    Item = x.Item,
                    Customer = x.Customer,
                    Description = x.Description,
                    Strdate = x.StrDate,
                    EndDate = x.EndDate,
                    Period = x.Period.ToString() ?? string.Empty,
                    Validity = x.Validity.ToString() ?? string.Empty,
                };
                AddToList(data.ShallowCopy());
            }
        }

        public partial class SubNodel : ObservableObject
        {
            [ObservableProperty]
            private string _date;

            [ObservableProperty]
            private string _item;

            [ObservableProperty]
            private string _customer;
            [ObservableProperty]
            private string _description;
            [ObservableProperty]
            private string _strdate;
            [ObservableProperty]
            private string _EndDate;
            [ObservableProperty]
            private string _period;
            [ObservableProperty]
            private string _validity;



            /// <summary>
            /// Every declared field is a string, so a MemberwiseClone copy carries the same display
            /// values as the original.
            /// </summary>
            public SubNodel ShallowCopy()
            {
                return (SubNodel)this.MemberwiseClone();
            }

        }
    }
}
