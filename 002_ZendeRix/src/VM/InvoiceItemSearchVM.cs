using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM;

/// <summary>Results of an item-name search made from an invoice line.</summary>
public partial class InvoiceItemSearchVM : ObservableObject
{
    [ObservableProperty] private IList<ItemsSearchLibrary> _itemSearchList = new List<ItemsSearchLibrary>();
}
