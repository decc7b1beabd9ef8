using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// The child list: every child code (moredetails.CodeAdvList) of every item, with its parent,
    /// one row each (childList), and a one-line summary of the list (ListSummary).
    /// </summary>
    public partial class ChildListVM : ObservableObject
    {
        [ObservableProperty] public partial ObservableCollection<ChildRow> childList { get; set; } = new();
        [ObservableProperty] public partial string ListSummary { get; set; } = "";
        [ObservableProperty] public partial bool IsLoading { get; set; }

        /// <summary>The number of child rows loaded; 0 until the first load.</summary>
        public int totalChildCount => childList.Count;

        partial void OnchildListChanged(ObservableCollection<ChildRow> value) => OnPropertyChanged(nameof(totalChildCount));

        /// <summary>
        /// Builds the rows from the item list (loaded first when it is empty). Disabled parents are
        /// left out.
        /// </summary>
        public async Task LoadAllChildrenAsync()
        {
            if (IsLoading) return;
            try
            {
                IsLoading = true;
                if (ItemsModel._itemList.ItemList.Count == 0)
                    await PelbeVanItemHelper.LoadItems();

                var rows = new ObservableCollection<ChildRow>();
                int parents = 0;
                foreach (var item in ItemsModel._itemList.ItemList.Where(x => !x.IsDisable).ToList())
                {
                    var children = item.moredetails?.CodeAdvList;
                    if (children == null || children.Count == 0) continue;
                    parents++;
                    foreach (var code in children)
                    {
                        rows.Add(new ChildRow
                        {
                            ParentUid = item.UID,
                            ParentName = item.Name,
                            Child = new ChildLine
                            {
                                Name = code.Name,
                                Code = code.Code,
                                qty = code.qty,
                                qtyin = code.qtyin,
                                size = code.size,
                                Alias = code.Alias,
                                tax = item.VAT,
                                price = code.price,
                                price1 = code.price1,
                                mrp = code.mrp
                            }
                        });
                    }
                }
                childList = rows;
                ListSummary = $"{rows.Count} child codes of {parents} items";
            }
            catch (Exception ex)
            {
                await MessageBox2.GetService().ShowMD(ex.Message, "Child list");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>One child code with its parent item.</summary>
        public class ChildRow
        {
            public string ParentUid { get; set; } = "";
            public string ParentName { get; set; } = "";
            public ChildLine Child { get; set; } = new();
        }

        /// <summary>A child code's own values; tax is the parent's tax rate.</summary>
        public class ChildLine
        {
            public string Name { get; set; } = "";
            public string Code { get; set; } = "";
            public double qty { get; set; }
            public string qtyin { get; set; } = "";
            public string size { get; set; } = "";
            public string Alias { get; set; } = "";
            public double tax { get; set; }
            public double price { get; set; }
            public double PriceWithTax => Math.Round(price + price * tax / 100, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            public double price1 { get; set; }
            public double mrp { get; set; }
        }
    }

    /// <summary>The child list shared by every visit of the page, so its rows load once.</summary>
    public static class ChildListVmStatic
    {
        public static ChildListVM VM { get; set; } = new ChildListVM();
    }
}
