namespace ZendeRix.Models.SalesModel;

public partial class Customer
{
    /// <summary>
    /// Another customer was picked into the bill (the customer search dialog closed): the views
    /// read every field of the customer again.
    /// </summary>
    public void NotifyCustomerSelectionChanged() => OnPropertyChanged(string.Empty);
}
