/*
 * Moves item quantities between an invoice's working copy, VM.tempMainData, and its split orders.
 * Items are marked through the AddToSplit flags of their _qtySplit entries. SplitClick moves each
 * marked item's _QtyToSplit into the split order whose InvoiceNo equals TransferTo, and
 * DeleteAddedItemClick moves a split line back. Both paths end with inputchenge on the orders they
 * touched, and SaveBtn hands the result to SaveSplitOrders.
 */
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;
using System.Linq;
using ZendeRix.cs;

namespace ZendeRix.VM.Sales;

public partial class UCRest_SplitOrderVM : ObservableObject
{
    InvoiceMainDatas? _InvoiceDtx;
    private CancellationTokenSource? cancellationTokenSource;
    /// <summary>
    /// Order number of the target split, matched against the InvoiceNo of the split orders.
    /// </summary>
    [ObservableProperty]
    string _transferTo = string.Empty;
    public UCRest_SplitOrderVM(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
    {
        this.InvoiceDtx = _InvoiceDtx;
        this.cancellationTokenSource = _cancellationTokenSource;

        OnPropertyChanged(nameof(InvoiceDtx));
    }

    public InvoiceMainDatas InvoiceDtx { get => _InvoiceDtx ?? (_InvoiceDtx = new InvoiceMainDatas()); set { if (_InvoiceDtx == value) return; _InvoiceDtx = value; OnPropertyChanged(nameof(InvoiceDtx)); } }

    [JsonIgnore]
    public ICommand DeselectAllBtn => new RelayCommand<InvoiceData?>(DeselectAllClick);
    [JsonIgnore] public ICommand NewSplitOrderBtn => new RelayCommand(NewSplitOrderClick);
    [JsonIgnore] public ICommand SplitBtn => new RelayCommand(SplitClick);
    [JsonIgnore] public ICommand DeleteAddedItemBtn => new RelayCommand<InvoiceData?>(DeleteAddedItemClick);
    [JsonIgnore] public ICommand RestCustBtn => new RelayCommand(RestCustClick);
    [JsonIgnore] public ICommand SaveBtn => new RelayCommand((_) => PelbeVanInvoiceHelper.SaveSplitOrders(InvoiceDtx));

    private void RestCustClick(object obj)
    {
        PelbeVanInvoiceHelper2.GetService().ShowCustomerSearchDialog(InvoiceDtx);
    }

    /// <summary>
    /// Returns a split-order line to the working copy, merging by uniqid. With main A at qty 1 and
    /// split A at qty 2, main A becomes 3 and the split line is removed. When main has no A, a
    /// shallow copy renumbered to the main invoice is added instead.
    /// </summary>
    private void DeleteAddedItemClick(InvoiceData? obj)
    {
        if (obj == null) return;
        var _InvoiceData = obj;

        InvoiceMainDatas? _tempMainData = InvoiceDtx?.VM?.tempMainData;
        if (_tempMainData?.Data is null) return;

        if (_tempMainData.Data.Where(x => x.uniqid == _InvoiceData.uniqid).Any())
        {
            _tempMainData.Data.Where(x => x.uniqid == _InvoiceData.uniqid).First().qty += _InvoiceData.qty;
            _tempMainData.Data.Where(x => x.uniqid == _InvoiceData.uniqid).First().Reload_qtySplit();
        }
        else
        {
            var _tempData = _InvoiceData.ShallowCopy();
            _tempData.InvoiceNo = _tempMainData.InvoiceNo;
            _tempMainData.AddData(_tempData);
            _tempData.Reload_qtySplit();
        }
        // The split order is found by the line's own InvoiceNo, which AddToSplitOrder set to the
        // split's number.
        if (_tempMainData.SplitOrders != null && _tempMainData.SplitOrders.Where(x => x.InvoiceNo == _InvoiceData.InvoiceNo).Any())
        {
            _tempMainData.SplitOrders.Where(x => x.InvoiceNo == _InvoiceData.InvoiceNo).First().RemoveData(_InvoiceData);
        }

        _tempMainData.inputchenge();
        // All is called with a delegate that always returns true, so inputchenge runs on every
        // split order.
        if (_tempMainData.SplitOrders != null) _tempMainData.SplitOrders.All(delegate (InvoiceMainDatas x) { x.inputchenge(); return true; });
    }

    private void SplitClick(object obj)
    {
        if (TransferTo == null) return;
        string OrderNo = TransferTo;

        AddToSplitOrder(OrderNo);
    }

    void AddToSplitOrder(string OrderNo)
    {
        InvoiceMainDatas? _tempMainData = InvoiceDtx?.VM?.tempMainData;
        if (_tempMainData?.Data is null) return;

        // Nothing happens unless some item has a split entry marked AddToSplit and a split order
        // with the given number exists.
        if (!_tempMainData.Data.Where(x => x._qtySplit != null).SelectMany(x => x._qtySplit!).Where(x => x.AddToSplit).Any()) return;
        if (_tempMainData.SplitOrders is null || !_tempMainData.SplitOrders.Where(x => x.InvoiceNo == OrderNo).Any()) return;

        var TargetSplit = _tempMainData.SplitOrders.Where(x => x.InvoiceNo == OrderNo).First();

        // ToList takes a snapshot because RemoveData can change Data inside the loop.
        foreach (InvoiceData x in _tempMainData.Data.Where(x => x._HasSplit).ToList())
        {
            double _QtyToSplit = x._QtyToSplit;
            InvoiceData tempData = x.ShallowCopy();
            tempData.InvoiceNo = OrderNo;
            tempData.qty = _QtyToSplit;
            tempData._qtySplit?.Clear();

            // A line already in the target takes the extra quantity, unless UngroupItems is on; in
            // that case the copy is added as a separate line.
            if (TargetSplit.Data != null && TargetSplit.Data.Any(y => y.uniqid == tempData.uniqid))
            {
                if (InvoiceDtx?.VM?.tempMainData?.UI?.salesSettings?.UngroupItems != true)
                {
                    TargetSplit.Data.First(y => y.uniqid == tempData.uniqid).qty += _QtyToSplit;
                    TargetSplit.Data.First(y => y.uniqid == tempData.uniqid).Reload_qtySplit();
                }
                else
                {
                    TargetSplit.AddData(tempData);
                }
            }
            else TargetSplit.AddData(tempData);

            // With qty 5 and 2 to split, the target gets 2 and 3 stays here. Splitting 2 of 2
            // leaves 0, and the line is removed.
            x.qty -= _QtyToSplit;

            if (x.qty <= 0) { _tempMainData.RemoveData(x); }
            else x.Reload_qtySplit();
        }

        TargetSplit.inputchenge();
        _tempMainData.inputchenge();
    }

    private void NewSplitOrderClick(object obj)
    {
        InvoiceDtx?.VM?.tempMainData?.NewSplitOrders();
    }

    /// <summary>
    /// Clears the AddToSplit mark on every split entry of the item.
    /// </summary>
    private void DeselectAllClick(InvoiceData? obj)
    {
        if (obj is null) return;
        ObservableCollection<InvoiceDataQtySplit>? _qtySplit = obj._qtySplit;
        if (_qtySplit is null) return;
        _qtySplit.All(delegate (InvoiceDataQtySplit x) { x.AddToSplit = false; return true; });
    }
}
