using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Office2010.ExcelAc;
using LiveChartsCore.Measure;
using ZendeRix.cs;
using ZendeRix.VM;

namespace ZendeRix.VM.Transport;

public partial class TransportTripsVM : ObservableObject, ITransportLive
{
    // add a material line (looked up by item, sold at the order rate when the order sells material)
    private async Task AddItemLineAsync(TransportPick item, TransportOrder? fromOrder)
    {
        // Nothing is added when no item is picked, the trip is locked, or the item's facts cannot
        // be loaded.
        if (item == null || !CanEditTrip) return;
        var facts = await PelbeVanTransport.ItemFactsAsync(item.Id);
        if (facts == null) return;
        // Cache the facts by item so later edits of this line can reuse them.
        _facts[facts.Uid] = facts;
        var selling = fromOrder?.SellMaterial ?? false;
        // Without an order, the item's base unit, a quantity of 1 and its selling price fill any
        // order value that is missing or not positive. Carried lines always get a zero rate.
        var line = new TransportTripItem
        {
            LineType = selling ? "Sell" : "Carry",
            ItemUid = facts.Uid, ItemName = facts.Name,
            Unit = fromOrder?.Unit.Length > 0 ? fromOrder.Unit : facts.BaseUnit,
            Qty = fromOrder?.LoadQty > 0 ? fromOrder.LoadQty : 1,
            Rate = selling ? (fromOrder.MaterialRate > 0 ? fromOrder.MaterialRate : facts.SellingPrice) : 0
        };
        // Weight and volume are set before the line joins the list, so the totals include them.
        var (wt, vol) = PelbeVanTransport.DefaultWeightVolume(line, facts, _s);
        line.WeightKg = wt; line.VolumeM3 = vol;
        Lines.Add(new TripLineVM(line, facts, _s, LineChanged));
        ItemSearch = ""; ShowItemResults = false;
        Recalc();
    }
}
