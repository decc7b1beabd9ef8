using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM;

/// <summary>Results of an item-name search made from an invoice line.</summary>
public partial class InvoiceItemSearchVM : ObservableObject
{
    [ObservableProperty] private IList<ItemsSearchLibrary> _itemSearchList = new List<ItemsSearchLibrary>();

    // The bill's item entry box: the line it edits (Line, the bill's entry line), the price typed
    // without tax, whether a zero price was typed on purpose, and the stock figures shown for the
    // item (forecast, held in, held out).
    /// <summary>The search results are shown under the box.</summary>
    [ObservableProperty] public partial bool ItemSearchShow { get; set; }

    /// <summary>The user typed a price of zero on purpose (the item's list price must not fill it in).</summary>
    [ObservableProperty] public partial bool UserSetZeroPrice { get; set; }

    /// <summary>The item's stock as the bill sees it: forecast (on hand plus held in, less held out), held in, held out.</summary>
    [ObservableProperty] public partial double BillingStock { get; set; }
    [ObservableProperty] public partial double BillingStockInHold { get; set; }
    [ObservableProperty] public partial double BillingStockOutHold { get; set; }

    private InvoiceData? _line;
    /// <summary>The bill's entry line the box edits (InvoiceMainDatas._InvoiceData).</summary>
    public InvoiceData? Line
    {
        get => _line;
        set { if (ReferenceEquals(_line, value)) return; _line = value; NotifyFinancialPropertiesChanged(); }
    }

    private double _priceWithoutTax;
    /// <summary>
    /// The unit price without tax of the entry line; setting it reprices the line (a group or
    /// level price chosen for the customer).
    /// </summary>
    public double PriceWithoutTax
    {
        get => _line?.price ?? _priceWithoutTax;
        set
        {
            _priceWithoutTax = value;
            if (_line != null && _line.price != value)
            {
                _line.price = value;
                _line.OnPriceWithoutTaxChange();
            }
            OnPropertyChanged();
        }
    }

    /// <summary>Shows the item's stock figures for the bill.</summary>
    public void SetBillingStockBreakdown(double forecast, double stockInHold, double stockOutHold)
    {
        BillingStock = forecast;
        BillingStockInHold = stockInHold;
        BillingStockOutHold = stockOutHold;
    }

    /// <summary>The entry line's price or customer changed: the box reads its figures again.</summary>
    public void NotifyFinancialPropertiesChanged()
    {
        OnPropertyChanged(nameof(PriceWithoutTax));
        OnPropertyChanged(nameof(UserSetZeroPrice));
        OnPropertyChanged(nameof(BillingStock));
    }
}
