using System.Collections.ObjectModel;

namespace ZendeRix.Models.SalesModel;

/// <summary>The choices the multi-item picker shows for one scanned code.</summary>
public class MultiItemListModel
{
    public ObservableCollection<MultiItemModel> multiItems { get; set; } = new();

    /// <summary>A copy with its own list of copied choices.</summary>
    public MultiItemListModel ShallowCopy()
        => new() { multiItems = new ObservableCollection<MultiItemModel>(multiItems.Select(x => x.ShallowCopy())) };
}
