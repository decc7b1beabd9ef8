using System.Collections.ObjectModel;
using Customer = ZendeRix.Models.SalesModel.Customer;

namespace ZendeRix.cs
{
    /// <summary>
    /// An invoice helper that keeps its own copy of the customer list: the customer name search
    /// (GetSuggestonsViaCusName) reads that copy, under its lock, instead of the list passed in.
    /// </summary>
    public class PelbeVanInvoiceHelperV1 : PelbeVanInvoiceHelper
    {
        public readonly object _instanceLock = new();
        public ObservableCollection<Customer>? _AllCustomerslst { get; set; }
    }
}
