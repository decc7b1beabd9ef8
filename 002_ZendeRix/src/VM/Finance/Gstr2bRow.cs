using System;
using static ZendeRix.cs.PelbeVanGstReturns;

namespace ZendeRix.VM.Finance;

/// <summary>
/// One line of the GSTR-2B match as shown and exported: the portal document and the books
/// document side by side. A side that is missing leaves its values empty (null), not zero.
/// </summary>
public sealed class Gstr2bRow
{
    public Gstr2bRow(MatchRow row)
    {
        Status = row.Status ?? "";
        Gstin = row.Gstin ?? "";
        Supplier = row.Supplier ?? "";
        Note = row.Note ?? "";
        TaxableDiff = row.TaxableDiff;
        TaxDiff = row.TaxDiff;
        if (row.Portal is { } p)
        {
            PortalNumber = p.Number ?? "";
            PortalDate = p.Date;
            PortalKind = p.Kind ?? "";
            PortalTaxable = p.Taxable;
            PortalTax = p.Tax;
        }
        if (row.Books is { } b)
        {
            BooksReference = b.Reference ?? "";
            BooksNumber = b.Number ?? "";
            BooksDate = b.Date;
            BooksTaxable = b.Taxable;
            BooksTax = b.Tax;
        }
    }

    public string Status { get; }
    public string Gstin { get; }
    public string Supplier { get; }

    public string PortalNumber { get; } = "";
    public DateTime? PortalDate { get; }
    public string PortalKind { get; } = "";
    public double? PortalTaxable { get; }
    public double? PortalTax { get; }

    /// <summary>The purchase (or "JV ..." voucher) in PelbeVan the portal line was matched to.</summary>
    public string BooksReference { get; } = "";
    /// <summary>The supplier's bill number as entered in PelbeVan.</summary>
    public string BooksNumber { get; } = "";
    public DateTime? BooksDate { get; }
    public double? BooksTaxable { get; }
    public double? BooksTax { get; }

    public double TaxableDiff { get; }
    public double TaxDiff { get; }
    public string Note { get; }
}
