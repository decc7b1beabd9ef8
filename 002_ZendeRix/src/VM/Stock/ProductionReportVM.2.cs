/*
 * Backs the production report. LoadProductionDetails builds a SQL query over preproduction from
 * the date, agent, status and search filters, then streams the rows ordered by production_id.
 * Consecutive rows with the same id are folded into one ProductionGroupedMd, whose entries carry
 * ingredients parsed from the stored prePrd JSON. Once all rows are in, it refreshes each group
 * and sums the report totals. LoadBatchDetails separately copies batch numbers and dates from the
 * batches table onto matching ProductionList entries, and LoadAgentList reloads staff and resets
 * the agent filter. GroupByProductionList must be assigned before a load, because the load clears
 * it in place.
 */
using MySqlConnector;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.PProduction;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Models.Sealed.StockClass;
using static ZendeRix.Models.HrmModel;

namespace ZendeRix.VM.Stock
{
    public partial class ProductionReportVM : ObservableObject
    {
        /// <summary>
        /// Builds a fresh list on every read with a synthetic "All" entry (id "0") first, followed
        /// by the cached staff agents. An unloaded staff model yields just the "All" entry.
        /// </summary>
        public IEnumerable<StaffDb> AgentList
        {
            get
            {
                var staffList = PelbevanPref._hrmModel?.staffAgents?.ToList() ?? new List<StaffDb>();
                var result = new List<StaffDb> { new StaffDb { FirstName = "All", id_staff_reg = "0" } };
                result.AddRange(staffList);
                return result;
            }
        }
        /// <summary>
        /// The CommunityToolkit source generator turns these fields into DateFrom, DateTo and the
        /// other observable properties.
        /// </summary>
        [ObservableProperty] private DateTime _dateFrom = DateTime.Now;
        [ObservableProperty] private DateTime _dateTo = DateTime.Now;
        /// <summary>
        /// "0" matches the synthetic "All" agent and disables agent filtering in the query.
        /// </summary>
        [ObservableProperty] private string _selectedAgentId = "0";
        private string _searchProduction;
        private ObservableCollection<ProductionVM> _productionList;
        [ObservableProperty] private bool _hideDisabled = false;
        /// <summary>
        /// These three totals are recomputed only at the end of LoadProductionDetails.
        /// </summary>
        [ObservableProperty] private double _reportTotalQuantity;
        [ObservableProperty] private double _reportTotalCost;
        [ObservableProperty] private double _reportTotalExpense;
        public string SearchProduction
        {
            get => _searchProduction;
            set
            {
                if (_searchProduction == value)
                    return;
                _searchProduction = value;
                OnPropertyChanged(nameof(SearchProduction));
            }
        }
        /// <summary>
        /// Created on first read; assigning a new collection raises no change notification.
        /// </summary>
        public ObservableCollection<ProductionVM> ProductionList
        {
            get => _productionList ?? (_productionList = new ObservableCollection<ProductionVM>());
            set => _productionList = value;
        }
        /// <summary>
        /// Reloads the additional expense on the passed view model before its DeepCopy is added, so
        /// the stored entry reflects the reloaded expense.
        /// </summary>
        public void AddProductionList(ProductionVM _vm)
        {
            _vm.ReloadAdditionalExpence();
            ProductionList?.Add(_vm.DeepCopy());
            OnPropertyChanged(nameof(ProductionList));
        }
        public ObservableCollection<ProductionGroupedMd> GroupByProductionList { get; set; }
        /// <summary>
        /// Set while LoadProductionDetails runs, so a second call made during a load returns
        /// immediately instead of clearing and refilling the same groups at the same time.
        /// </summary>
        private bool IsLoading;
        public IAsyncCommand SearchProductionCommand => new RelayCommandAsync(
            async x => {
                await LoadProductionDetails();
            });
        public async Task LoadProductionDetails()
        {
            // Stops overlapping loads from clearing and refilling the groups at the same time. The
            // flag is cleared when a load ends, whether or not it completes.
            if (IsLoading) return;
            IsLoading = true;
            try
            {
            // Both bounds use only the date part and BETWEEN is inclusive. Setting DateFrom and
            // DateTo to the same day therefore returns that whole day's rows.
            var dateFilter = $" WHERE (Date(`date`) BETWEEN '{DateFrom.ToString("yyyy-MM-dd")}' AND '{DateTo.ToString("yyyy-MM-dd")}') ";
            // Adds an agent condition only when a real agent is selected; "0" or an empty id means
            // all agents.
            string agentFilter = SelectedAgentId != "0" && !string.IsNullOrEmpty(SelectedAgentId) ? $" AND `agent_id` = '{MySqlHelper.EscapeString(SelectedAgentId)}' " : "";
            string disabledFilter = HideDisabled ? " AND `status` != 'Disable' " : "";
            // Matches the escaped search text as a substring of the item name, item id or
            // production id.
            string searchFilter = !string.IsNullOrEmpty(SearchProduction) ?
                $" AND (`ItemNamePre` LIKE '%{MySqlHelper.EscapeString(SearchProduction)}%' OR `ItemIDPre` LIKE '%{MySqlHelper.EscapeString(SearchProduction)}%' OR `production_id` LIKE '%{MySqlHelper.EscapeString(SearchProduction)}%') " : "";

            // IMPORTANT: Include prePrd JSON in the query
            string query = $"SELECT `production_id`, `QuantityPre`, `id`, `date`,`ItemNamePre`, `ItemIDPre`, `status`, " +
                           $"COALESCE(`moredetails`->>'$.totalBp',0) AS 'total_bp'," +
                           $"COALESCE(`moredetails`->>'$.AdditionalCost',0) AS 'additional_cost'," +
                           $"COALESCE(`moredetails`->>'$.BatchNo','') AS 'BatchNo'," +
                           $"COALESCE(moredetails->>'$.mfg','') AS 'mfg'," +
                           $"COALESCE(moredetails->>'$.exp','') AS 'exp'," +
                           $"COALESCE(moredetails->>'$.VName','') AS 'VName'," +
                           $"COALESCE(moredetails->>'$.VCode','') AS 'VCode'," +
                           $"COALESCE(moredetails->>'$.VIdx',0) AS 'VIdx'," +
                           $"COALESCE(JSON_EXTRACT(`moredetails`, '$.prePrd'), '[]') AS 'prePrdJson'" +
                           $"  FROM preproduction {dateFilter}{agentFilter}{disabledFilter}{searchFilter} " +
                           $"ORDER BY `production_id`";

            // prevProductionId starts empty, so the first row always opens a new group.
            GroupByProductionList.Clear();
            string prevProductionId = string.Empty;

            // Every column is read through GetString or GetDateTime. The query's COALESCE defaults
            // fill missing JSON keys with 0, '' or '[]', and VIdx and prePrdJson are additionally
            // guarded against DB nulls.
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(query, r => new ProductionRow
            {
                production_id = r.GetString("production_id"),
                QuantityPre = r.GetString("QuantityPre"),
                id = r.GetInt32("id"),
                production_date = r.GetDateTime("date"),
                ItemNamePre = r.GetString("ItemNamePre"),
                ItemIDPre = r.GetString("ItemIDPre"),
                status = r.GetString("status"),
                total_bp = r.GetString("total_bp"),
                additional_cost = r.GetString("additional_cost"),
                BatchNo = r.GetString("BatchNo"),
                mfg = r.GetString("mfg"),
                exp = r.GetString("exp"),
                VName = r.GetString("VName"),
                VCode = r.GetString("VCode"),
                VIdx = r.IsDBNull(r.GetOrdinal("VIdx")) ? 0 : ZendeRixHelper.ConvertToInt(r.GetString("VIdx")),
                prePrdJson = r.IsDBNull(r.GetOrdinal("prePrdJson")) ? "[]" : r.GetString("prePrdJson")
            }))
            {
                string prodId = row.production_id;

                // Because the query orders by production_id, rows for one id arrive together. For
                // example, ids A, A, B produce group A with two entries and group B with one.
                if (prodId != prevProductionId)
                {
                    prevProductionId = prodId;
                    // A group's disabled flag comes from its first row's status being exactly
                    // "Disable".
                    var newGroupedItem = new ProductionGroupedMd
                    {
                        ProductionId = prodId,
                        IsDisabled = row.status.ToString() == "Disable" ? true : false
                    };
                    GroupByProductionList.Add(newGroupedItem);
                }

                // Looks up the group by id, which is normally the one just added or the current
                // group.
                var existingGroupedItem = GroupByProductionList.FirstOrDefault(x => x.ProductionId == prodId);

                if (existingGroupedItem != null)
                {
                    double qty = ZendeRixHelper.ToDouble(row.QuantityPre.ToString() ?? "0");
                    double cost = ZendeRixHelper.ToDouble(row.total_bp.ToString() ?? "0");

                    // Each row becomes one entry in its group. The row's quantity is also passed
                    // to ParseIngredients, so every ingredient records the production quantity it
                    // belongs to.
                    existingGroupedItem.GroupedProduction.Add(new ProductionSearchMain
                    {
                        idx = row.id?.ToString() ?? "",
                        ProductionId = prodId,
                        ProductionName = row.ItemNamePre,
                        ItemId = row.ItemIDPre,
                        BatchNo = row.BatchNo,
                        MfgDate = PelbeVanHelper1.StringToDate(row.mfg ?? "0001-01-01"),
                        ExpDate = PelbeVanHelper1.StringToDate(row.exp ?? "0001-01-01"),
                        ProductionDate = row.production_date ?? DateTime.MinValue,
                        Quantity = qty,
                        Cost = cost,
                        Expense = ZendeRixHelper.ToDouble(row.additional_cost.ToString() ?? "0"),
                        VIdx = row.VIdx ?? 0,
                        VName = row.VName ?? string.Empty,
                        VCode = row.VCode ?? string.Empty,
                        IngredientItems = ParseIngredients(row.prePrdJson, qty) // Parse ingredients from JSON
                    });
                    // Records the produced quantity as stock-in for the item and batch, so the
                    // group can track stock already available from earlier production.
                    existingGroupedItem.AddPreviousStockAvailable(new StockAvailableModel
                    {
                        UID = row.ItemIDPre?.ToString() ?? string.Empty,
                        Stock_in = qty,
                        Batch_id = row.BatchNo?.ToString() ?? string.Empty
                    });
                }
            }
            // Groups are refreshed only after every row is added, so each refresh sees its
            // complete entry list.
            foreach (var grp in GroupByProductionList)
            {
                grp.RefereshUI();

            }
            // Report totals are the sums of the per-group totals computed during the refresh
            // above.
            ReportTotalQuantity = GroupByProductionList.Sum(x => x.TotalQuantity);
            ReportTotalCost = GroupByProductionList.Sum(x => x.TotalCost);
            ReportTotalExpense = GroupByProductionList.Sum(x => x.TotalExpense);
            }
            finally
            {
                // Runs even when the query or parsing throws, so a failed load does not block
                // later loads.
                IsLoading = false;
            }
        }
        /// <summary>
        /// An empty id list skips the query entirely. Otherwise the ids are escaped, quoted and
        /// comma-joined, for example P1 and P2 become 'P1', 'P2' inside the IN clause.
        /// </summary>
        public async Task LoadBatchDetails(List<string> ProductionIdList)
        {
            if (ProductionIdList.Any())
            {
                string pids = string.Join(", ", ProductionIdList.Select(id => $"'{MySqlHelper.EscapeString(id ?? string.Empty)}'"));
                string query = $"SELECT * FROM batches WHERE `table_name` ='preproduction' AND ref_no IN ({pids})";
                var BatchDictionary = new Dictionary<string, productionMore>();

                await foreach (var row in PelbeVanDb.MySQLStreamAsync(query, r => new Batches
                {
                    RefNo = r.GetString("ref_no"),
                    Batchno = r.GetString("batchno"),
                    BatchId = r.GetString("batch_id"),
                    Mfg = r.GetDateTime("mfg"),
                    Exp = r.GetDateTime("exp"),
                }))
                {
                    // Batches are keyed by ref_no, which holds the production id.
                    string key = row.RefNo;

                    if (!BatchDictionary.ContainsKey(key))
                        BatchDictionary[key] = new productionMore();

                    var product = new productionMore { BatchNo = row.Batchno, BatchId = row.BatchId, mfg = row.Mfg, exp = row.Exp };
                    // Each row overwrites the entry for its ref_no, so when a production has
                    // several batch rows the last one read wins. Dates are stored with the time of
                    // day stripped.
                    BatchDictionary[key] = new productionMore
                    {
                        BatchNo = product.BatchNo,
                        BatchId = product.BatchId,
                        mfg = product.mfg.Value.Date,
                        exp = product.exp.Value.Date
                    };
                }

                // Single loop over ProductionList with BatchDictionary lookup
                foreach (var item in ProductionList)
                {
                    // Only ProductionList entries whose ProductionId has a batch row are updated;
                    // the rest keep their current batch data.
                    if (BatchDictionary.TryGetValue(item.ProductionId, out var product))
                    {
                        item.TempProduction.ProductMore.production.BatchNo = product.BatchNo;
                        item.TempProduction.ProductMore.production.BatchId = product.BatchId;
                        item.TempProduction.ProductMore.production.exp = product.exp.Value.Date;
                        item.TempProduction.ProductMore.production.mfg = product.mfg.Value.Date;
                        // The lambda always returns true, so All visits every element of prodList
                        // and applies the same batch number, batch id and dates to each.
                        item.prodLis.prodList.All(x =>
                        {
                            x.ProductMore.production.BatchNo = product.BatchNo;
                            x.ProductMore.production.BatchId = product.BatchId;
                            x.ProductMore.production.exp = product.exp.Value.Date;
                            x.ProductMore.production.mfg = product.mfg.Value.Date;
                            return true;
                        });
                    }
                }
            }

        }
        public async Task LoadAgentList()
        {
            // Raises the change for AgentList after staff are reloaded, so bound lists rebuild
            // with the "All" entry first.
            await PelbevanPref._hrmModel.LoadEmployeeList();
            OnPropertyChanged(nameof(AgentList));
            // Resets the filter to "All" because the previously selected agent may no longer be in
            // the reloaded list.
            SelectedAgentId = "0";
        }


        /// <summary>
        /// Parse ingredient items from preproduction JSON
        /// </summary>
        private static List<PreProductionModel> ParseIngredients(string prePrdJson, double productionQty)
        {
            // Never returns null: blank text, "[]", "null", text that fails the JSON check, an
            // empty or null deserialization, and any exception all yield an empty list.
            if (string.IsNullOrWhiteSpace(prePrdJson) || prePrdJson == "[]" || prePrdJson == "null")
            {
                return new List<PreProductionModel>();
            }

            if (!ZendeRixHelper.IsValidJson(prePrdJson))
            {
                return new List<PreProductionModel>();
            }

            try
            {
                var ingredients = JsonConvert.DeserializeObject<List<PreProductionModel>>(prePrdJson);

                if (ingredients == null || !ingredients.Any())
                {
                    return new List<PreProductionModel>();
                }

                // Set PrdQty for each ingredient
                foreach (var ingredient in ingredients)
                {
                    // A zero or negative production quantity is stored as 1, for example 0 becomes
                    // 1 while 2.5 stays 2.5.
                    ingredient.PrdQty = productionQty <= 0 ? 1 : productionQty;
                }

                return ingredients;
            }
            catch
            {
                return new List<PreProductionModel>();
            }
        }
    }
}
