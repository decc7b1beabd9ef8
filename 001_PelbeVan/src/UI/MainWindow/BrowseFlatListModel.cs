/*
 * Defines three row kinds for a flat category list: a header, a row of item tiles and a load-more
 * row. Each overrides Equals and GetHashCode, so rows compare by content rather than by instance.
 */
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace PelbeVan.UI.MainWindow;

/// <summary>Шапка категории для плоского списка товаров.</summary>
public sealed class RestBrowseHeaderRow
{
    public string Title
    {
        get;
        init;
    } = "";

    /// <summary>
    /// Two headers match when their titles are equal by ordinal string comparison.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is RestBrowseHeaderRow o && o.Title == Title;

    public override int GetHashCode() => Title.GetHashCode();
}

/// <summary>Строка плоского грида: карточки товаров в ряд.</summary>
public sealed class RestBrowseTileRow
{
    public IReadOnlyList<ItemsMain> Items
    {
        get;
        init;
    } = Array.Empty<ItemsMain>();

    /// <summary>
    /// Compares the items one by one and in order. The hash below uses only the first item, and an
    /// empty row hashes to zero.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is RestBrowseTileRow o && o.Items.SequenceEqual(Items);

    public override int GetHashCode() => Items.Count > 0 ? Items[0].GetHashCode() : 0;
}

/// <summary>Строка подгрузки товаров подкатегории.</summary>
public sealed class RestBrowseLoadMoreRow
{
    public ItemsModel.catDetails Sub
    {
        get;
        init;
    } = null!;

    /// <summary>
    /// Matches only when both rows hold the very same catDetails instance, not an equal copy.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is RestBrowseLoadMoreRow o && ReferenceEquals(o.Sub, Sub);

    public override int GetHashCode() => Sub.GetHashCode();
}
