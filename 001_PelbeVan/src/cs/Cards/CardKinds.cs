namespace PelbeVan.cs.Cards;

/// <summary>What an enrolled card is for (`cards`.`kind`: "customer", "prepaid" or "staff").</summary>
public static class CardKinds
{
    /// <summary>A card that names a customer: a customer card, or a prepaid card (which is a customer's too).</summary>
    public static bool IsCustomer(string kind) => kind is "customer" or "prepaid";
}
