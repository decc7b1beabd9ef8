/*
 * Edits the delivery details of a restaurant order: it saves the entered address for the order's
 * customer and picks the booking agent from staff. Typing into AgentBoy filters agents and opens a
 * suggestion popup. Choosing an entry through Selectedstaff writes its staff id onto the order and
 * closes the popup. On construction the employee list is loaded without being awaited, the agent's
 * name is restored from the stored id, and a staff list with a leading blank entry is built.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using static ZendeRix.Models.HrmModel;
using System.Text.Json.Serialization;

namespace ZendeRix.VM.Sales
{


    public partial class UCRestOrderDetailsVM : ObservableObject
    {
        /// <summary>
        /// Received from the caller and stored; nothing in this class cancels it.
        /// </summary>
        CancellationTokenSource cancellationTokenSource;
        private InvoiceMainDatas _InvoiceDtx;
        private string _agentBoy = string.Empty;
        private StaffDb _Selectedstaff;
        public UCRestOrderDetailsVM(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
        {
            InvoiceDtx = _InvoiceDtx;
            cancellationTokenSource = _cancellationTokenSource;
            OnPropertyChanged("Addr");
            LoadAgentName();
        }
        public IEnumerable<StaffDb> Stafflist { get; set; }
        public InvoiceMainDatas InvoiceDtx
        {
            // Never returns null: a new empty invoice is created on first read when none was
            // given.
            get { return _InvoiceDtx ?? (_InvoiceDtx = new InvoiceMainDatas()); }
            set
            {
                if (_InvoiceDtx == value)
                    return;
                _InvoiceDtx = value;
                OnPropertyChanged(nameof(InvoiceDtx));
            }
        }

        #region propBind
        [JsonIgnore]
        public ZendeRix.Models.IAsyncCommand SaveAddrBtn
        {
            get
            {
                // A new command object is created on every read.
                return new RelayCommandAsync(SaveAddrClick);

            }
        }

        /// <summary>
        /// The toolkit's source generator creates a PopupAgentBool property with change
        /// notification from this field.
        /// </summary>
        [ObservableProperty]
        private bool _popupAgentBool;

        public IEnumerable<StaffDb> AgentList { get; set; }

        public StaffDb Selectedstaff
        {
            // Never returns null: a blank StaffDb is created on first read.
            get { return _Selectedstaff ?? (_Selectedstaff = new StaffDb()); }
            set
            {
                if (_Selectedstaff == value)
                    return;
                _Selectedstaff = value;
                OnPropertyChanged(nameof(Selectedstaff));
                // Applies the choice immediately, so binding a selection is enough to set the
                // order's agent.
                selctadditem();
            }
        }

        public string AgentBoy
        {
            get
            {
                return _agentBoy;
            }
            set
            {
                if (_agentBoy == value)
                    return;
                _agentBoy = value;
                OnPropertyChanged(nameof(AgentBoy));
                // The task is not awaited, but searchagent contains no awaits, so filtering
                // finishes before the setter returns.
                searchagent(value);

            }
        }

        #endregion

        #region FunctionExe

        private async Task searchagent(string agent)
        {
            if (!string.IsNullOrEmpty(agent))
            {
                string _agentname = PelbeVanDb.MEs(agent);
                // Prefix matches on the name come first, sorted by name. The second list takes
                // matches on name, mobile or id that do not start with the term, so no agent
                // appears twice. Example: for "an", "Anil" lands in the first list and "Ravi
                // Anand" in the second. Comparisons are case-insensitive through ToLower.
                var _aganInitialList = PelbevanPref._hrmModel.staffAgents.Where(x => x.FullName.ToString().ToLower().StartsWith(_agentname.ToLower())).OrderBy(y => y.FullName).ToList();
                var _agancontainfirstlist = PelbevanPref._hrmModel.staffAgents.Where(x =>
                (x.FullName.ToLower().Contains(_agentname.ToLower())
                || x.Mobile.ToLower().Contains(_agentname.ToLower())
                || x.id.ToString().ToLower().Contains(_agentname.ToLower())) &&
                (!x.FullName.ToLower().StartsWith(_agentname.ToLower()))).OrderBy(y => y.FullName.ToString()).ToList();
                var _agaCombinedList = _aganInitialList.Concat(_agancontainfirstlist);
                PopupAgentBool = _agaCombinedList?.Count() > 0 ? true : false;
                AgentList = _agaCombinedList;
                OnPropertyChanged(nameof(AgentList));
            }
            else
            {
                // Empty text lists all agents sorted by id and keeps the popup closed.
                AgentList = PelbevanPref._hrmModel.staffAgents.OrderBy(x => x.id).ToList();
                PopupAgentBool = false;
                OnPropertyChanged(nameof(AgentList));
            }
        }

        private async Task SaveAddrClick(object obj)
        {
            if (InvoiceDtx == null)
                return;
            // The customer is re-selected only when the address was added, so the invoice picks up
            // the stored address.
            if (await PelbeVanInvoiceHelper.AddCustomerAddress(InvoiceDtx.Customerx.cosid, InvoiceDtx.Orderx.OrderDetails, InvoiceDtx.Orderx.orderPhoneNo))
            {
                await PelbeVanInvoiceHelper.SelectCustomer(InvoiceDtx, InvoiceDtx.Customerx.cosid);
            }
            OnPropertyChanged("Addr");
        }

        private async Task LoadAgentName()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            if (!string.IsNullOrEmpty(InvoiceDtx.Orderx.BookingAgent))
                AgentBoy = PelbevanPref._hrmModel.ActiveEmployeeList.Where(x => x.id_staff_reg == InvoiceDtx.Orderx.BookingAgent)?.FirstOrDefault()?.FullName ?? string.Empty;
            // The blank first entry with an empty id lets the user choose no staff member.
            Stafflist = new List<StaffDb>() {
                    new StaffDb(){id_staff_reg = "",
                        FirstName = ""
                    }
                }.Concat(PelbevanPref._hrmModel.ActiveEmployeeList).ToList();
            OnPropertyChanged(nameof(Stafflist));
        }

        public void selctadditem()
        {
            if (Selectedstaff != null)
            {
                AgentBoy = Selectedstaff.FullName;
                InvoiceDtx.Orderx.BookingAgent = Selectedstaff.id_staff_reg;
                // Closed last because setting AgentBoy runs searchagent, which opens the popup
                // whenever the name matches an agent.
                PopupAgentBool = false;
            }
        }
        #endregion


    }
}
