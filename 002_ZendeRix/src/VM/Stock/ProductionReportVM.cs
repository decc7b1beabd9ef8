/*
 * Builds a production report from the preproduction table. LoadProductionDetails builds a filtered
 * SQL query from the date range, agent, disabled toggle, search text and branch scope. It streams
 * the rows and gathers consecutive rows that share a production_id into ProductionGroupedMd groups
 * in GroupByProductionList, then applies the status filter and sums the report totals.
 * LoadBatchDetails separately copies batch number, batch id and dates from the batches table onto
 * ProductionList entries with a matching production id. LoadAgentList fills AgentList and resets
 * the agent choice. GroupByProductionList has no initializer here, so it must be assigned before a
 * load runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PProduction;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace ZendeRix.VM.Stock
{
    public partial class ProductionReportVM : ObservableObject
    {
        /// <summary>
        /// Both bounds are inclusive and are compared against Date(`date`) as yyyy-MM-dd, so the
        /// time of day on either side is ignored.
        /// </summary>
        [ObservableProperty] DateTime _dateFrom;
        [ObservableProperty] DateTime _dateTo;
        /// <summary>
        /// "0" or empty means no agent filter; LoadAgentList sets it to "0", the id of the "All"
        /// entry.
        /// </summary>
        [ObservableProperty] string _selectedAgentId;
        /// <summary>
        /// Chooses PelbeVanBranchScope.And or ReportAnd for the outlet condition and is copied into
        /// every new group. Changing it raises no notification.
        /// </summary>
        public bool ShowPostProdActions { get; set; }
        /// <summary>
        /// Rebuilt on every read. The first entry is always an "All" placeholder with id "0". If
        /// the HRM model or its staff list is null, the list holds only that placeholder.
        /// </summary>
        public IEnumerable<HrmModel.StaffDb> AgentList
        {
            get
            {
                var agents = new List<HrmModel.StaffDb> { new HrmModel.StaffDb { FirstName = "All", id_staff_reg = "0" } };
                agents.AddRange(PelbevanPref._hrmModel?.staffAgents?.ToList() ?? new List<HrmModel.StaffDb>());
                return agents;
            }
        }
        string _searchProduction;
        /// <summary>
        /// Raises a change notification only when the value actually changes. Setting it runs no
        /// query; SearchProductionCommand does that.
        /// </summary>
        public string SearchProduction
        {
            get { return _searchProduction; }
            set
            {
                if (_searchProduction == value)
                    return;
                _searchProduction = value;
                OnPropertyChanged(nameof(SearchProduction));
            }
        }
        ObservableCollection<ProductionVM> _productionList;

        public ObservableCollection<ProductionVM> ProductionList
        {
            get
            {
                // Created on first read, so the getter never returns null. The setter raises no
                // notification.
                return _productionList ??= new();
            }
            set
            {
                _productionList = value;
            }
        }

        /// <summary>
        /// When true, rows whose status is 'Disable' are excluded in SQL rather than filtered
        /// afterwards.
        /// </summary>
        [ObservableProperty] bool _hideDisabled;
        /// <summary>Client-side filter: "All" or a Quality Check status.</summary>
        [ObservableProperty] string _statusFilter;
        /// <summary>
        /// "All" is not in this list, but ApplyStatusFilterToGroups treats "All", null or
        /// whitespace as no filter.
        /// </summary>
        public IList<string> StatusFilterOptions { get; } = new[]
        {
            ZendeRixConstants.QualityCheckStatusNotVerified,
            ZendeRixConstants.QualityCheckStatusPartiallyVerified,
            ZendeRixConstants.QualityCheckStatusCompleted,
        };
        /// <summary>
        /// Reloads the additional expense on the passed model first, then adds the DeepCopy result
        /// rather than _vm itself. The notification is raised by hand because adding to the
        /// collection does not change the property.
        /// </summary>
        public void AddProductionList(ProductionVM _vm)
        {
            _vm.ReloadAdditionalExpence();
            ProductionList?.Add(_vm.DeepCopy());
            OnPropertyChanged(nameof(ProductionList));
        }

        public ObservableCollection<ProductionGroupedMd> GroupByProductionList { get; set; }
        /// <summary>
        /// Each read of this property creates a new command object.
        /// </summary>
        public IAsyncCommand SearchProductionCommand => new RelayCommandAsync(execute: async _ =>
        {
            await LoadProductionDetails();
        });
        [ObservableProperty] double _reportTotalQuantity;
        [ObservableProperty] double _reportTotalCost;
        [ObservableProperty] double _reportTotalExpense;
        /// <summary>
        /// Re-entry guard: a second call while a load is running returns at once without waiting.
        /// The finally block clears it, so an exception cannot leave it set.
        /// </summary>
        bool IsLoading = false;

        public async Task LoadProductionDetails()
        {
            if (IsLoading)
            {
                return;
            }
            IsLoading = true;
            try
            {

            // Dates are written into the SQL text as quoted yyyy-MM-dd literals.
            string whereClause = $" WHERE (Date(`date`) BETWEEN '{DateFrom:yyyy-MM-dd}' AND '{DateTo:yyyy-MM-dd}') ";
            // The agent id is passed through MySqlHelper.EscapeString before being placed inside
            // the quoted literal.
            string AgentCondition = SelectedAgentId != "0" && !string.IsNullOrEmpty(SelectedAgentId) ? $" AND `agent_id` = '{MySqlConnector.MySqlHelper.EscapeString(SelectedAgentId)}' " : "";
            string NameCondition = !HideDisabled ? "" : " AND `status` != 'Disable' ";
            string searchText = string.IsNullOrEmpty(SearchProduction) ? "" : MySqlConnector.MySqlHelper.EscapeString(SearchProduction);
            // The search text matches as a substring of the item name, the item id or the
            // production id. For example, "ab" becomes LIKE '%ab%' on all three columns.
            string ProductSearch = string.IsNullOrEmpty(SearchProduction) ? "" :
                $" AND (`ItemNamePre` LIKE '%{searchText}%' OR `ItemIDPre` LIKE '%{searchText}%' OR `production_id` LIKE '%{searchText}%') ";
            // The branch scope condition is appended even when there is no search text, because +=
            // runs in every case.
            ProductSearch += ShowPostProdActions ? PelbeVanBranchScope.And("`outlet_id`") : PelbeVanBranchScope.ReportAnd("`outlet_id`");

            // Scalar moredetails fields are read with ->> and default through COALESCE:
            // StockPosted defaults to 'true' and PendingPostProduction to 'false'. TinyPacks and
            // prePrd use JSON_EXTRACT, so they come back as JSON text, or '[]' when missing. ORDER
            // BY production_id places rows of one production next to each other, which the
            // grouping loop relies on.
            string GroupedStockQuery =
$"SELECT `production_id`, `QuantityPre`, `id`, `date`,`ItemNamePre`, `ItemIDPre`, `status`, " +
$"COALESCE(`moredetails`->>'$.totalBp',0) AS 'total_bp'," +
$"COALESCE(`moredetails`->>'$.AdditionalCost',0) AS 'additional_cost'," +
$"COALESCE(`moredetails`->>'$.BatchNo','') AS 'BatchNo'," +
$"COALESCE(moredetails->>'$.mfg','') AS 'mfg'," +
$"COALESCE(moredetails->>'$.exp','') AS 'exp'," +
$"COALESCE(moredetails->>'$.VName','') AS 'VName'," +
$"COALESCE(moredetails->>'$.VCode','') AS 'VCode'," +
$"COALESCE(moredetails->>'$.VIdx',0) AS 'VIdx'," +
$"COALESCE(moredetails->>'$.StockPosted','true') AS 'StockPosted'," +
$"COALESCE(moredetails->>'$.PendingPostProduction','false') AS 'PendingPostProduction'," +
$"COALESCE(moredetails->>'$.QualityCheckStatus','') AS 'QualityCheckStatus'," +
$"COALESCE(JSON_EXTRACT(`moredetails`, '$.TinyPacks'), '[]') AS 'TinyPacksJson'," +
$"COALESCE(JSON_EXTRACT(`moredetails`, '$.prePrd'), '[]') AS 'prePrdJson'" +
$"  FROM preproduction {whereClause}{AgentCondition}{NameCondition}{ProductSearch} ORDER BY `production_id`";
            GroupByProductionList.Clear();
            string prevProductionId = string.Empty;

            // Each row is mapped to a ProductionRow. Nullable columns are checked with IsDBNull
            // and get the same defaults as the SQL COALESCE, and StockPosted and
            // PendingPostProduction are parsed leniently by ParseJsonBool.
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(GroupedStockQuery, reader => new ProductionRow()
            {
                production_id = (reader.GetString("production_id")),
                QuantityPre = reader.GetString("QuantityPre"),
                id = reader.GetInt32("id"),
                production_date = reader.GetDateTime("date"),
                ItemNamePre = reader.GetString("ItemNamePre"),
                ItemIDPre = reader.GetString("ItemIDPre"),
                status = reader.GetString("status"),
                total_bp = reader.GetString("total_bp"),
                additional_cost = reader.GetString("additional_cost"),
                BatchNo = reader.GetString("BatchNo"),
                mfg = reader.GetString("mfg"),
                exp = reader.GetString("exp"),
                VName = reader.GetString("VName"),
                VCode = reader.GetString("VCode"),
                VIdx = reader.IsDBNull(reader.GetOrdinal("VIdx")) ? 0 : ZendeRixHelper.ConvertToInt(reader.GetString("VIdx")),
                prePrdJson = reader.IsDBNull(reader.GetOrdinal("prePrdJson")) ? "[]" : reader.GetString("prePrdJson"),
                StockPosted = ParseJsonBool(reader.IsDBNull(reader.GetOrdinal("StockPosted")) ? "true" : reader.GetString("StockPosted"), true),
                PendingPostProduction = ParseJsonBool(reader.IsDBNull(reader.GetOrdinal("PendingPostProduction")) ? "false" : reader.GetString("PendingPostProduction"), false),
                QualityCheckStatus = reader.IsDBNull(reader.GetOrdinal("QualityCheckStatus")) ? "" : reader.GetString("QualityCheckStatus"),
                TinyPacksJson = reader.IsDBNull(reader.GetOrdinal("TinyPacksJson")) ? "[]" : reader.GetString("TinyPacksJson")
            }))
            {
                string prodId = row.production_id;
                // A new group starts only when the id differs from the previous row. For example,
                // ids A, A, B give two groups, with A holding two rows.
                if (prodId != prevProductionId)
                {
                    prevProductionId = prodId;
                    // IsDisabled comes only from the first row of each group.
                    var newGroup = new ProductionGroupedMd
                    {
                        ProductionId = prodId,
                        IsDisabled = (row.status.ToString() == "Disable") ? true : false,
                        ShowPostProdActions = ShowPostProdActions,
                    };
                    GroupByProductionList.Add(newGroup);
                }

                // Linear search by id; it always finds a group, because one with this id was added
                // when the id first appeared.
                var group = GroupByProductionList.FirstOrDefault(x => x.ProductionId == prodId);
                if (group != null)
                {
                    double quantity = row.QuantityPre.ToString().ToDouble();
                    double totalBp = row.total_bp.ToString().ToDouble();
                    group.GroupedProduction.Add(new ProductionSearchMain()
                    {
                        idx = row.id?.ToString() ?? "",
                        ProductionId = prodId,
                        ProductionName = row.ItemNamePre,
                        ItemId = row.ItemIDPre,
                        BatchNo = row.BatchNo,
                        MfgDate = (row.mfg ?? "0001-01-01").StringToDate(),
                        ExpDate = (row.exp ?? "0001-01-01").StringToDate(),
                        ProductionDate = row.production_date ?? DateTime.MinValue,
                        Quantity = quantity,
                        Cost = totalBp,
                        Expense = row.additional_cost.ToString().ToDouble(),
                        VIdx = row.VIdx ?? 0,
                        VName = row.VName ?? string.Empty,
                        VCode = row.VCode ?? string.Empty,
                        StockPosted = row.StockPosted,
                        PendingPostProduction = row.PendingPostProduction,
                        QualityCheckStatus = row.QualityCheckStatus ?? string.Empty,
                        TinyPacks = ParseTinyPacks(row.TinyPacksJson),
                        IngredientItems = ParseIngredients(row.prePrdJson, quantity),
                    });
                    // Each row is also recorded as available stock, keyed by item id and batch,
                    // with the row quantity as stock in.
                    group.AddPreviousStockAvailable(new StockAvailableModel
                    {
                        UID = row.ItemIDPre.ToString() ?? string.Empty,
                        Stock_in = quantity,
                        Batch_id = row.BatchNo.ToString() ?? string.Empty,
                    });
                }
            }

            // RefereshUI runs once per group, only after every row has been added, so it sees the
            // complete group.
            foreach (var gp in GroupByProductionList)
            {
                gp.RefereshUI();
            }
            // Filtering runs before the totals, so the report totals cover only the groups that
            // remain.
            ApplyStatusFilterToGroups();
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>Keeps only the groups matching the status filter and recalculates the report totals.</summary>
        private void ApplyStatusFilterToGroups()
        {
            // The collection is cleared and refilled in place rather than replaced, so the same
            // instance is kept.
            if (!string.IsNullOrWhiteSpace(StatusFilter) && !string.Equals(StatusFilter, "All", StringComparison.OrdinalIgnoreCase))
            {
                var target = GroupByProductionList.Where(g => MatchesStatusFilter(g, StatusFilter)).ToList();
                GroupByProductionList.Clear();
                foreach (var group in target)
                {
                    GroupByProductionList.Add(group);
                }
            }

            // Totals are summed from each group's own TotalQuantity, TotalCost and TotalExpense.
            ReportTotalQuantity = GroupByProductionList.Sum(x => x.TotalQuantity);
            ReportTotalCost = GroupByProductionList.Sum(x => x.TotalCost);
            ReportTotalExpense = GroupByProductionList.Sum(x => x.TotalExpense);
        }

        private static bool MatchesStatusFilter(ProductionGroupedMd group, string filter)
        {
            // A blank Quality Check status counts as "Not Verified", and the comparison ignores
            // case. For example, a blank status matches the filter "not verified".
            string status = string.IsNullOrWhiteSpace(group.QualityCheckStatus)
                ? "Not Verified"
                : group.QualityCheckStatus;
            return string.Equals(status, filter, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>Load a Batch No, Mfg Date, and Exp Date for Production</summary>
        public async Task LoadBatchDetails(List<string> ProductionIdList)
        {
            // An empty id list does nothing and issues no query.
            if (ProductionIdList.Any())
            {
                // Each id is escaped, quoted and comma-joined for the IN list, and a null id
                // becomes ''. For example, P1 and P2 give 'P1', 'P2'.
                string RefNos = string.Join(", ", ProductionIdList.Select(id => $"'{MySqlConnector.MySqlHelper.EscapeString(id ?? string.Empty)}'"));
                string Query = "SELECT * FROM batches WHERE `table_name` ='preproduction' AND ref_no IN (" + RefNos + ")";
                var BatchDictionary = new Dictionary<string, productionMore>();
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(Query, reader => new Batches
                {
                    RefNo = reader.GetString("ref_no"),
                    Batchno = reader.GetString("batchno"),
                    BatchId = reader.GetString("batch_id"),
                    Mfg = reader.GetDateTime("mfg"),
                    Exp = reader.GetDateTime("exp"),
                }))
                {
                    var productId = row.RefNo;
                    // When several batch rows share a ref_no, each one overwrites the entry, so
                    // the last row streamed wins.
                    if (!BatchDictionary.ContainsKey(productId))
                    {
                        BatchDictionary[productId] = new productionMore();
                    }

                    var product = new productionMore
                    {
                        BatchNo = row.Batchno,
                        BatchId = row.BatchId,
                        mfg = row.Mfg,
                        exp = row.Exp,
                    };
                    // Only the date part of mfg and exp is stored; the time is dropped.
                    BatchDictionary[productId] = new productionMore
                    {
                        BatchNo = product.BatchNo,
                        BatchId = product.BatchId,
                        mfg = product.mfg.Value.Date,
                        exp = product.exp.Value.Date
                    };

                }

                foreach (var item in ProductionList)
                {
                    // ProductionList entries with no batch row are left unchanged.
                    if (BatchDictionary.TryGetValue(item.ProductionId, out var product))
                    {
                        item.TempProduction.ProductMore.production.BatchNo = product.BatchNo;
                        item.TempProduction.ProductMore.production.BatchId = product.BatchId;
                        item.TempProduction.ProductMore.production.exp = product.exp.Value.Date;
                        item.TempProduction.ProductMore.production.mfg = product.mfg.Value.Date;
                        // All is used only to visit every element; the lambda always returns true,
                        // so no element is skipped.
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
            // Waits for the employee reload, then raises AgentList so bound readers rebuild it,
            // then selects the "All" entry.
            await PelbevanPref._hrmModel.LoadEmployeeList();
            OnPropertyChanged(nameof(AgentList));
            SelectedAgentId = "0";
        }

        /// <summary>
        /// Returns an empty list for blank, "[]", "null" or invalid JSON, for a deserialization
        /// exception and for a null result, so it never returns null.
        /// </summary>
        private static List<PostProductionPackModel> ParseTinyPacks(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json == "[]" || json == "null")
            {
                return new List<PostProductionPackModel>();
            }
            if (!ZendeRixHelper.IsValidJson(json))
            {
                return new List<PostProductionPackModel>();
            }
            try
            {
                return JsonConvert.DeserializeObject<List<PostProductionPackModel>>(json) ?? new List<PostProductionPackModel>();
            }
            catch
            {
                return new List<PostProductionPackModel>();
            }
        }

        /// <summary>
        /// Trims whitespace, then surrounding quotes, so a quoted JSON "true" parses as true.
        /// bool.TryParse ignores case, "1" and "0" are also accepted, and anything else, such as
        /// "yes", returns the fallback.
        /// </summary>
        private static bool ParseJsonBool(string raw, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }
            var trimmed = raw.Trim().Trim('"');
            if (bool.TryParse(trimmed, out bool parsed))
            {
                return parsed;
            }
            if (trimmed == "1" || trimmed == "true")
            {
                return true;
            }
            if (trimmed == "0" || trimmed == "false")
            {
                return false;
            }
            return fallback;
        }

        /// <summary>
        /// Returns an empty list for the same empty, invalid or failing inputs as ParseTinyPacks.
        /// Each ingredient's PrdQty is set to the production quantity, or 1 when the quantity is
        /// zero or negative. For example, a quantity of 25 gives 25 and a quantity of 0 gives 1.
        /// </summary>
        private static List<PreProductionModel> ParseIngredients(string prePrdJson, double productionQty)
        {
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
                foreach (var item in ingredients)
                {
                    item.PrdQty = productionQty <= 0 ? 1 : productionQty;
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
