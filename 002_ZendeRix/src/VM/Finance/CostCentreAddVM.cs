using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.VM.Finance
{
    /// <summary>
    /// The cost centre window (001 Finance/CostCentres): a new centre, or a copy of the one being
    /// edited (costcentre.editing), saved to `cost_centres`; a new centre takes its id from the
    /// invoiceno.costcentre counter.
    /// </summary>
    public partial class CostCentreAddVM : ObservableObject
    {
        [ObservableProperty] public partial Costcentre costcentre { get; set; } = new();

        /// <summary>Closes the window; set by the window.</summary>
        public Action? CloseAction { get; set; }

        /// <summary>Every centre in tree order, for picking the parent.</summary>
        public ObservableCollection<Costcentre> ParentList => PelbevanPref._CostCentreList.FlatData;

        public ICommand SaveBtn => new ZendeRix.Models.RelayCommand(async _ => await SaveAsync());
        public ICommand CloseBtn => new ZendeRix.Models.RelayCommand(_ => CloseAction?.Invoke());

        /// <summary>
        /// Writes the centre (insert when new, else update), reloads the cost centre list and closes
        /// the window. A centre needs a name, and cannot be its own parent.
        /// </summary>
        public async Task SaveAsync()
        {
            var c = costcentre;
            if (string.IsNullOrWhiteSpace(c.CostCent))
            {
                MessageBox2.GetService().Alert("Please enter the cost centre name", "", MessageType.Warning);
                return;
            }
            bool isNew = !c.editing || string.IsNullOrEmpty(c.idx);
            if (isNew)
            {
                c.idx = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.costcentre, true);
                if (string.IsNullOrEmpty(c.idx))
                {
                    MessageBox2.GetService().Alert("No cost centre number could be taken", "", MessageType.Warning);
                    return;
                }
            }
            if (c.ParentId == c.idx) c.ParentId = "";
            var pars = new Dictionary<string, object?>
            {
                ["@id"] = c.idx,
                ["@name"] = c.CostCent.Trim(),
                ["@desc"] = c.Description ?? "",
                ["@parent"] = string.IsNullOrEmpty(c.ParentId) ? null : c.ParentId,
                ["@status"] = string.IsNullOrEmpty(c.Status) ? "active" : c.Status,
            };
            string sql = isNew
                ? "INSERT INTO `cost_centres` (`id`,`name`,`description`,`parent_id`,`status`) VALUES (@id,@name,@desc,@parent,@status);"
                : "UPDATE `cost_centres` SET `name`=@name,`description`=@desc,`parent_id`=@parent,`status`=@status WHERE `id`=@id;";
            if (!await PelbeVanDb.MySQLWorkAsync(sql, pars, isNew ? "Cost centre added" : "Cost centre updated"))
                return;
            await PelbevanPref._CostCentreList.LoadCostCentre();
            CloseAction?.Invoke();
        }
    }
}
