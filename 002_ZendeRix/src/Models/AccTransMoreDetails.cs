using Newtonsoft.Json;
using System.Collections.Generic;

namespace ZendeRix.Models
{
    /// <summary>
    /// The `moredetails` JSON of an account transaction (`acctransaction`): the cost centre, the
    /// cheque and its state, the discount, the bill it settles, and who entered it. Keys this class
    /// does not name are kept as read.
    /// </summary>
    public partial class AccTransMoreDetails
    {
        /// <summary>The cost centre the entry is booked to.</summary>
        public string centres { get; set; } = "";
        public string CheqStatus { get; set; } = "";
        public string chqremark { get; set; } = "";
        public string ChequeNumb { get; set; } = "";
        public string ChequeDate { get; set; } = "";
        /// <summary>The discount given with the receipt or payment (kept as text in the JSON; "" = none).</summary>
        [Newtonsoft.Json.JsonIgnore] public double Disc { get; set; }
        [Newtonsoft.Json.JsonProperty("Disc")]
        private string DiscText
        {
            get => Disc == 0 ? "" : Disc.ToString(System.Globalization.CultureInfo.InvariantCulture);
            set => Disc = ZendeRix.cs.ZendeRixHelper.ToDouble(value ?? "");
        }
        /// <summary>The invoice the payment settles, and its date.</summary>
        public string InvoiceNo { get; set; } = "";
        public string InvoiceDate { get; set; } = "";
        public string Mode { get; set; } = "";
        public string CreditOrDebit { get; set; } = "";
        public string Ref { get; set; } = "";
        public string journalRef { get; set; } = "";
        public string recagent { get; set; } = "";
        public string status { get; set; } = "";
        public string user { get; set; } = "";
        public string descri { get; set; } = "";
        public string ccc { get; set; } = "";
        /// <summary>The reference of the entry in the bank statement (its bank date); "" until reconciled.</summary>
        public string BankDate { get; set; } = "";
        public string BillNo { get; set; } = "";
        public string TrxNumber { get; set; } = "";
        public string Note { get; set; } = "";
        /// <summary>Where the entry came from ("finance" ...), when it was confirmed, and the closing it belongs to.</summary>
        public string from { get; set; } = "";
        public string cnfm { get; set; } = "";
        public string closing { get; set; } = "";
        /// <summary>The document it was converted from or to, and the earlier invoice and mode.</summary>
        public string ConvertTo { get; set; } = "";
        public string ConvertFrom { get; set; } = "";
        public string PrevInv { get; set; } = "";
        public string PrevMode { get; set; } = "";
        /// <summary>The payroll run (moredetails RefNo) the entry was posted for.</summary>
        public int PayRolId { get; set; }
        /// <summary>Foreign currency: the rate, the decimals it rounds to and the market rate.</summary>
        public double ConvertRate { get; set; }
        public int ConvertRound { get; set; } = 2;
        public double ConvertMarket { get; set; }
        public bool DebitBool { get; set; }
        public bool CreditBool { get; set; }
        /// <summary>The invoices a receipt or payment settles.</summary>
        public CreditInvModel creditInvModel { get; set; } = new();
        /// <summary>How the cheque's state changed, oldest first.</summary>
        public List<statusHistory> CheqStatusList { get; set; }
        /// <summary>Who created and changed the voucher.</summary>
        public List<voucherEditHistory> EditHistory { get; set; }

        public void Dispose()
        {
            Values.Clear();
            creditInvModel = new CreditInvModel();
            CheqStatusList = null;
            EditHistory = null;
        }

        [JsonExtensionData]
        public IDictionary<string, Newtonsoft.Json.Linq.JToken> Values { get; set; } = new Dictionary<string, Newtonsoft.Json.Linq.JToken>();

        public AccTransMoreDetails ShallowCopy()
        {
            var copy = (AccTransMoreDetails)MemberwiseClone();
            copy.Values = new Dictionary<string, Newtonsoft.Json.Linq.JToken>(Values);
            copy.creditInvModel = creditInvModel?.ShallowCopy() ?? new CreditInvModel();
            copy.CheqStatusList = CheqStatusList?.ToList();
            copy.EditHistory = EditHistory?.ToList();
            return copy;
        }

        /// <summary>
        /// The documents attached to the voucher/expense: stored file names in the expense
        /// attachments folder (LanFileServer finds the full path again when one is opened).
        /// </summary>
        public List<string> Attachments { get; set; } = new();

        /// <summary>
        /// The name an attachment is shown under: the stored file name without the 8-character
        /// random prefix and underscore it was saved with ("k3J9xQ2a_bill.pdf" shows as "bill.pdf").
        /// A name without such a prefix is shown as it is.
        /// </summary>
        public static string DisplayNameOf(string stored)
        {
            var name = System.IO.Path.GetFileName(stored ?? "");
            return name.Length > 9 && name[8] == '_' ? name.Substring(9) : name;
        }
    }

    /// <summary>The invoices a payment is set against: which are ticked and how much each gets.</summary>
    public class CreditInvModel
    {
        /// <summary>"Sales" or "Purchases".</summary>
        public string type { get; set; } = "";
        public System.Collections.ObjectModel.ObservableCollection<CreditInvoices> Data { get; set; } = new();

        /// <summary>The total paid against the ticked invoices; CalcSum works it out.</summary>
        [JsonIgnore] public double PaidTotal { get; private set; }

        public void CalcSum() => PaidTotal = Data.Where(x => x.chk).Sum(x => x.PaidAmnt);

        public CreditInvModel ShallowCopy()
        {
            var copy = (CreditInvModel)MemberwiseClone();
            copy.Data = new System.Collections.ObjectModel.ObservableCollection<CreditInvoices>(Data.Select(x => x.ShallowCopy()));
            return copy;
        }
    }

    /// <summary>One invoice a payment can settle.</summary>
    public class CreditInvoices
    {
        public string Date { get; set; } = "";
        public string InvoiceNo { get; set; } = "";
        public string BillNo { get; set; } = "";
        public double GTotal { get; set; }
        public double PaidAmnt { get; set; }
        public bool chk { get; set; }
        public CreditInvoices ShallowCopy() => (CreditInvoices)MemberwiseClone();
    }

    /// <summary>A change of a cheque's state: the state, when, by whom, and why.</summary>
    public class statusHistory
    {
        public string CheqStatus { get; set; } = "";
        public DateTime changedate { get; set; } = DateTime.Now;
        public string user { get; set; } = "";
        public string Username { get; set; } = "";
        public string remark { get; set; } = "";
    }

    /// <summary>A creation or edit of a voucher, with what it said at that time.</summary>
    public class voucherEditHistory
    {
        public string Action { get; set; } = "";
        public string user { get; set; } = "";
        public string Username { get; set; } = "";
        public DateTime changedate { get; set; } = DateTime.Now;
        public double Amount { get; set; }
        public string Party { get; set; } = "";
        public string Account { get; set; } = "";
        public string Method { get; set; } = "";
        public string Narration { get; set; } = "";
        public string VoucherNo { get; set; } = "";
    }
}
