/*
 * Loads production records in a date range from the preproduction table and groups them by
 * production id for a report. It also copies batch details onto a separate production list.
 * LoadProductionDetails fetches rows ordered by production id, starts a new group each time the id
 * changes, adds one entry per row, and then refreshes each group. LoadBatchDetails reads the
 * batches for the given ids and writes each batch's number, id and dates onto the matching
 * ProductionList entries and their item lists. AgentList offers the staff agents with an "All"
 * entry first, and LoadAgentList reloads them and notifies bindings.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.HrmModel;
using static ZendeRix.Models.PProduction;
using Newtonsoft.Json;
using ZendeRix.Constants;

namespace ZendeRix.VM;

public partial class ProductionReportVM:ObservableObject
{
    /// <summary>
    /// The toolkit's source generator turns these fields into the DateFrom and DateTo properties,
    /// which bound the query in LoadProductionDetails.
    /// </summary>
    [ObservableProperty]
    private DateTime _dateFrom;
    [ObservableProperty]
    private DateTime _dateTo;

    private string _searchProduction = string.Empty;
    public IEnumerable<StaffDb>? AgentList
    {
        get
        {
            // ToList makes a new list on each read, so "All" is inserted only into the returned
            // copy and never into the staff agents themselves.
            var list=PelbevanPref._hrmModel.staffAgents.ToList();
            list.Insert(0, new StaffDb() { FirstName = "All" });
            return list;
        }
    }
    public string SearchProduction
    {
        get => _searchProduction;
        set
        {
            if (_searchProduction == value) return;
            _searchProduction = value;
            OnPropertyChanged(nameof(SearchProduction));
        }
    }
    private ObservableCollection<ProductionVM> _productionList;

    public ObservableCollection<ProductionVM> ProductionList
    {
        // Created empty on first read, so adding needs no prior assignment.
        get => _productionList ??= [];
        set => _productionList = value;
    }
    public void AddProductionList(ProductionVM _vm)
    {
        // Expenses are reloaded on the passed view model first, and then the result of DeepCopy is
        // added in its place.
        _vm.ReloadAdditionalExpence();
        ProductionList?.Add(_vm.DeepCopy());
        OnPropertyChanged(nameof(ProductionList));
    }
    /// <summary>
    /// This must be assigned before LoadProductionDetails runs, because that method clears and
    /// refills it.
    /// </summary>
    public ObservableCollection<ProductionGroupedMd>? GroupByProductionList { get; set; }

    /// <summary>
    /// When true, the query leaves out rows whose status is 'Disable'.
    /// </summary>
    [ObservableProperty]
    private bool _hideDisabled=false;
    /// <summary>
    /// A new command is created on every read; running it calls LoadProductionDetails.
    /// </summary>
    public ICommand SearchProductionCommand => new RelayCommand(async _ => await LoadProductionDetails());
    private bool IsLoading = false;
    public async Task LoadProductionDetails()
    {
        // A call made while a load is running returns at once; the finally block clears the flag
        // afterwards.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
        // The range runs from the first second of DateFrom's day to the last second of DateTo's
        // day, ignoring the time parts. With both set to the same day, that whole day is covered.
        var query = $" WHERE (`date` BETWEEN '{DateFrom.ToString("yyyy-MM-dd")} 00:00:00' AND '{DateTo.ToString("yyyy-MM-dd")} 23:59:59') ";

        var hideDisabledLine = HideDisabled ? $" AND `status` != 'Disable' " : "";
        // Fields are read from the moredetails JSON column. A missing totalBp or AdditionalCost
        // reads as 0 and a missing BatchNo as empty text. Ordering by production_id keeps each
        // production's rows together, which the grouping below needs.
        var _sqldt = await PelbeVanDb.MySQLSelectAdaAsync($"SELECT `production_id`, `QuantityPre`, `id`, `date`,`ItemNamePre`, `ItemIDPre`, `status`, " +
                                           $"COALESCE(`moredetails`->>'$.totalBp',0) AS 'total_bp'," +
                                           $"COALESCE(`moredetails`->>'$.AdditionalCost',0) AS 'additional_cost'," +
                                           $"COALESCE(`moredetails`->>'$.BatchNo','') AS 'BatchNo'," +
                                           $"COALESCE(`moredetails`->>'$.mfg') AS 'mfg'," +
                                           $"COALESCE(`moredetails`->>'$.exp') AS 'exp'" +
                                           $"  FROM preproduction {query}{hideDisabledLine} ORDER BY `production_id`");
        GroupByProductionList.Clear();
        // Holds the id of the last group started, so contiguous rows with the same id share one
        // group.
        string currentProdId = string.Empty;

        foreach (DataRow row in _sqldt.Rows)
        {
            string prodId = row["production_id"].ToString() ?? string.Empty;

            // Rows with ids A, A, B give two groups: A with two entries and B with one.
            if (prodId != currentProdId)
            {
                currentProdId = prodId;
                ProductionGroupedMd newGroup = new()
                {
                    ProductionId = prodId,
                    IsDisabled= row["status"].ToString() == "Disable" ? true : false
                };
                GroupByProductionList.Add(newGroup);
            }

            // The group for prodId was either just created or started by an earlier row, so this
            // lookup finds it.
            var matchingGroup = GroupByProductionList.FirstOrDefault(x => x.ProductionId == prodId);
            if (matchingGroup != null)
            {
                double qty = ZendeRixHelper.ToDouble(row["QuantityPre"].ToString() ?? "0");
                double cost = ZendeRixHelper.ToDouble(row["total_bp"].ToString() ?? "0");
                matchingGroup.GroupedProduction.Add(new ProductionSearchMain()
                {
                    idx = row["id"].ToString() ?? "",
                    ProductionId = prodId,
                    ProductionName = row["ItemNamePre"].ToString() ?? string.Empty,
                    ItemId = row["ItemIDPre"].ToString() ?? string.Empty,
                    BatchNo = row["BatchNo"].ToString() ?? string.Empty,
                    MfgDate = PelbeVanHelper1.StringToDate(row["mfg"].ToString() ?? "0001-01-01", false),
                    ExpDate = PelbeVanHelper1.StringToDate(row["exp"].ToString() ?? "0001-01-01", false),
                    ProductionDate = DateTime.Parse(row["date"].ToString() ?? "0001-01-01"),
                    Quantity = qty,
                    Cost = cost,
                    Expense = ZendeRixHelper.ToDouble(row["additional_cost"].ToString() ?? "0")
                });
            }
        }
        // Each group refreshes only after all rows have been added.
        foreach (var item in GroupByProductionList)
        {
            item.RefereshUI();
        }
        }
        finally
        {
            IsLoading = false;
        }
    }
    public async Task LoadBatchDetails(List<string> ProductionIdList)
    {
        // An empty id list skips the query and changes nothing.
        if (ProductionIdList.Any())
        {
            // Each id is quoted for the IN list; for example P1 and P2 become 'P1', 'P2'.
            var ProductionIdListString = string.Join(", ", ProductionIdList.Select(x => $"'{x.MEs()}'"));

            var _sqldt = await PelbeVanDb.MySQLSelectAdaAsync($"SELECT * FROM batches WHERE `table_name` ='preproduction' AND ref_no IN ({ProductionIdListString})");

            // When no batch rows come back, the production list is left as it is.
            if (_sqldt != null && _sqldt.Rows.Count > 0)
            {
                Dictionary<string, productionMore> DictionaryProd = new Dictionary<string, productionMore>();

                foreach (DataRow row in _sqldt.Rows)
                {
                    var key = row["ref_no"].ToString() ?? string.Empty;

                    if (!DictionaryProd.ContainsKey(key))
                    {
                        DictionaryProd[key] = new productionMore();
                    }
                    productionMore productionMore = new productionMore
                    {
                        BatchNo = row["batchno"].ToString() ?? string.Empty,
                        BatchId = row["batch_id"].ToString() ?? string.Empty,
                        mfg = DateTime.Parse(row["mfg"].ToString() ?? "0001-01-01"),
                        exp = DateTime.Parse(row["exp"].ToString() ?? "0001-01-01")
                    };

                    // Each row overwrites the entry for its ref_no, so the last batch row for a
                    // ref_no wins. Its dates are cut to the day.
                    DictionaryProd[key] = new productionMore
                    {
                        BatchNo = productionMore.BatchNo,
                        BatchId = productionMore.BatchId,
                        mfg = productionMore.mfg.Value.Date,
                        exp = productionMore.exp.Value.Date
                    };
                }

                // Only entries whose ProductionId has a batch row are changed.
                foreach (var item in ProductionList)
                {
                    if (DictionaryProd.TryGetValue(item.ProductionId, out productionMore product))
                    {
                        item.TempProduction.ProductMore.production.BatchNo = product.BatchNo;
                        item.TempProduction.ProductMore.production.BatchId = product.BatchId;
                        item.TempProduction.ProductMore.production.exp = product.exp.Value.Date;
                        item.TempProduction.ProductMore.production.mfg = product.mfg.Value.Date;
                        // All is used only to visit every item in prodList; the lambda returns
                        // true so none is skipped.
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
    }

    /// <summary>
    /// This is async void, so callers cannot await it. AgentList is announced after the employees
    /// have loaded, which makes bindings read a fresh list with "All" first.
    /// </summary>
    public async void LoadAgentList()
    {
        await PelbevanPref._hrmModel.LoadEmployeeList();
        OnPropertyChanged(nameof(AgentList));
    }
}
