using ZendeRix.Models.SalesModel;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ZatcaModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// ZATCA (Saudi e-invoicing) support. This part works out the amounts a bill is reported with,
    /// so that the VAT stored with each sales line is the one the e-invoice carries.
    /// </summary>
    public static partial class ZatcaHelper
    {
        /// <summary>
        /// The bill's amounts as the e-invoice reports them, one entry per line of the bill's Data
        /// (same order): whether the line goes into the e-invoice and its VAT.
        /// Amounts are positive; the caller gives them the line's sign.
        /// </summary>
        public sealed class ZatcaAmounts
        {
            public bool[] Included { get; init; } = Array.Empty<bool>();
            /// <summary>The line's VAT: its net amount (after discount) rounded to 2 places, times the rate, rounded to 2 places.</summary>
            public decimal[] StoredTax { get; init; } = Array.Empty<decimal>();
        }

        /// <summary>
        /// Works out the e-invoice amounts of <paramref name="invoice"/>. A line with no quantity is
        /// not reported. The VAT of a line is taken on its net amount rounded to 2 places and
        /// rounded to 2 places itself (halves away from zero), which is how the e-invoice states it.
        /// </summary>
        public static ZatcaAmounts ComputeZatcaAmounts(InvoiceMainDatas invoice)
        {
            var lines = invoice?.Data?.ToList() ?? new List<InvoiceData>();
            var included = new bool[lines.Count];
            var tax = new decimal[lines.Count];
            for (int i = 0; i < lines.Count; i++)
            {
                var d = lines[i];
                included[i] = d != null && d.qty != 0;
                if (!included[i]) continue;
                decimal net = Math.Round(Math.Abs((decimal)d.TaxableAmt), 2, MidpointRounding.AwayFromZero);
                tax[i] = Math.Round(net * (decimal)d.Tax / 100m, 2, MidpointRounding.AwayFromZero);
            }
            return new ZatcaAmounts
            {
                Included = included,
                StoredTax = tax
            };
        }

        // ZATCA (Saudi e-invoicing) work done on this PC: the certificate signing request (CSR) of this
        // PC's e-invoice unit (EGS) and its key, reading a CSR back, turning a saved sale into its UBL
        // 2.1 XML with hash and signature, and reading a QR code's TLV fields. Sending the CSR or the
        // invoice to the portal is in ZatcaHelper.Portal.cs.
        private const string UblInvoiceNs = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        private const string UblCacNs = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        private const string UblCbcNs = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

        /// <summary>The key of the last CSR made on this PC (held for the session); signs the invoices.</summary>
        private static ECDsa? _csrKey;

        /// <summary>The private key of the last CSR, as PEM ("" before one is made).</summary>
        public static string CsrPrivateKeyPem { get; private set; } = "";

        /// <summary>
        /// Makes a new key pair (secp256k1, as ZATCA asks) and the CSR of this PC's EGS unit from
        /// the shop settings: C=SA, O/OU/CN the shop, the VAT number, the ZATCA code-signing
        /// template and the EGS details in the subject alternative name. Returns the CSR PEM in
        /// Base64 (the form the portal takes); "" when the key cannot be made.
        /// </summary>
        public static Task<string> GenerateCSR()
        {
            var set = SettingsModel._PelbevanSet;
            string vat = (set.TIN ?? "").Trim();
            string org = string.IsNullOrWhiteSpace(set.ShopName) ? "PelbeVan" : set.ShopName.Trim();
            string unit = string.IsNullOrWhiteSpace(set.SubName) ? org : set.SubName.Trim();
            string address = string.Join(", ", new[] { set.address2, set.address3 }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (vat.Length == 0)
                MessageBox2.GetService().ShowN("The VAT number (TIN) is not set; the CSR carries none.", "ZATCA");
            ECDsa key;
            try
            {
                key = ECDsa.Create(ECCurve.CreateFromFriendlyName("secP256k1"));
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE("The secp256k1 key cannot be made on this PC: " + ex.Message, "ZATCA");
                return Task.FromResult("");
            }

            var subject = new X500DistinguishedNameBuilder();
            subject.AddCountryOrRegion("SA");
            subject.AddOrganizationName(org);
            subject.AddOrganizationalUnitName(unit);
            subject.AddCommonName(org);
            var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256);

            // Certificate template name (Microsoft enrollment extension): ZATCA-Code-Signing.
            var template = new AsnWriter(AsnEncodingRules.DER);
            template.WriteCharacterString(UniversalTagNumber.PrintableString, "ZATCA-Code-Signing");
            request.CertificateExtensions.Add(new X509Extension("1.3.6.1.4.1.311.20.2", template.Encode(), false));

            // The EGS unit in the SAN as a directory name: serial (solution|version|unit id), VAT
            // number, invoice types (1100: standard and simplified), address and category.
            var egs = new X500DistinguishedNameBuilder();
            egs.Add("2.5.4.4", "1-PelbeVan|2-" + BuildInfo.Number + "|3-" + Guid.NewGuid(), UniversalTagNumber.UTF8String);
            egs.Add("0.9.2342.19200300.100.1.1", vat, UniversalTagNumber.UTF8String);
            egs.Add("2.5.4.12", "1100", UniversalTagNumber.UTF8String);
            egs.Add("2.5.4.26", address.Length > 0 ? address : org, UniversalTagNumber.UTF8String);
            egs.Add("2.5.4.15", "Retail", UniversalTagNumber.UTF8String);
            var san = new AsnWriter(AsnEncodingRules.DER);
            using (san.PushSequence())
            using (san.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true)))
                san.WriteEncodedValue(egs.Build().RawData);
            request.CertificateExtensions.Add(new X509Extension("2.5.29.17", san.Encode(), false));

            string pem = request.CreateSigningRequestPem();
            _csrKey?.Dispose();
            _csrKey = key;
            CsrPrivateKeyPem = key.ExportECPrivateKeyPem();
            return Task.FromResult(Convert.ToBase64String(Encoding.UTF8.GetBytes(pem)));
        }

        /// <summary>
        /// Reads a CSR (Base64 of the PEM, the PEM itself, or Base64 DER) and shows its subject,
        /// key and extensions; returns that text ("" when it is no CSR).
        /// </summary>
        public static string DecodeCSR(string csr)
        {
            try
            {
                var request = LoadCsr(csr);
                var sb = new StringBuilder();
                sb.AppendLine("Subject: " + request.SubjectName.Name);
                sb.AppendLine("Key: " + request.PublicKey.Oid.FriendlyName + " " + request.PublicKey.EncodedParameters.Format(false));
                foreach (var ext in request.CertificateExtensions)
                    sb.AppendLine((ext.Oid?.FriendlyName ?? ext.Oid?.Value) + ": " + ext.Format(false));
                string text = sb.ToString();
                MessageBox2.GetService().Show(text, "CSR");
                return text;
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
            {
                MessageBox2.GetService().ShowE("Not a CSR: " + ex.Message, "CSR");
                return "";
            }
        }

        private static CertificateRequest LoadCsr(string csr)
        {
            string text = (csr ?? "").Trim();
            if (!text.Contains("BEGIN", StringComparison.Ordinal))
            {
                byte[] raw = Convert.FromBase64String(text);
                string asText = Encoding.UTF8.GetString(raw);
                if (!asText.Contains("BEGIN", StringComparison.Ordinal))
                    return CertificateRequest.LoadSigningRequest(raw, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
                text = asText;
            }
            return CertificateRequest.LoadSigningRequestPem(text, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        }

        /// <summary>
        /// The saved sale <paramref name="invoiceNo"/> as a ZATCA UBL 2.1 invoice (credit note for a
        /// return): new UUID, the previous invoice hash (pelbevan_pref "ZatcaPIH"), seller and
        /// buyer, the lines with the VAT the e-invoice reports (ComputeZatcaAmounts) and the
        /// totals; with the SHA-256 hash of the XML and its signature by the CSR key (none while no
        /// CSR was made in this session). Empty properties when the invoice is not found.
        /// <paramref name="billMode"/> Unknown reads the bill whatever its mode.
        /// </summary>
        public static async Task<ZatcaInvoiceProperties> InvoiceToXml(string invoiceNo, BillMode billMode = BillMode.Unknown)
        {
            var result = new ZatcaInvoiceProperties { InvoiceNo = (invoiceNo ?? "").Trim() };
            if (result.InvoiceNo.Length == 0)
            {
                MessageBox2.GetService().ShowN("Enter the invoice number.", "ZATCA");
                return result;
            }
            var invoice = new InvoiceMainDatas { InvoiceNo = result.InvoiceNo, Table = "sales_items", BillMode = billMode };
            await invoice.LoadInvoice();
            if (invoice.Data == null || invoice.Data.Count == 0)
            {
                MessageBox2.GetService().ShowE("Invoice " + result.InvoiceNo + " not found.", "ZATCA");
                return result;
            }

            var pih = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'ZatcaPIH';", "", false);
            string previousHash = ZendeRixHelper.IsValidJson(pih) ? JsonConvert.DeserializeObject<ZatcaPIH>(pih)?.PrevInvHash ?? "" : "";
            if (previousHash.Length == 0) previousHash = FirstInvoicePih();

            result.UUID = Guid.NewGuid().ToString();
            result.InvoiceXml = BuildUbl(invoice, result.UUID, previousHash);
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(result.InvoiceXml));
            result.InvoiceHash = Convert.ToBase64String(hash);
            if (_csrKey != null)
                result.InvoiceSignature = Convert.ToBase64String(_csrKey.SignHash(hash, DSASignatureFormat.Rfc3279DerSequence));
            return result;
        }

        /// <summary>The previous-invoice hash of the first invoice: Base64 of the hex SHA-256 of "0".</summary>
        private static string FirstInvoicePih() =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("0"))).ToLowerInvariant()));

        private static string BuildUbl(InvoiceMainDatas invoice, string uuid, string previousHash)
        {
            XNamespace ns = UblInvoiceNs, cac = UblCacNs, cbc = UblCbcNs;
            var set = SettingsModel._PelbevanSet;
            var lines = invoice.Data.ToList();
            var amounts = ComputeZatcaAmounts(invoice);
            bool isReturn = invoice.BillMode == BillMode.Return;
            string buyerVat = (invoice.Customerx?.GSTIN ?? "").Trim();
            const string cur = "SAR";
            static string A(decimal v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            XElement Amount(XName name, decimal v) => new XElement(name, new XAttribute("currencyID", cur), A(v));
            XElement TaxScheme() => new XElement(cac + "TaxScheme", new XElement(cbc + "ID", "VAT"));

            var lineElements = new List<XElement>();
            decimal netTotal = 0, taxTotal = 0;
            int n = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                if (!amounts.Included[i]) continue;
                var d = lines[i];
                decimal net = Math.Round(Math.Abs((decimal)d.TaxableAmt), 2, MidpointRounding.AwayFromZero);
                decimal tax = amounts.StoredTax[i];
                decimal qty = Math.Abs((decimal)d.qty);
                netTotal += net; taxTotal += tax;
                lineElements.Add(new XElement(cac + "InvoiceLine",
                    new XElement(cbc + "ID", ++n),
                    new XElement(cbc + "InvoicedQuantity", new XAttribute("unitCode", "PCE"), qty.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    Amount(cbc + "LineExtensionAmount", net),
                    new XElement(cac + "TaxTotal", Amount(cbc + "TaxAmount", tax), Amount(cbc + "RoundingAmount", net + tax)),
                    new XElement(cac + "Item",
                        new XElement(cbc + "Name", d.Name),
                        new XElement(cac + "ClassifiedTaxCategory",
                            new XElement(cbc + "ID", d.Tax > 0 ? "S" : "Z"),
                            new XElement(cbc + "Percent", A((decimal)d.Tax)),
                            TaxScheme())),
                    new XElement(cac + "Price", Amount(cbc + "PriceAmount", qty == 0 ? 0 : Math.Round(net / qty, 2, MidpointRounding.AwayFromZero)))));
            }

            var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                new XElement(ns + "Invoice",
                    new XAttribute(XNamespace.Xmlns + "cac", UblCacNs),
                    new XAttribute(XNamespace.Xmlns + "cbc", UblCbcNs),
                    new XElement(cbc + "ProfileID", "reporting:1.0"),
                    new XElement(cbc + "ID", invoice.InvoiceNo),
                    new XElement(cbc + "UUID", uuid),
                    new XElement(cbc + "IssueDate", invoice.invDate.ToString("yyyy-MM-dd")),
                    new XElement(cbc + "IssueTime", invoice.invDate.ToString("HH:mm:ss")),
                    // 0100000 a standard (B2B) invoice, 0200000 a simplified one (buyer without VAT number).
                    new XElement(cbc + "InvoiceTypeCode", new XAttribute("name", buyerVat.Length > 0 ? "0100000" : "0200000"),
                        (int)(isReturn ? ZatcaInvoiceTypeCode.CreditNote : ZatcaInvoiceTypeCode.TaxInvoice)),
                    new XElement(cbc + "DocumentCurrencyCode", cur),
                    new XElement(cbc + "TaxCurrencyCode", cur),
                    new XElement(cac + "AdditionalDocumentReference",
                        new XElement(cbc + "ID", "PIH"),
                        new XElement(cac + "Attachment",
                            new XElement(cbc + "EmbeddedDocumentBinaryObject", new XAttribute("mimeCode", "text/plain"), previousHash))),
                    new XElement(cac + "AccountingSupplierParty",
                        new XElement(cac + "Party",
                            new XElement(cac + "PostalAddress",
                                new XElement(cbc + "StreetName", set.address2 ?? ""),
                                new XElement(cbc + "CityName", set.address3 ?? ""),
                                new XElement(cac + "Country", new XElement(cbc + "IdentificationCode", "SA"))),
                            new XElement(cac + "PartyTaxScheme", new XElement(cbc + "CompanyID", (set.TIN ?? "").Trim()), TaxScheme()),
                            new XElement(cac + "PartyLegalEntity", new XElement(cbc + "RegistrationName", set.ShopName ?? "")))),
                    new XElement(cac + "AccountingCustomerParty",
                        new XElement(cac + "Party",
                            new XElement(cac + "PostalAddress",
                                new XElement(cbc + "StreetName", invoice.Customerx?.CusAddress ?? ""),
                                new XElement(cbc + "CityName", invoice.Customerx?.CusCity ?? ""),
                                new XElement(cac + "Country", new XElement(cbc + "IdentificationCode", "SA"))),
                            new XElement(cac + "PartyTaxScheme", new XElement(cbc + "CompanyID", buyerVat), TaxScheme()),
                            new XElement(cac + "PartyLegalEntity", new XElement(cbc + "RegistrationName", invoice.Customerx?.cosname ?? "")))),
                    new XElement(cac + "TaxTotal", Amount(cbc + "TaxAmount", taxTotal)),
                    new XElement(cac + "TaxTotal", Amount(cbc + "TaxAmount", taxTotal),
                        new XElement(cac + "TaxSubtotal",
                            Amount(cbc + "TaxableAmount", netTotal),
                            Amount(cbc + "TaxAmount", taxTotal),
                            new XElement(cac + "TaxCategory", new XElement(cbc + "ID", taxTotal > 0 ? "S" : "Z"), TaxScheme()))),
                    new XElement(cac + "LegalMonetaryTotal",
                        Amount(cbc + "LineExtensionAmount", netTotal),
                        Amount(cbc + "TaxExclusiveAmount", netTotal),
                        Amount(cbc + "TaxInclusiveAmount", netTotal + taxTotal),
                        Amount(cbc + "PayableAmount", netTotal + taxTotal)),
                    lineElements));

            var sb = new StringBuilder();
            using (var writer = new Utf8StringWriter(sb))
                doc.Save(writer, SaveOptions.None);
            return sb.ToString();
        }

        private sealed class Utf8StringWriter(StringBuilder sb) : StringWriter(sb)
        {
            public override Encoding Encoding => new UTF8Encoding(false);
        }

        /// <summary>
        /// Reads the TLV fields of a ZATCA QR code given as hex (spaces allowed) or Base64: tag 1
        /// seller, 2 VAT number, 3 time, 4 total, 5 VAT, 6 hash, 7 signature, 8 public key, 9 the
        /// certificate signature. Shows and returns one "tag: value" per line.
        /// </summary>
        public static string FindHexTest(string text)
        {
            byte[] data;
            string t = (text ?? "").Replace(" ", "").Replace("-", "").Trim();
            try
            {
                data = t.Length % 2 == 0 && t.All(Uri.IsHexDigit) ? Convert.FromHexString(t) : Convert.FromBase64String(t);
            }
            catch (FormatException)
            {
                MessageBox2.GetService().ShowE("Neither hex nor Base64.", "QR TLV");
                return "";
            }
            var sb = new StringBuilder();
            int pos = 0;
            while (pos + 2 <= data.Length)
            {
                int tag = data[pos], len = data[pos + 1];
                pos += 2;
                if (pos + len > data.Length) { sb.AppendLine($"{tag}: (truncated, {len} bytes announced)"); break; }
                var value = new ReadOnlySpan<byte>(data, pos, len);
                sb.AppendLine(tag <= 5 ? $"{tag}: {Encoding.UTF8.GetString(value)}" : $"{tag}: {Convert.ToBase64String(value)}");
                pos += len;
            }
            string result = sb.ToString();
            MessageBox2.GetService().Show(result.Length > 0 ? result : "No TLV fields.", "QR TLV");
            return result;
        }
    }
}
