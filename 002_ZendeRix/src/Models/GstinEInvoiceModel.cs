/*
 * Defines the request and response shapes for the GST e-invoice and e-way bill services as classes
 * nested in one container, whose static _eInvoiceVM forwards to the shared screen state. An
 * e-invoice is built as a GstinEInvoiceMain tree: its core blocks start as empty instances, while
 * its optional blocks start null and are created only when needed. An e-way bill is an
 * EWayBillMain with its item lines, sent as encrypted text inside EWayBillApiRequest and answered
 * by EWayBillResponse. The authentication classes carry the credentials, the token and the session
 * key that the encrypted exchanges depend on. ShallowCopy and Dispose on several address and
 * export blocks copy them or reset them for reuse.
 */
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>
    /// The documents of India's GST e-invoice (IRP) and e-way bill (NIC) services, with the field
    /// names their JSON uses. Dates are text in dd/MM/yyyy.
    /// </summary>
    public class GstinEInvoiceModel
    {
        /// <summary>The e-invoice screen's shared state (the same instance as EInvoiceVMStatic._EInvoiceVM).</summary>
        public static ZendeRix.VM.EInvoiceVM _eInvoiceVM => ZendeRix.VM.EInvoiceVMStatic._EInvoiceVM;

        #region E-invoice
        /// <summary>One e-invoice as sent to the IRP.</summary>
        public class GstinEInvoiceMain
        {
            /// <summary>
            /// Defaults to "1.1"; nothing here checks it against the rest of the payload.
            /// </summary>
            public string Version { get; set; } = "1.1";
            /// <summary>
            /// TranDtls, DocDtls, both parties, ItemList and ValDtls start as fresh instances, so a
            /// caller can set their fields directly without a null check.
            /// </summary>
            public TransactionDetails TranDtls { get; set; } = new();
            public DocumentDetails DocDtls { get; set; } = new();
            public GstinUserInfo SellerDtls { get; set; } = new();
            public GstinUserInfo BuyerDtls { get; set; } = new();
            /// <summary>
            /// DispDtls and ShipDtls have no initialiser and stay null until a caller assigns them,
            /// as do PayDtls, RefDtls, AddlDocDtls, ExpDtls and EwbDtls below.
            /// </summary>
            public DispatchDetails DispDtls { get; set; }
            public ShippingDetails ShipDtls { get; set; }
            /// <summary>
            /// Each ItemDetails added here is one invoice line; nothing in this class recomputes
            /// ValDtls from the list, so the totals must be filled separately.
            /// </summary>
            public List<ItemDetails> ItemList { get; set; } = new();
            public ValuationDetails ValDtls { get; set; } = new();
            public PaymentDetails PayDtls { get; set; }
            public ReferenceDetails RefDtls { get; set; }
            /// <summary>
            /// A null list rather than an empty one, so a caller must create it before adding a
            /// document.
            /// </summary>
            public List<AdditionalDocumentDetails> AddlDocDtls { get; set; }
            public ExportDetails ExpDtls { get; set; }
            public EWayBillDetails EwbDtls { get; set; }
        }

        /// <summary>Tax scheme, supply type (B2B, SEZWP, EXPWP ...), reverse charge, IGST on intra-state.</summary>
        public class TransactionDetails
        {
            /// <summary>
            /// TaxSch defaults to "GST", and RegRev and IgstOnIntra default to "N"; SupTyp starts
            /// empty and no default is chosen here, so the caller sets it for each invoice.
            /// </summary>
            public string TaxSch { get; set; } = "GST";
            public string SupTyp { get; set; } = "";
            public string RegRev { get; set; } = "N";
            /// <summary>
            /// Unlike the other strings in this block, EcmGstin has no initialiser and stays null
            /// unless set.
            /// </summary>
            public string EcmGstin { get; set; }
            public string IgstOnIntra { get; set; } = "N";
        }

        /// <summary>Document type (INV, CRN, DBN), number (16 characters at most) and date.</summary>
        public class DocumentDetails
        {
            /// <summary>
            /// Typ defaults to "INV"; a credit or debit note sets it to "CRN" or "DBN" instead.
            /// </summary>
            public string Typ { get; set; } = "INV";
            /// <summary>
            /// Nothing here truncates or checks No, so keeping it within 16 characters is up to the
            /// code that fills it.
            /// </summary>
            public string No { get; set; } = "";
            public string Dt { get; set; } = "";
        }

        /// <summary>A party: the seller, or the buyer.</summary>
        public class GstinUserInfo
        {
            /// <summary>
            /// The same class serves for both the seller and the buyer, so a seller's Pos is simply
            /// left empty.
            /// </summary>
            public string Gstin { get; set; } = "";
            public string LglNm { get; set; } = "";
            public string TrdNm { get; set; } = "";
            public string Addr1 { get; set; } = "";
            public string Addr2 { get; set; } = "";
            public string Loc { get; set; } = "";
            /// <summary>Place of supply (state code); buyer only.</summary>
            public string Pos { get; set; } = "";
            /// <summary>
            /// Pin is an int, so an unset pin stays 0 rather than empty text, while the state code
            /// Stcd stays text.
            /// </summary>
            public int Pin { get; set; }
            public string Stcd { get; set; } = "";
            public string Ph { get; set; } = "";
            public string Em { get; set; } = "";
            /// <summary>
            /// The clone shares nothing that can be changed in place, since every field is a string
            /// or an int.
            /// </summary>
            public GstinUserInfo ShallowCopy() => (GstinUserInfo)MemberwiseClone();
        }

        /// <summary>Where the goods are sent from, when not the seller's address.</summary>
        public class DispatchDetails
        {
            /// <summary>
            /// This block is optional and starts null in GstinEInvoiceMain, so it exists only when
            /// a caller creates it.
            /// </summary>
            public string Nm { get; set; } = "";
            public string Addr1 { get; set; } = "";
            public string Addr2 { get; set; } = "";
            public string Loc { get; set; } = "";
            /// <summary>
            /// An int, so an unset dispatch pin is 0.
            /// </summary>
            public int Pin { get; set; }
            public string Stcd { get; set; } = "";
            /// <summary>
            /// A memberwise copy of strings and an int, so editing the copy leaves the original
            /// unchanged.
            /// </summary>
            public DispatchDetails ShallowCopy() => (DispatchDetails)MemberwiseClone();
            /// <summary>
            /// Releases nothing; it resets each field to its initial value ("" and 0), so the same
            /// instance can take the next entry.
            /// </summary>
            public void Dispose() { Nm = ""; Addr1 = ""; Addr2 = ""; Loc = ""; Pin = 0; Stcd = ""; }
        }

        /// <summary>Where the goods are delivered, when not the buyer's address.</summary>
        public class ShippingDetails
        {
            public string Gstin { get; set; } = "";
            public string LglNm { get; set; } = "";
            public string TrdNm { get; set; } = "";
            public string Addr1 { get; set; } = "";
            public string Addr2 { get; set; } = "";
            public string Loc { get; set; } = "";
            /// <summary>
            /// Unlike the other address blocks, Pin is an int? here, so an unset shipping pin is
            /// null rather than 0.
            /// </summary>
            public int? Pin { get; set; }
            public string Stcd { get; set; } = "";
            public ShippingDetails ShallowCopy() => (ShippingDetails)MemberwiseClone();
            /// <summary>
            /// Resets every field to its initial value, Pin to null, so the block can be reused.
            /// </summary>
            public void Dispose() { Gstin = ""; LglNm = ""; TrdNm = ""; Addr1 = ""; Addr2 = ""; Loc = ""; Pin = null; Stcd = ""; }
        }

        /// <summary>One line of the e-invoice.</summary>
        public class ItemDetails
        {
            /// <summary>
            /// The serial number is kept as text, not as a number.
            /// </summary>
            public string SlNo { get; set; } = "";
            public string PrdDesc { get; set; } = "";
            public string IsServc { get; set; } = "N";
            public string HsnCd { get; set; } = "";
            public string Barcde { get; set; } = "";
            /// <summary>
            /// Quantities and amounts are doubles that this class never rounds, so any rounding
            /// happens where they are filled.
            /// </summary>
            public double Qty { get; set; }
            public double FreeQty { get; set; }
            public string Unit { get; set; } = "";
            public double UnitPrice { get; set; }
            public double TotAmt { get; set; }
            public double Discount { get; set; }
            /// <summary>
            /// No field here is derived from another: PreTaxVal, AssAmt and TotItemVal are all set
            /// by the caller, and nothing checks that they agree.
            /// </summary>
            public double PreTaxVal { get; set; }
            public double AssAmt { get; set; }
            /// <summary>
            /// The rate is kept once per line, while the tax amount is split across IgstAmt,
            /// CgstAmt and SgstAmt; choosing the split is left to the caller.
            /// </summary>
            public double GstRt { get; set; }
            public double IgstAmt { get; set; }
            public double CgstAmt { get; set; }
            public double SgstAmt { get; set; }
            public double CesRt { get; set; }
            public double CesAmt { get; set; }
            public double CesNonAdvlAmt { get; set; }
            public double StateCesRt { get; set; }
            public double StateCesAmt { get; set; }
            public double StateCesNonAdvlAmt { get; set; }
            public double OthChrg { get; set; }
            public double TotItemVal { get; set; }
            public string OrdLineRef { get; set; } = "";
            public string OrgCntry { get; set; } = "";
            public string PrdSlNo { get; set; } = "";
            /// <summary>
            /// Null unless a batch is given for the line.
            /// </summary>
            public BatchDetails BchDtls { get; set; }
        }

        /// <summary>The batch of an e-invoice line: its number, expiry and warranty dates.</summary>
        public class BatchDetails
        {
            /// <summary>
            /// The batch name and both dates are text, each defaulting to empty.
            /// </summary>
            public string Nm { get; set; } = "";
            public string ExpDt { get; set; } = "";
            public string WrDt { get; set; } = "";
        }

        /// <summary>The invoice totals.</summary>
        public class ValuationDetails
        {
            /// <summary>
            /// Every total is filled by the caller; none is summed from ItemList here, and
            /// TotInvVal is not checked against the other fields.
            /// </summary>
            public double AssVal { get; set; }
            public double CgstVal { get; set; }
            public double SgstVal { get; set; }
            public double IgstVal { get; set; }
            public double CesVal { get; set; }
            public double StCesVal { get; set; }
            public double Discount { get; set; }
            public double OthChrg { get; set; }
            public double RndOffAmt { get; set; }
            public double TotInvVal { get; set; }
            public double TotInvValFc { get; set; }
        }

        /// <summary>
        /// An optional block (null in GstinEInvoiceMain) naming the payee, the mode of payment and
        /// the amount paid.
        /// </summary>
        public class PaymentDetails
        {
            public string Nm { get; set; } = "";
            public string Mode { get; set; } = "";
            public double PaidAmt { get; set; }
        }

        /// <summary>
        /// An optional block carrying a remark and, when given, the invoice period.
        /// </summary>
        public class ReferenceDetails
        {
            public string InvRm { get; set; } = "";
            /// <summary>
            /// Null unless the invoice covers a period.
            /// </summary>
            public DocumentPeriodDetails DocPerdDtls { get; set; }
        }

        /// <summary>
        /// The period's start and end dates, both kept as text.
        /// </summary>
        public class DocumentPeriodDetails
        {
            public string InvStDt { get; set; } = "";
            public string InvEndDt { get; set; } = "";
        }

        /// <summary>A supporting document; Docs and Info are Base64 text or plain notes.</summary>
        public class AdditionalDocumentDetails
        {
            /// <summary>
            /// Url has no initialiser and stays null, while Docs and Info default to empty text.
            /// </summary>
            public string Url { get; set; }
            public string Docs { get; set; } = "";
            public string Info { get; set; } = "";
        }

        /// <summary>The export block of an e-invoice (shipping bill, port, currency, country).</summary>
        public class ExportDetails
        {
            public string ShipBNo { get; set; } = "";
            public string ShipBDt { get; set; } = "";
            public string Port { get; set; } = "";
            public string RefClm { get; set; } = "";
            public string ForCur { get; set; } = "";
            public string CntCode { get; set; } = "";
            /// <summary>
            /// ExpDuty is the only nullable number in the block, so an unset export duty is null
            /// rather than 0.
            /// </summary>
            public double? ExpDuty { get; set; }
            public string ExpOpt1 { get; set; } = "";
            public string ExpOpt2 { get; set; } = "";
            public string ExpFinalD { get; set; } = "";
            public string ExpGT { get; set; } = "";
            public string ExpIEC { get; set; } = "";
            public string ExpNW { get; set; } = "";
            public string PortLoading { get; set; } = "";
            public string Country { get; set; } = "";
            /// <summary>
            /// A memberwise copy; every field is a string or a double?, so the copy and the
            /// original change independently.
            /// </summary>
            public ExportDetails ShallowCopy() => (ExportDetails)MemberwiseClone();
            /// <summary>
            /// Resets every field to its initial value, with ExpDuty back to null, so the instance
            /// can be reused.
            /// </summary>
            public void Dispose()
            {
                ShipBNo = ""; ShipBDt = ""; Port = ""; RefClm = ""; ForCur = ""; CntCode = ""; ExpDuty = null;
                ExpOpt1 = ""; ExpOpt2 = ""; ExpFinalD = ""; ExpGT = ""; ExpIEC = ""; ExpNW = ""; PortLoading = ""; Country = "";
            }
        }

        /// <summary>The e-way bill part of an e-invoice.</summary>
        public class EWayBillDetails
        {
            public string TransId { get; set; } = "";
            public string TransName { get; set; } = "";
            /// <summary>
            /// Distance is a double here, whereas EWayBillMain.transDistance is text defaulting to
            /// "0", so moving a value between them needs a conversion.
            /// </summary>
            public double Distance { get; set; }
            public string TransDocNo { get; set; } = "";
            public string TransDocDt { get; set; } = "";
            public string VehNo { get; set; } = "";
            public string VehType { get; set; } = "";
            /// <summary>
            /// The transport mode is text here, just as transMode is in EWayBillMain.
            /// </summary>
            public string TransMode { get; set; } = "";
            public string VehTypeMode { get; set; } = "";
            public string Transportation { get; set; } = "";
        }
        #endregion

        #region E-way bill
        /// <summary>An e-way bill as sent to the NIC service.</summary>
        public class EWayBillMain
        {
            /// <summary>
            /// Defaults to supplyType "O", subSupplyType "1" and docType "INV"; a caller overrides
            /// them when the bill is of another kind.
            /// </summary>
            public string supplyType { get; set; } = "O";
            public string subSupplyType { get; set; } = "1";
            public string docType { get; set; } = "INV";
            public string docNo { get; set; } = "";
            public string docDate { get; set; } = "";
            public string fromGstin { get; set; } = "";
            public string fromTrdName { get; set; } = "";
            public string fromAddr1 { get; set; } = "";
            public string fromAddr2 { get; set; } = "";
            public string fromPlace { get; set; } = "";
            /// <summary>
            /// Pincodes and state codes are ints here, whereas GstinUserInfo keeps Stcd as text, so
            /// a state code copied from an e-invoice party must be parsed first.
            /// </summary>
            public int fromPincode { get; set; }
            public int fromStateCode { get; set; }
            /// <summary>
            /// actFromStateCode and actToStateCode are separate from fromStateCode and toStateCode
            /// and stay 0 unless set.
            /// </summary>
            public int actFromStateCode { get; set; }
            public string toGstin { get; set; } = "";
            public string toTrdName { get; set; } = "";
            public string toAddr1 { get; set; } = "";
            public string toAddr2 { get; set; } = "";
            public string toPlace { get; set; } = "";
            public int toPincode { get; set; }
            public int toStateCode { get; set; }
            public int actToStateCode { get; set; }
            /// <summary>
            /// The transporter and transport-document fields default to empty text.
            /// </summary>
            public string transporterId { get; set; } = "";
            public string transporterName { get; set; } = "";
            public string transDocNo { get; set; } = "";
            public string transDocDate { get; set; } = "";
            /// <summary>
            /// transMode "1", transDistance "0" and vehicleType "R" are text defaults, so a
            /// distance of 125 km is stored as "125".
            /// </summary>
            public string transMode { get; set; } = "1";
            public string transDistance { get; set; } = "0";
            public string vehicleNo { get; set; } = "";
            public string vehicleType { get; set; } = "R";
            /// <summary>
            /// The totals are doubles filled by the caller; none is summed from ItemList.
            /// </summary>
            public double totalValue { get; set; }
            public double cgstValue { get; set; }
            public double sgstValue { get; set; }
            public double igstValue { get; set; }
            public double cessValue { get; set; }
            public double otherValue { get; set; }
            public double totInvValue { get; set; }
            /// <summary>
            /// Without this attribute the list would be named ItemList in JSON; it is renamed to
            /// the lower-case form the other property names here already use.
            /// </summary>
            [JsonProperty("itemList")]
            public List<EWayBillItem> ItemList { get; set; } = new();
        }

        /// <summary>
        /// One goods line of the e-way bill; qtyUnit defaults to "NOS", and every other text field
        /// defaults to empty.
        /// </summary>
        public class EWayBillItem
        {
            public string productName { get; set; } = "";
            public string productDesc { get; set; } = "";
            public string hsnCode { get; set; } = "";
            public double quantity { get; set; }
            public string qtyUnit { get; set; } = "NOS";
            public double taxableAmount { get; set; }
            /// <summary>
            /// Rates are stored as given; nothing here checks that both the CGST and SGST rates, or
            /// only the IGST rate, are set.
            /// </summary>
            public double cgstRate { get; set; }
            public double sgstRate { get; set; }
            public double igstRate { get; set; }
            public double cessRate { get; set; }
            public double cessAdvol { get; set; }
        }

        /// <summary>What the service returns for a generated e-way bill.</summary>
        public class EWayBillData
        {
            /// <summary>
            /// A long, so a bill number above int's maximum of 2,147,483,647 still fits.
            /// </summary>
            public long ewayBillNo { get; set; }
            /// <summary>
            /// The bill's date and its validity are kept as text.
            /// </summary>
            public string ewayBillDate { get; set; } = "";
            public string validUpto { get; set; } = "";
            public string alert { get; set; } = "";
        }

        /// <summary>The encrypted request body: the action and the data encrypted with the session key.</summary>
        public class EWayBillApiRequest
        {
            /// <summary>
            /// action names the operation; data holds the encrypted JSON as text.
            /// </summary>
            public string action { get; set; } = "";
            public string data { get; set; } = "";
        }

        /// <summary>
        /// The service's answer: status 1 with data (encrypted with the session key, or with rek
        /// when rek is given), or the error codes.
        /// </summary>
        public class EWayBillResponse
        {
            /// <summary>
            /// Status 1 means success; error and errorDetails have no initialiser and stay null
            /// when the service does not send them.
            /// </summary>
            public int status { get; set; }
            public string data { get; set; } = "";
            /// <summary>
            /// When rek is not empty, data is decrypted with rek rather than with the session key.
            /// </summary>
            public string rek { get; set; } = "";
            public EWayBillError error { get; set; }
            public List<ErrorDetail> errorDetails { get; set; }
        }

        /// <summary>
        /// The same error wrapper is shared by EWayBillResponse and NicEwbAuthResponse.
        /// </summary>
        public class EWayBillError
        {
            public string errorCodes { get; set; } = "";
        }

        /// <summary>The answer to a direct NIC authentication: status "1", the token and the encrypted session key.</summary>
        public class NicEwbAuthResponse
        {
            /// <summary>
            /// Here status is text ("1" on success), but in EWayBillResponse it is an int, so each
            /// response must be compared with the matching type.
            /// </summary>
            public string status { get; set; } = "";
            public string authtoken { get; set; } = "";
            /// <summary>
            /// sek arrives encrypted and must be decrypted before it can decrypt later data.
            /// </summary>
            public string sek { get; set; } = "";
            public EWayBillError error { get; set; }
        }
        #endregion

        #region Authentication and transport
        /// <summary>The credentials sent (encrypted) to get a token.</summary>
        public class Auth
        {
            /// <summary>
            /// The credentials are encrypted before sending; ForceRefreshAccessToken defaults to
            /// false.
            /// </summary>
            public string UserName { get; set; } = "";
            public string Password { get; set; } = "";
            public string AppKey { get; set; } = "";
            public bool ForceRefreshAccessToken { get; set; }
        }

        /// <summary>A request body holding encrypted data.</summary>
        public class RequestPayloadN
        {
            /// <summary>
            /// Data holds the encrypted payload as text.
            /// </summary>
            public string Data { get; set; } = "";
        }

        /// <summary>One HTTP header of a request.</summary>
        public class HeaderParameter
        {
            /// <summary>
            /// A lower-case key and value pair, one for each header added to a request.
            /// </summary>
            public string key { get; set; } = "";
            public string value { get; set; } = "";
        }

        /// <summary>An error or information line from the service.</summary>
        public class ErrorDetail
        {
            /// <summary>
            /// The same type serves for both the error lines and the information lines of
            /// AuthResponse.
            /// </summary>
            public string ErrorCode { get; set; } = "";
            public string ErrorMessage { get; set; } = "";
        }

        /// <summary>The answer to an authentication request.</summary>
        public class AuthResponse
        {
            /// <summary>
            /// ErrorDetails and InfoDtls have no initialiser and stay null when the service sends
            /// neither.
            /// </summary>
            public int Status { get; set; }
            public AuthResponseData Data { get; set; }
            public List<ErrorDetail> ErrorDetails { get; set; }
            public List<ErrorDetail> InfoDtls { get; set; }

            /// <summary>The token, its expiry and the session key (as sent, and decrypted).</summary>
            public class AuthResponseData
            {
                public string ClientId { get; set; } = "";
                public string UserName { get; set; } = "";
                public string AuthToken { get; set; } = "";
                /// <summary>
                /// Sek holds the session key as received, still encrypted.
                /// </summary>
                public string Sek { get; set; } = "";
                /// <summary>
                /// No initialiser, so it stays null until the decrypted session key is stored in
                /// it.
                /// </summary>
                public byte[] SekDecrypted { get; set; }
                /// <summary>
                /// The expiry is text, not a DateTime, so it must be parsed before it can be
                /// compared with the current time.
                /// </summary>
                public string TokenExpiry { get; set; } = "";
            }
        }
        #endregion
    }
}
