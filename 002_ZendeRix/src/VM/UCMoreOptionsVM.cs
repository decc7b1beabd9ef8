/*
 * A view model behind a menu of invoice actions: each command first calls CloseFn so the host can
 * dismiss the menu, then passes the bound invoice to an invoice, item or customer helper. The
 * discount and split-bill visibility flags come from the sales access limits.
 */
using System;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Text.Json.Serialization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM;

public partial class UCMoreOptionsVM : ObservableObject
{
    private InvoiceMainDatas _InvoiceDtx;

    /// <summary>
    /// Read once when the instance is built, so later changes to the access limits do not show
    /// until a new instance is made.
    /// </summary>
    [ObservableProperty] bool _discVis = PelbevanPref._accessLimit.sales.salesDiscount ? true : false;
    [ObservableProperty] bool _splitBillVis = PelbevanPref._accessLimit.sales.invSplit ? true : false;
    
    public UCMoreOptionsVM(InvoiceMainDatas _InvoiceDtx)
    {
        InvoiceDtx = _InvoiceDtx;
    }
    
    public InvoiceMainDatas InvoiceDtx
    {
        // Creates an empty invoice when none is set, so the commands still get a non-null invoice
        // if the constructor was given null.
        get { return _InvoiceDtx ??= new InvoiceMainDatas(); }
        set
        {
            // Assigning the same invoice again raises no change notification.
            if (_InvoiceDtx == value) return;
            _InvoiceDtx = value;
            OnPropertyChanged(nameof(InvoiceDtx));
        }
    }

    /// <summary>
    /// Each read of a command property builds a new RelayCommand, and JsonIgnore keeps commands out
    /// of serialization.
    /// </summary>
    [JsonIgnore]
    public ICommand ClearinvoiceBtn => new RelayCommand(ClearinvoiceClick);

    private void ClearinvoiceClick(object obj)
    {
        CloseFn?.Invoke();
        PelbeVanInvoiceHelper.newinvoice(InvoiceDtx, true);
    }
    
    [JsonIgnore]
    public ICommand CustomerBtn => new RelayCommand(CustomerClick);

    [JsonIgnore]
    public Action CloseFn { get; set; }

    private void CustomerClick(object obj)
    {
        CloseFn?.Invoke();
        PelbeVanHelper2.GetService().OpenCustomerAdd(InvoiceDtx.Customerx.cosid, "");
        // The customer id held in lastcus is applied to the invoice and then cleared, so a later
        // click does not reselect it.
        PelbeVanInvoiceHelper.SelectCustomer(InvoiceDtx, SettingsModel._PelbevanSet.lastcus);
        SettingsModel._PelbevanSet.lastcus = "";
    }
    

    [JsonIgnore]
    public ICommand ItemSearchBtn => new RelayCommand(ItemSearchClick);

    private void ItemSearchClick(object obj)
    {
        CloseFn?.Invoke();
        PelbeVanInvoiceHelper2.GetService().ShowItemSearch(InvoiceDtx);
    }

    [JsonIgnore]
    public ICommand DiscountBtn => new RelayCommand(DiscountClick);
    
    private void DiscountClick(object obj)
    {
        CloseFn?.Invoke();
        PelbeVanInvoiceHelper.totaldicount(InvoiceDtx);
    }
    

    [JsonIgnore]
    public ICommand ClearDiscountBtn => new RelayCommand(ClearDiscountClick);

    private void ClearDiscountClick(object obj)
    {
        CloseFn?.Invoke();
        // Passes a discount of zero to the same helper used for discount updates.
        PelbeVanInvoiceHelper.UpdateDiscount(InvoiceDtx, 0, true);
    }
    
    [JsonIgnore]
    public ICommand SplitBillBtn => new RelayCommand(SplitBillClick);

    private void SplitBillClick(object obj)
    {
        CloseFn?.Invoke();
        PelbeVanInvoiceHelper2.GetService().OpenSplitBill(InvoiceDtx);
    }
    
    [JsonIgnore]
    public IAsyncCommand ReloadBtn => new RelayCommandAsync(ReloadClick);
    
    private async Task ReloadClick(object obj)
    {
        CloseFn?.Invoke();
        // The confirmation appears only after LoadItems has finished.
        await PelbeVanItemHelper.LoadItems(); MessageBox2.GetService().ShowS("Items list reloaded");
    }
    
    [JsonIgnore]
    public ICommand CustomerDispleyBtn => new RelayCommand(CustomerDispleyClick);

    private void CustomerDispleyClick(object obj)
    {
        CloseFn?.Invoke();
        // The display is opened before its data is reset for this invoice.
        PelbeVanHelper2.GetService().OpenCustomerDisplay();
        PelbeVanHelper2.GetService().ResetCustomerDisplayData(InvoiceDtx);
    }
    
   
    [JsonIgnore]
    public ICommand InvoiceBtn => new RelayCommand(InvoiceClick);
    
    private void InvoiceClick(object obj)
    {
        CloseFn?.Invoke();
        // Makes the same call as ClearinvoiceClick.
        PelbeVanInvoiceHelper.newinvoice(InvoiceDtx,true);
    }
}
