/*
 * Backs the order details panel of an invoice: it keeps the invoice data, lets the user choose a
 * booking agent from a staff list or by typing a name, mobile or id, and saves the order's address
 * to the customer. The constructor starts LoadAgentName, which waits for the employee list before
 * it fills AgentBoy and Stafflist. Writing AgentBoy reruns the agent search, which opens or closes
 * the match popup. Choosing Selectedstaff writes AgentBoy and the order's BookingAgent and then
 * closes the popup.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.HrmModel;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.VM.Sales;
public partial class UCRestOrderDetailsVM : ObservableObject
{
    InvoiceMainDatas? _InvoiceDtx;
    CancellationTokenSource? cancellationTokenSource;
    public UCRestOrderDetailsVM(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
    {
        this.InvoiceDtx = _InvoiceDtx;

        this.cancellationTokenSource = _cancellationTokenSource;
        OnPropertyChanged("Addr");
        LoadAgentName();
    }
    /// <summary>
    /// When none is set, the getter creates an empty InvoiceMainDatas on first read, so it never
    /// returns null.
    /// </summary>
    public InvoiceMainDatas InvoiceDtx { get { return _InvoiceDtx ?? (_InvoiceDtx = new InvoiceMainDatas()); } set { if (_InvoiceDtx == value) return; _InvoiceDtx = value; OnPropertyChanged(nameof(InvoiceDtx)); } }
    public IEnumerable<StaffDb> Stafflist { get; set; }
    public IEnumerable<StaffDb> AgentList { get; set; }

    StaffDb? _Selectedstaff;
    public StaffDb Selectedstaff
    {
        get { return _Selectedstaff ?? (_Selectedstaff = new StaffDb()); }
        set { if (_Selectedstaff == value) return; _Selectedstaff = value; OnPropertyChanged(); selctadditem(); }
    }

    string _agentBoy = string.Empty;

    [ObservableProperty]
    bool _popupAgentBool;

    public string AgentBoy
    {
        get => _agentBoy;
        set
        {
            if (_agentBoy == value) return;
            _agentBoy = value;
            OnPropertyChanged();

            searchagent(value);
        }
    }

    [JsonIgnore]
    public IAsyncCommand SaveAddrBtn => new RelayCommandAsync(SaveAddrClick, null);

    /// <summary>
    /// Prefix matches on full name come first, and each group is sorted by name. The second query
    /// drops names that start with the text, so no agent appears twice. For "al", Alan lands in the
    /// first group, while Sal, or an agent whose mobile contains "al", lands in the second.
    /// </summary>
    async Task searchagent(string agent)
    {
        if (!string.IsNullOrEmpty(agent))
        {
            var _agentname = PelbeVanDb.MEs(agent);

            var query1 = PelbevanPref._hrmModel.staffAgents
            .Where(x => x.FullName.ToString().ToLower().StartsWith(_agentname.ToLower()))
            .OrderBy(y => y.FullName)
            .ToList();

            var query2 = PelbevanPref._hrmModel.staffAgents
                .Where(x => (x.FullName.ToLower().Contains(_agentname.ToLower())
                || x.Mobile.ToLower().Contains(_agentname.ToLower())
                || x.id.ToString().ToLower().Contains(_agentname.ToLower()))
                && !x.FullName.ToLower().StartsWith(_agentname.ToLower()))
                .OrderBy(y => y.FullName.ToString())
                .ToList();
            var query = query1.Concat(query2);
            PopupAgentBool = (query != null && query.Count() > 0);
            AgentList = query;
            OnPropertyChanged("AgentList");
        }
        else
        {
            // Empty text lists every agent by id and closes the popup.
            AgentList = PelbevanPref._hrmModel.staffAgents
            .OrderBy(x => x.id)
            .ToList();
            PopupAgentBool = false;
            OnPropertyChanged("AgentList");
        }
    }
    async Task SaveAddrClick(object obj)
    {
        if (InvoiceDtx == null)
        {
            return;
        }

        // The order's details text is stored as an address for the customer, together with the
        // order's phone number. The customer is reloaded into the invoice only when that save
        // succeeds.
        bool issave = await PelbeVanInvoiceHelper.AddCustomerAddress(InvoiceDtx.Customerx.cosid, InvoiceDtx.Orderx.OrderDetails, InvoiceDtx.Orderx.orderPhoneNo);

        if (issave == true)
        {
            await PelbeVanInvoiceHelper.SelectCustomer(InvoiceDtx, InvoiceDtx.Customerx.cosid);
        }
        OnPropertyChanged("Addr");
    }

    async Task LoadAgentName()
    {
        await PelbevanPref._hrmModel.LoadEmployeeList();

        if (!string.IsNullOrEmpty(InvoiceDtx.Orderx.BookingAgent))
        {
            // An id that matches no active employee gives an empty name. Setting AgentBoy here
            // also runs the agent search.
            AgentBoy = PelbevanPref._hrmModel.ActiveEmployeeList.Where(x => x.id_staff_reg == InvoiceDtx.Orderx.BookingAgent).FirstOrDefault()?.FullName ?? string.Empty;
        }

        // A blank entry heads the list so the picker offers an empty choice before the active
        // employees.
        Stafflist = new List<StaffDb>() { new StaffDb() { id_staff_reg = "", FirstName = "" } }.Concat(PelbevanPref._hrmModel.ActiveEmployeeList).ToList();

        OnPropertyChanged("Stafflist");

    }
    public void selctadditem()
    {
        if (Selectedstaff != null)
        {
            AgentBoy = Selectedstaff.FullName;
            InvoiceDtx.Orderx.BookingAgent = Selectedstaff.id_staff_reg;
            // This is set after AgentBoy because writing AgentBoy reruns the search, which can
            // reopen the popup.
            PopupAgentBool = false;
        }
    }

}
