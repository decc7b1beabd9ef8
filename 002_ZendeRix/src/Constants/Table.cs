namespace ZendeRix.Constants;

/// <summary>The tables a bill is stored in; ToString() gives the table name (sales_items, orders, estimate).</summary>
public enum Table
{
    sales_items,
    orders,
    estimate,
}
