/*
 * Backs the customer search on an invoice. Construction starts loading all customers, and the
 * commands clear the chosen customer, open the add or edit customer dialog, or, on Enter, take the
 * first filtered match. After a dialog, AfterNewCust takes the saved customer id from settings,
 * refreshes the invoice's customer card, clears that id and cancels the shared token source.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
namespace ZendeRix.VM.Sales;
public partial class UCRest_SearchCustomerVM : ObservableObject
{
    InvoiceMainDatas? _InvoiceDtx;
    CancellationTokenSource? cancellationTokenSource;

    public UCRest_SearchCustomerVM(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
    {
        this.InvoiceDtx = _InvoiceDtx;
        this.cancellationTokenSource = _cancellationTokenSource;
        Lodcus();
    }
    public InvoiceMainDatas InvoiceDtx { get => _InvoiceDtx ?? (_InvoiceDtx = new InvoiceMainDatas()); set { if (_InvoiceDtx == value) return; _InvoiceDtx = value; OnPropertyChanged(nameof(InvoiceDtx)); } }

    #region Button Commands

    /// <summary>
    /// Each read of these properties builds a new command.
    /// </summary>
    [JsonIgnore]
    public ICommand NewCustBtn => new RelayCommand(NewCustClick);

    [JsonIgnore]
    public ICommand EditBtn => new RelayCommand(EditClick);

    [JsonIgnore]
    public ICommand CancelBtn => new RelayCommand(CancelClick);

    [JsonIgnore]
    public ICommand SearchEnterBtn => new RelayCommand(SearchEnterClick);
    #endregion Button Commands

    async Task Lodcus()
    {
        await PelbeVanInvoiceHelper.LoadAllCustomer();
    }

    void CancelClick(object obj)
    {
        InvoiceDtx.Customerx.Dispose();
        InvoiceDtx.CustomerSearch = "";
        InvoiceDtx.invPay.Payee = "";
        PelbeVanInvoiceHelper.SetSupplyType(InvoiceDtx, true);
    }

    void EditClick(object obj)
    {
        PelbeVanHelper2.GetService().OpenCustomerAdd(InvoiceDtx.Customerx.cosid, "");
        AfterNewCust();
    }

    void NewCustClick(object obj)
    {
        PelbeVanHelper2.GetService().OpenCustomerAdd("", "");
        AfterNewCust();
    }

    void SearchEnterClick(object obj)
    {
        // On Enter, a filtered match wins. Only when there is no match and the text is not blank
        // does it open the add dialog with the text prefilled; text made only of whitespace does
        // nothing.
        if (InvoiceDtx.CustomerFilterList != null && InvoiceDtx.CustomerFilterList.Any())
        {
            InvoiceDtx.CustomerSelected = InvoiceDtx.CustomerFilterList.First();
            return;
        }

        string searchText = InvoiceDtx.CustomerSearch?.Trim() ?? "";
        if (string.IsNullOrEmpty(searchText))
            return;

        PelbeVanHelper2.GetService().OpenCustomerAdd("", searchText);
        AfterNewCust();
    }

    public async Task AfterNewCust()
    {
        // With no last customer id there is nothing to load, so the invoice and the token stay as
        // they are.
        if (string.IsNullOrEmpty(SettingsModel._PelbevanSet.lastcus))
            return;
        InvoiceDtx.Customerx.cosid = SettingsModel._PelbevanSet.lastcus;
        await PelbeVanInvoiceHelper.RefreshCustomerCardAfterSave(InvoiceDtx, SettingsModel._PelbevanSet.lastcus);
        // The id is cleared so a later call does not load the same customer again.
        SettingsModel._PelbevanSet.lastcus = "";
        cancellationTokenSource!.Cancel();
    }

}
