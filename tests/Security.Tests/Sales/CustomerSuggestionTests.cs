/*
 * GetSuggestonsViaCusName takes text behind the "##" marker and fills target from source. It
 * matches names without regard to case ("ramesh" finds "Ramesh Kumar") and also matches mobile
 * numbers ("99950" finds 9995011111). Each call replaces what target held before.
 */
using System.Collections.ObjectModel;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;

namespace Security.Tests.Sales;

/// <summary>Customer suggestions for a typed name or mobile.</summary>
public class CustomerSuggestionTests
{
    [Fact]
    public void The_customer_marker_alone_finds_customers_by_name_and_mobile()
    {
        var source = new ObservableCollection<Customer>
        {
            new Customer { cosid = "C1", cosname = "Ramesh Kumar", CusMob = "9847012345" },
            new Customer { cosid = "C2", cosname = "Suresh Nair", CusMob = "9995011111" },
        };
        var target = new ObservableCollection<Customer>();

        // Lowercase "ramesh" still finds "Ramesh Kumar".
        new PelbeVanInvoiceHelper().GetSuggestonsViaCusName("##ramesh", source, target);
        Assert.Equal("C1", Assert.Single(target).cosid);

        // The same target is reused. Single C2 shows that the earlier C1 match is not left behind.
        new PelbeVanInvoiceHelper().GetSuggestonsViaCusName("##99950", source, target);
        Assert.Equal("C2", Assert.Single(target).cosid);
    }
}
