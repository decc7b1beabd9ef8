/*
 * Plain data holders for a Saudi e-invoice: one class for the fields carried in its QR code, one
 * for each invoice line, and one for the whole invoice, which owns the line list and the optional
 * QR data. They have no parsing logic of their own. Their computed properties derive a line's unit
 * price, the invoice kind and a one-line seller address from the stored values.
 */
namespace ZendeRix.Helper;

/// <summary>
/// Data carried by a Saudi e-invoicing QR code (ZATCA).
/// </summary>
public sealed class ZatcaQrData
{
    public string SellerName { get; set; } = "";
    public string SellerVat { get; set; } = "";
    /// <summary>
    /// Timestamp stays as text, while InvoiceTime is a separate nullable DateTime that stays null
    /// until something sets it.
    /// </summary>
    public string Timestamp { get; set; } = "";
    public decimal Total { get; set; }
    public decimal VatTotal { get; set; }

    /// <summary>Invoice hash read from the QR code.</summary>
    public string InvoiceHash { get; set; } = "";

    /// <summary>Whether the QR code carries a signature.</summary>
    public bool HasSignature { get; set; }

    public DateTime? InvoiceTime { get; set; }
}

/// <summary>One invoice line read from an e-invoice.</summary>
public sealed class ZatcaInvoiceLine
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string BuyerItemId { get; set; } = "";
    public string SellerItemId { get; set; } = "";
    public string StandardItemId { get; set; } = "";
    public string UnitCode { get; set; } = "";
    public decimal Quantity { get; set; }
    /// <summary>
    /// The default of 1 makes UnitPrice equal NetPrice unless another base is set. UnitPrice also
    /// falls back to NetPrice when BaseQuantity is zero or negative, so it never divides by zero.
    /// For example, NetPrice 30 with BaseQuantity 12 gives 2.5.
    /// </summary>
    public decimal BaseQuantity { get; set; } = 1;
    public decimal NetPrice { get; set; }
    public decimal Allowance { get; set; }
    public decimal Charge { get; set; }
    public decimal LineNet { get; set; }
    public string VatCategory { get; set; } = "";
    public decimal VatRate { get; set; }
    /// <summary>
    /// Both amounts are nullable, so a missing value stays distinct from an explicit zero.
    /// </summary>
    public decimal? VatAmount { get; set; }
    public decimal? AmountWithVat { get; set; }

    public string LotNumber { get; set; } = "";
    public DateTime? ExpiryDate { get; set; }

    /// <summary>Net price per base quantity (NetPrice ÷ BaseQuantity).</summary>
    public decimal UnitPrice => BaseQuantity > 0 ? NetPrice / BaseQuantity : NetPrice;
}

/// <summary>
/// Everything parsed from one e-invoice (XML or a scanned QR).
/// </summary>
public sealed class ZatcaImportedInvoice
{
    public string InvoiceNumber { get; set; } = "";
    public string Uuid { get; set; } = "";
    public DateTime? IssueDate { get; set; }
    public string IssueTime { get; set; } = "";
    /// <summary>Invoice type code, e.g. "388", "381" (credit note) or "383" (debit note).</summary>
    public string TypeCode { get; set; } = "";
    /// <summary>Invoice type name; it begins with 02 for simplified invoices.</summary>
    public string TypeName { get; set; } = "";

    /// <summary>
    /// Currency defaults to SAR until something overrides it.
    /// </summary>
    public string Currency { get; set; } = "SAR";
    public string BillingReference { get; set; } = "";

    public string SellerName { get; set; } = "";
    public string SellerVat { get; set; } = "";
    public string SellerCrn { get; set; } = "";
    public string SellerStreet { get; set; } = "";
    public string SellerBuildingNo { get; set; } = "";
    public string SellerDistrict { get; set; } = "";
    public string SellerCity { get; set; } = "";
    public string SellerPostalCode { get; set; } = "";
    public string SellerCountry { get; set; } = "";
    public string BuyerName { get; set; } = "";
    public string BuyerVat { get; set; } = "";

    public decimal LineExtension { get; set; }
    public decimal AllowanceTotal { get; set; }
    public decimal ChargeTotal { get; set; }
    public decimal TaxExclusive { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TaxInclusive { get; set; }
    public decimal Prepaid { get; set; }
    public decimal PayableRounding { get; set; }
    public decimal Payable { get; set; }

    /// <summary>
    /// The list is get-only and starts empty, so it is never null and callers add lines to it.
    /// </summary>
    public List<ZatcaInvoiceLine> Lines { get; } = new();

    public ZatcaQrData? Qr { get; set; }
    /// <summary>
    /// HashMatches is null until something sets it, which keeps "not compared" apart from true and
    /// false.
    /// </summary>
    public bool? HashMatches { get; set; }
    public string QrText { get; set; } = "";

    /// <summary>
    /// These are exact string comparisons, so any other code, such as "388", makes both flags
    /// false.
    /// </summary>
    public bool IsCreditNote => TypeCode == "381";
    public bool IsDebitNote => TypeCode == "383";
    /// <summary>Simplified (B2C): type name begins 02.</summary>
    public bool IsSimplified => TypeName.StartsWith("02", StringComparison.Ordinal);
    /// <summary>
    /// Building number and street are joined with a space, then blank parts are dropped and the
    /// rest joined with ", ". For example, "12", "King Rd", "", "Riyadh", "", "SA" gives "12 King
    /// Rd, Riyadh, SA". If every part is blank the result is empty.
    /// </summary>
    public string SellerAddress => string.Join(", ", new[]
        {
            string.Join(" ", new[] { SellerBuildingNo, SellerStreet }.Where(s => !string.IsNullOrWhiteSpace(s))),
            SellerDistrict, SellerCity, SellerPostalCode, SellerCountry,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Both lists are get-only and start empty.
    /// </summary>
    public List<string> Warnings { get; } = new();
    public List<string> Passed { get; } = new();
}
