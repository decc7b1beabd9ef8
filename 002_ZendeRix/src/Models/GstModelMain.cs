/*
 * Holds the data shapes for a GST return and fills them from report rows. GstModel is the central
 * type. Its *ToModel methods take row lists that have already been fetched. They group the rows by
 * customer GSTIN, place of supply or document nature, and for invoices and notes they stream item
 * lines from sales_items. Results go both into serializable sections and into observable display
 * collections marked JsonIgnore. Each filler clears or replaces its own targets first, so calling
 * it again rebuilds rather than appends. The Excel and Show classes are flat row shapes, and their
 * ShallowCopy helpers are built on MemberwiseClone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using ZendeRix.cs;
using EinvoiceAuth;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models {

    /// <summary>
    /// Outer container only: its constructor does nothing, and all behaviour lives in the nested
    /// types.
    /// </summary>
    public class GstModelMain {
        public GstModelMain() {

        }

        /// <summary>
        /// Flat row of string columns, each initialised to empty, so an unset value reads as ""
        /// rather than null and no number parsing happens in this type.
        /// </summary>
        public class B2BExcelModel {

            public string GSTIN_UIN_of_Receipient { get; set; } = "";
            public string Reciever_Name { get; set; } = "";
            public string Invoice_Number { get; set; } = "";
            public string Invoice_Date { get; set; } = "";
            public string Invoice_Value { get; set; } = "";
            public string Place_of_Supply { get; set; } = "";
            public string Reverse_Charge { get; set; } = "";
            public string Applicable_Perc_of_Tax_Rate { get; set; } = "";
            public string Invoice_Type { get; set; } = "";
            public string ECommerce_GSTIN { get; set; } = "";
            public string Rate { get; set; } = "";
            public string Taxable_Value { get; set; } = "";
            public string Cess_Amount { get; set; } = "";


            /// <summary>
            /// MemberwiseClone copies every field, and since every field here is an immutable
            /// string, the copy shares nothing that either side could change.
            /// </summary>
            public B2BExcelModel ShallowCopy() {
                return (B2BExcelModel)MemberwiseClone();
            }
        }
        /// <summary>
        /// Same string-only shape as B2BExcelModel without the recipient, place-of-supply,
        /// reverse-charge and invoice-type columns; its ShallowCopy behaves the same way.
        /// </summary>
        public class B2bclExcelModel {

            public string Invoice_Number { get; set; } = "";
            public string Invoice_Date { get; set; } = "";
            public string Invoice_Value { get; set; } = "";
            public string Applicable_Perc_of_Tax_Rate { get; set; } = "";
            public string Rate { get; set; } = "";
            public string Taxable_Value { get; set; } = "";
            public string Cess_Amount { get; set; } = "";
            public string ECommerce_GSTIN { get; set; } = "";

            public B2bclExcelModel ShallowCopy() {
                return (B2bclExcelModel)MemberwiseClone();
            }
        }
        /// <summary>
        /// String-only row keyed by Type and Place_of_Supply instead of an invoice number.
        /// </summary>
        public class B2bcsExcelModel {
            public string Type { get; set; } = "";
            public string Place_of_Supply { get; set; } = "";
            public string Applicable_Perc_of_Tax_Rate { get; set; } = "";
            public string Rate { get; set; } = "";
            public string Taxable_Value { get; set; } = "";
            public string Cess_Amount { get; set; } = "";
            public string ECommerce_GSTIN { get; set; } = "";

            public B2bcsExcelModel ShallowCopy() {
                return (B2bcsExcelModel)MemberwiseClone();
            }
        }
        /// <summary>
        /// Note-based counterpart of B2BExcelModel: Note_Number, Note_Date and Note_Value take the
        /// place of the invoice columns.
        /// </summary>
        public class CdnrsExcelModel {

            public string GSTIN_UIN_of_Receipient { get; set; } = "";
            public string Reciever_Name { get; set; } = "";
            public string Note_Number { get; set; } = "";
            public string Note_Date { get; set; } = "";
            public string Place_of_Supply { get; set; } = "";
            public string Reverse_Charge { get; set; } = "";
            public string Note_Supply_Type { get; set; } = "";
            public string Note_Value { get; set; } = "";
            public string Applicable_Perc_of_Tax_Rate { get; set; } = "";
            public string Rate { get; set; } = "";
            public string Taxable_Value { get; set; } = "";
            public string Cess_Amount { get; set; } = "";

            public CdnrsExcelModel ShallowCopy() {
                return (CdnrsExcelModel)MemberwiseClone();
            }
        }
        /// <summary>
        /// Like CdnrsExcelModel but without recipient GSTIN, name or reverse charge, carrying
        /// UR_Type instead.
        /// </summary>
        public class CdnurExcelModel {
            public string UR_Type { get; set; } = "";
            public string Note_Number { get; set; } = "";
            public string Note_Date { get; set; } = "";
            public string Place_of_Supply { get; set; } = "";
            public string Note_Value { get; set; } = "";
            public string Applicable_Perc_of_Tax_Rate { get; set; } = "";
            public string Rate { get; set; } = "";
            public string Taxable_Value { get; set; } = "";
            public string Cess_Amount { get; set; } = "";

            public CdnurExcelModel ShallowCopy() {
                return (CdnurExcelModel)MemberwiseClone();
            }
        }
        /// <summary>
        /// String-only row with no copy helper, so a caller needing an independent row has to build
        /// a new instance.
        /// </summary>
        public class ExpExcelModel {

            public string Export_Type { get; set; } = "";
            public string Invoice_Number { get; set; } = "";
            public string Invoice_Date { get; set; } = "";
            public string Invoice_Value { get; set; } = "";
            public string Port_Code { get; set; } = "";
            public string Shipping_Bill_Number { get; set; } = "";
            public string Shipping_Bill_Date { get; set; } = "";
            public string Rate { get; set; } = "";
            public string Taxable_Value { get; set; } = "";
            public string Cess_Amount { get; set; } = "";
        }
        public class atExcelModel {

            public string Place_of_Supply { get; set; } = "";
            public string Aplicable_Perc_of_Tax_Rate { get; set; } = "";
            public string Rate { get; set; } = "";
            public string Gross_Advance_Received { get; set; } = "";
            public string Cess_Amount { get; set; } = "";
        }
        public class ExmepExcelModel {
            public string Description { get; set; } = "";
            public string Nil_Rated_Supplies { get; set; } = "";
            public string Exempted { get; set; } = "";
            public string Non_GSTT_Supplies { get; set; } = "";

        }
        /// <summary>
        /// Carries the tax amount split into integrated, central and state columns alongside cess,
        /// all as strings.
        /// </summary>
        public class HsnExcelModel {
            public string HSN { get; set; } = "";
            public string Description { get; set; } = "";
            public string UQC { get; set; } = "";
            public string Total_Quantity { get; set; } = "";
            public string Total_value { get; set; } = "";
            public string Rate { get; set; } = "";
            public string Taxable_Value { get; set; } = "";
            public string Integrated_Tax_Amount { get; set; } = "";
            public string Central_Tax_Amount { get; set; } = "";
            public string State_Tax_Amount { get; set; } = "";
            public string Cess_Amount { get; set; } = "";

            public HsnExcelModel ShallowCopy() {
                return (HsnExcelModel)MemberwiseClone();
            }
        }
        public class docExcelModel {
            public string Nature_of_Document { get; set; } = "";
            public string Sr_No_From { get; set; } = "";
            public string Sr_No_To { get; set; } = "";
            public string Total_Number { get; set; } = "";
            public string Cancelled { get; set; } = "";
        }

        /// <summary>
        /// Flattened display row shared by the b2bS, b2clS, cdnrS and cdnurS collections, with
        /// money and rate already parsed to doubles. The fillers store pos as a display name from
        /// GetPOSName, not as a code. ctin and custName stay empty in rows built by B2clToModel and
        /// CdnurToModel.
        /// </summary>
        public class B2ShowModel {
            public string ctin { get; set; } = "";
            public string custName { get; set; } = "";
            public string inum { get; set; } = "";
            public string idt { get; set; } = "";
            public double val { get; set; }
            public string pos { get; set; } = "";
            public string rchrg { get; set; } = "";
            public string inv_typ { get; set; } = "";
            public double Rate { get; set; }
            public double TaxableAmt { get; set; }
            public double cess { get; set; }


            /// <summary>
            /// All fields are strings or doubles, so the copy shares nothing mutable with the
            /// source.
            /// </summary>
            public B2ShowModel ShallowCopy() {
                return (B2ShowModel)MemberwiseClone();
            }
        }

        /// <summary>
        /// Display row held in reconcileS; identifiers are strings and the two totals are doubles.
        /// </summary>
        public class GstReconcileShowModel {
            public string inum { get; set; } = "";
            public string idt { get; set; } = "";
            public string custName { get; set; } = "";
            public string gstin { get; set; } = "";
            public string supTyp { get; set; } = "";
            public string invoicetype { get; set; } = "";
            public string gstr1Section { get; set; } = "";
            public double lineTotal { get; set; }
            public double invoiceTotal { get; set; }
        }

        /// <summary>
        /// Root of the return. It holds serializable sections plus JsonIgnore display collections,
        /// which the *ToModel methods rebuild together. INotifyPropertyChanged lets a bound view
        /// refresh after B2bToModel and B2clToModel replace their rows. Dispose resets values for
        /// reuse; this type holds no unmanaged handles.
        /// </summary>
        public class GstModel : IDisposable, INotifyPropertyChanged {

            /// <summary>
            /// An empty or whitespace value here means the getter falls back to GstOwn.Gstin().
            /// </summary>
            private string _gstin = "";
            public string gstin {
                get {
                    // A blank stored value falls through to GstOwn.Gstin(). Because of this,
                    // reading gstin after Dispose, which stores "", returns that fallback rather
                    // than an empty string.
                    if (!string.IsNullOrWhiteSpace(_gstin))
                        return _gstin;
                    return GstOwn.Gstin();
                }
                set {
                    // Null is coerced to empty so that the getter's fallback path handles it.
                    _gstin = value ?? "";
                }
            }
            public string fp { get; set; } = "";
            public double gt { get; set; }
            public double cur_gt { get; set; }
            /// <summary>
            /// These defaults are written out unless a caller overwrites them; no method in this
            /// type changes them.
            /// </summary>
            public string version { get; set; } = "GST3.2.4";
            public string hash { get; set; } = "hash";
            /// <summary>
            /// Serialized sections. Each filler clears and rebuilds only its own list.
            /// </summary>
            public List<B2bModel> b2b { get; set; } = new List<B2bModel>();
            public List<B2clModel> b2cl { get; set; } = new List<B2clModel>();
            public List<B2csModel> b2cs { get; set; } = new List<B2csModel>();
            public List<CdnrModel> cdnr { get; set; } = new List<CdnrModel>();
            public List<CdnrModel> cdnur { get; set; } = new List<CdnrModel>();

            /// <summary>
            /// Json.NET calls ShouldSerialize&lt;PropertyName&gt; by convention. An empty section
            /// is therefore left out of the JSON entirely instead of being written as an empty
            /// array.
            /// </summary>
            public bool ShouldSerializeb2b() { return b2b.Any(); }
            public bool ShouldSerializeb2cl() { return b2cl.Any(); }
            public bool ShouldSerializeb2cs() { return b2cs.Any(); }
            public bool ShouldSerializecdnr() { return cdnr.Any(); }
            public bool ShouldSerializecdnur() { return cdnur.Any(); }

            /// <summary>
            /// The ??= getters mean hsn and doc_issue are never null when read; assigning null just
            /// makes the next read create a fresh empty instance. HsnToModel and DocsToModel rely
            /// on this when they touch hsn and doc_issue.doc_det directly.
            /// </summary>
            private HsnModel? _hsn; public HsnModel hsn { get { return _hsn ??= new HsnModel(); } set => _hsn = value; }
            private DocIssueModel? _doc_issue; public DocIssueModel doc_issue { get { return _doc_issue ??= new DocIssueModel(); } set => _doc_issue = value; }

            /// <summary>
            /// Display-only collections, excluded from JSON. They use the same lazy pattern, so
            /// they are never null on read and the ?. calls on them in the fillers always run.
            /// </summary>
            private ObservableCollection<B2ShowModel>? _b2bS; [JsonIgnore] public ObservableCollection<B2ShowModel> b2bS { get { return _b2bS ??= new ObservableCollection<B2ShowModel>(); } set => _b2bS = value; }
            private ObservableCollection<B2ShowModel>? _b2clS; [JsonIgnore] public ObservableCollection<B2ShowModel> b2clS { get { return _b2clS ??= new ObservableCollection<B2ShowModel>(); } set => _b2clS = value; }
            private ObservableCollection<B2ShowModel>? _cdnrS; [JsonIgnore] public ObservableCollection<B2ShowModel> cdnrS { get { return _cdnrS ??= new ObservableCollection<B2ShowModel>(); } set => _cdnrS = value; }
            private ObservableCollection<B2ShowModel>? _cdnurS; [JsonIgnore] public ObservableCollection<B2ShowModel> cdnurS { get { return _cdnurS ??= new ObservableCollection<B2ShowModel>(); } set => _cdnurS = value; }
            private ObservableCollection<DocModel>? _DocsList; [JsonIgnore] public ObservableCollection<DocModel> DocsList { get { return _DocsList ??= new ObservableCollection<DocModel>(); } set => _DocsList = value; }
            private ObservableCollection<GstReconcileShowModel>? _reconcileS; [JsonIgnore] public ObservableCollection<GstReconcileShowModel> reconcileS { get { return _reconcileS ??= new ObservableCollection<GstReconcileShowModel>(); } set => _reconcileS = value; }
            /// <summary>
            /// Display-only totals, excluded from JSON alongside reconcileS.
            /// </summary>
            [JsonIgnore] public double reconcileSalesTaxTotal { get; set; }
            [JsonIgnore] public double reconcileHsnB2cTotal { get; set; }
            [JsonIgnore] public double reconcileMissingTotal { get; set; }

            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling member's name when no argument is given. The
            /// fillers pass nameof(...) explicitly because they announce a collection, not
            /// themselves.
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null) {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Rebuilds b2b and b2bS from B2B rows. Each row becomes one invoice under the customer
            /// keyed by (ctin, custName), with item lines streamed from sales_items grouped by tax
            /// rate. After all rows are processed, every invoice is flattened into display rows.
            /// The queries run one per row, in sequence, each awaited before the next row starts.
            /// </summary>
            public async Task B2bToModel(List<GstB2bRow> rows) {
                // Both targets are cleared first, so a second call replaces the previous result
                // instead of appending to it.
                b2b?.Clear(); b2bS?.Clear();
                foreach (var row in rows) {
                    B2bModel ctin = new B2bModel() {
                        ctin = row.Ctin ?? "",
                        custName = row.CustName ?? ""
                    };
                    // Customers are keyed by GSTIN and name together, so the same GSTIN under two
                    // names gives two B2bModel entries.
                    if (b2b?.Where(x => x.ctin == ctin.ctin && x.custName == ctin.custName).Count() == 0)
                        b2b?.Add(ctin);
                    // One InvModel per input row, so two rows with the same invoice number become
                    // two invoices, each carrying the full set of queried items. pos is derived
                    // from the customer's GSTIN via NormalisePos, not read from the row.
                    InvModel inv = new InvModel() {
                        inv_typ = row.InvTyp ?? "",
                        inum = row.Inum ?? "",
                        idt = row.Idt ?? "",
                        val = ZendeRixHelper.ToDouble(row.GrandTotal ?? ""),
                        pos = GstOwn.NormalisePos(ctin.ctin),
                        rchrg = row.Rchrg ?? "",
                        AppliTax = row.AppliTax ?? "",
                        Rate = ZendeRixHelper.ToDouble(row.Rate ?? ""),
                        TaxableAmt = ZendeRixHelper.ToDouble(row.TaxableAmt ?? ""),
                        cess = ZendeRixHelper.ToDouble(row.Cess ?? "")
                    };
                    // Per invoice, this sums sales_items lines by Vat rate. txval is GTotal minus
                    // TaxAmd. TaxAmd goes wholly to iamt when IGST is set, or half each to camt
                    // and samt when CGST and SGST are set. csamt is the cess percentage of the
                    // discounted line value: Qty 2, Price 50, Disc 10, cess 1 gives ((100 - 10) /
                    // 100) * 1 = 0.9. Disabled bills are excluded, ReportAnd appends the branch
                    // condition, and the row values pass through MEs before being embedded.
                    string Query = "SELECT SUM(`GTotal`-`TaxAmd`) AS 'txval', `Vat` AS 'rt', IF(`IGST` > 0,SUM(`TaxAmd`),0 ) AS 'iamt',  IF(`CGST` > 0,SUM(`TaxAmd`/2),0 ) AS 'camt' , IF(`SGST` > 0,SUM(`TaxAmd`/2),0 ) AS 'samt' , ROUND(SUM(IF(`cess` > 0, (((`Qty`*`Price`)-(((`Qty`*`Price`)/100)*`Disc`))/100) * `cess`, 0)),2) AS 'csamt' FROM sales_items WHERE `InvoiceNo` = '" + PelbeVanDb.MEs(row.Inum ?? "") + "' AND `invoicetype` = '" + PelbeVanDb.MEs(row.Invoicetype ?? "") + "' AND `BillStatus` != 'Disable'" + PelbeVanBranchScope.ReportAnd("`outlet_id`") + " GROUP BY `Vat`;";
                    // Item numbers restart at 1 for each invoice.
                    int itemIdx = 1;
                    await foreach (var itmRow in PelbeVanDb.MySQLStreamAsync(Query, r => new GstItmsRow {
                        Txval = r["txval"] is DBNull ? "" : r["txval"].ToString(),
                        Rt = r["rt"] is DBNull ? "" : r["rt"].ToString(),
                        Iamt = r["iamt"] is DBNull ? "" : r["iamt"].ToString(),
                        Camt = r["camt"] is DBNull ? "" : r["camt"].ToString(),
                        Samt = r["samt"] is DBNull ? "" : r["samt"].ToString(),
                        Csamt = r["csamt"] is DBNull ? "" : r["csamt"].ToString()
                    })) {
                        double iamt = ZendeRixHelper.ToDouble(itmRow.Iamt ?? "");
                        double camt = ZendeRixHelper.ToDouble(itmRow.Camt ?? "");
                        double samt = ZendeRixHelper.ToDouble(itmRow.Samt ?? "");
                        // Supply type is INTER when the query returned any IGST and INTRA
                        // otherwise. SplitTax then redistributes the three amounts for that type
                        // and the invoice's pos, and the split values are what get stored, not the
                        // raw columns. Example: a rate group with GTotal 1180 and TaxAmd 180 under
                        // CGST and SGST yields txval 1000, camt 90, samt 90 and iamt 0, so INTRA
                        // is passed.
                        var tax1 = GstOwn.SplitTax(GstOwn.SupplyType(inv.pos, iamt > 0 ? "INTER" : "INTRA"), iamt, camt, samt);
                        double camt1 = tax1.CGST, iamt1 = tax1.IGST, samt1 = tax1.SGST;
                        inv.itms.Add(new ItmModel {
                            num = itemIdx,
                            itm_det = new ItmDetModel {
                                camt = camt1,
                                iamt = iamt1,
                                csamt = ZendeRixHelper.ToDouble(itmRow.Csamt ?? ""),
                                rt = ZendeRixHelper.ToDouble(itmRow.Rt ?? ""),
                                samt = samt1,
                                txval = ZendeRixHelper.ToDouble(itmRow.Txval ?? "")
                            }
                        }); itemIdx++;
                    }
                    // All is used only as a loop. The lambda always returns true, so every
                    // customer is visited and the invoice is added to each one matching (ctin,
                    // custName). DeepCopy gives the stored invoice its own itms list.
                    b2b?.All(x => {
                        if (x.ctin == ctin.ctin && x.custName == ctin.custName)
                            x.inv?.Add(inv.DeepCopy());
                        return true;
                    });
                }
                // Flattening happens after all rows are in. b2bS is therefore ordered by each
                // customer's first appearance and then by invoice, not strictly by input row.
                foreach (var b2bCust in b2b) {
                    foreach (var inm in b2bCust.inv) {
                        // If items exist, flatten to one row per item
                        if (inm.itms != null && inm.itms.Count > 0) {
                            // One display row per rate group: val repeats the whole invoice total
                            // on every row, while Rate, TaxableAmt and cess come from that item.
                            foreach (var itm in inm.itms) {
                                B2ShowModel itemMs = new B2ShowModel();
                                itemMs.ctin = b2bCust.ctin; itemMs.custName = b2bCust.custName;
                                itemMs.cess = itm.itm_det?.csamt ?? 0;
                                // pos becomes a display name only here; the stored InvModel keeps
                                // the code.
                                itemMs.rchrg = inm.rchrg; itemMs.pos = EinvoiceAuth.GSTINHelper.GetPOSName(inm.pos);
                                itemMs.inum = inm.inum; itemMs.val = inm.val; itemMs.idt = inm.idt;
                                itemMs.inv_typ = inm.inv_typ;
                                itemMs.Rate = itm.itm_det?.rt ?? 0; itemMs.TaxableAmt = itm.itm_det?.txval ?? 0;
                                b2bS?.Add(itemMs.ShallowCopy());
                            }
                        } else {
                            // Fallback: no items, show invoice-level row
                            B2ShowModel m = new B2ShowModel();
                            m.ctin = b2bCust.ctin; m.custName = b2bCust.custName;
                            // This invoice-level fallback uses Rate, TaxableAmt and cess exactly
                            // as they came from the input row.
                            m.cess = inm.cess;
                            m.rchrg = inm.rchrg; m.pos = EinvoiceAuth.GSTINHelper.GetPOSName(inm.pos);
                            m.inum = inm.inum; m.val = inm.val; m.idt = inm.idt;
                            m.inv_typ = inm.inv_typ;
                            m.Rate = inm.Rate; m.TaxableAmt = inm.TaxableAmt;
                            b2bS?.Add(m.ShallowCopy());
                        }
                    }
                }
                // Raised once after the rebuild. Because b2bS is the same ObservableCollection
                // instance, bound views have already received per-item collection events during
                // the loop.
                OnPropertyChanged(nameof(b2bS));
            }
            /// <summary>
            /// Same flow as B2bToModel, with two differences. Invoices are grouped by the
            /// normalised place of supply from the row, not by customer. Display rows are one per
            /// invoice rather than one per item.
            /// </summary>
            public async Task B2clToModel(List<GstB2clRow> rows) {
                b2cl?.Clear(); b2clS?.Clear();
                foreach (var row in rows) {
                    B2clModel ctin = new B2clModel() {
                        pos = GstOwn.NormalisePos(row.Pos ?? "")
                    };
                    // The grouping key is pos alone, so all invoices to one place of supply share
                    // a single B2clModel.
                    if (b2cl?.Where(x => x.pos == ctin.pos).Count() == 0)
                        b2cl.Add(ctin);
                    // inv_typ and pos are not set on these invoices and keep their empty defaults;
                    // the place of supply lives on the parent B2clModel.
                    InvModel inv = new InvModel() {
                        inum = row.Inum ?? "",
                        idt = row.Idt ?? "",
                        val = ZendeRixHelper.ToDouble(row.GrandTotal ?? ""),
                        rchrg = row.Rchrg ?? "",
                        AppliTax = row.AppliTax ?? "",
                        Rate = ZendeRixHelper.ToDouble(row.Rate ?? ""),
                        TaxableAmt = ZendeRixHelper.ToDouble(row.TaxableAmt ?? ""),
                        cess = ZendeRixHelper.ToDouble(row.Cess ?? "")
                    };
                    // Same per-invoice aggregation by Vat as the B2B query, including the Disable
                    // filter and the branch condition.
                    string Query = @"SELECT SUM(`GTotal`-`TaxAmd`) AS 'txval',
     `Vat` AS 'rt',
     IF(`IGST` > 0,SUM(`TaxAmd`),0 ) AS 'iamt',
     IF(`CGST` > 0,SUM(`TaxAmd`/2),0 ) AS 'camt' ,
     IF(`SGST` > 0,SUM(`TaxAmd`/2),0 ) AS 'samt' ,
     ROUND(SUM(IF(`cess` > 0, (((`Qty`*`Price`)-(((`Qty`*`Price`)/100)*`Disc`))/100) * `cess`, 0)),2) AS 'csamt'
     FROM sales_items WHERE `InvoiceNo` = '" + PelbeVanDb.MEs(row.Inum ?? "") + @"' AND `invoicetype` = '" + PelbeVanDb.MEs(row.Invoicetype ?? "") + @"'
     AND `BillStatus` != 'Disable'" + PelbeVanBranchScope.ReportAnd("`outlet_id`") + @" GROUP BY `Vat`;";
                    int itemIdx = 1;
                    await foreach (var itmRow in PelbeVanDb.MySQLStreamAsync(Query, r => new GstItmsRow {
                        Txval = r["txval"] is DBNull ? "" : r["txval"].ToString(),
                        Rt = r["rt"] is DBNull ? "" : r["rt"].ToString(),
                        Iamt = r["iamt"] is DBNull ? "" : r["iamt"].ToString(),
                        Camt = r["camt"] is DBNull ? "" : r["camt"].ToString(),
                        Samt = r["samt"] is DBNull ? "" : r["samt"].ToString(),
                        Csamt = r["csamt"] is DBNull ? "" : r["csamt"].ToString()
                    })) {
                        double iamt = ZendeRixHelper.ToDouble(itmRow.Iamt ?? "");
                        double camt = ZendeRixHelper.ToDouble(itmRow.Camt ?? "");
                        double samt = ZendeRixHelper.ToDouble(itmRow.Samt ?? "");
                        // Supply type uses the group's pos, which equals this row's normalised
                        // pos.
                        var tax2 = GstOwn.SplitTax(GstOwn.SupplyType(ctin.pos, iamt > 0 ? "INTER" : "INTRA"), iamt, camt, samt);
                        double camt1 = tax2.CGST, iamt1 = tax2.IGST, samt1 = tax2.SGST;
                        // txval is rounded to two places here, whereas the B2B path stores it as
                        // parsed.
                        inv.itms.Add(new ItmModel {
                            num = itemIdx,
                            itm_det = new ItmDetModel {
                                camt = camt1,
                                iamt = iamt1,
                                csamt = ZendeRixHelper.ToDouble(itmRow.Csamt ?? ""),
                                rt = ZendeRixHelper.ToDouble(itmRow.Rt ?? ""),
                                samt = samt1,
                                txval = Math.Round(ZendeRixHelper.ToDouble(itmRow.Txval ?? ""), 2)
                            }
                        }); itemIdx++;
                    }
                    // Same All-as-loop pattern: every group is visited, and the invoice lands in
                    // the one whose pos matches.
                    b2cl?.All(x => {
                        if (x.pos == ctin.pos)
                            x.inv.Add(inv.DeepCopy());
                        return true;
                    });
                }
                // b2cl and each group's inv are plain auto-properties that a caller may have set
                // to null; ??= swaps in an empty list before iterating.
                foreach (var inmst in b2cl ??= new List<B2clModel>()) {
                    B2clModel inm = inmst;
                    foreach (var inm1 in inm.inv ??= new List<InvModel>()) {
                        B2ShowModel m = new B2ShowModel();
                        m.cess = inm1.cess;
                        // Rate and TaxableAmt come from the input row. The queried item lines
                        // therefore shape only the serialized b2cl, not b2clS.
                        m.rchrg = inm1.rchrg; m.pos = EinvoiceAuth.GSTINHelper.GetPOSName(inmst.pos);
                        m.inum = inm1.inum; m.val = inm1.val; m.idt = inm1.idt;
                        m.inv_typ = inm1.inv_typ;
                        m.Rate = inm1.Rate; m.TaxableAmt = inm1.TaxableAmt;
                        b2clS?.Add(m.ShallowCopy());
                    }
                }
                OnPropertyChanged(nameof(b2clS));
            }
            /// <summary>
            /// Aggregates B2CS rows into b2cs without any database call. Each row gets a resolved
            /// place of supply and supply type, and SplitTax splits its taxes. Rows sharing pos,
            /// rate, typ and supply type are then summed into one entry. No display collection is
            /// filled; each entry carries its display name in posS instead.
            /// </summary>
            public void B2csToModel(List<GstB2csRow> rows) {
                b2cs?.Clear();
                var aggregated = new List<B2csModel>();

                foreach (var row in rows) {
                    // Place of supply falls back in order: the row's Pos, then one derived from
                    // the row's GSTIN, then the own state from GstOwn.StateCode().
                    string normalizedPos = GstOwn.NormalisePos(row.Pos ?? "");
                    if (string.IsNullOrEmpty(normalizedPos)) normalizedPos = GstOwn.NormalisePos(row.Gstin ?? "");
                    if (string.IsNullOrEmpty(normalizedPos)) normalizedPos = GstOwn.StateCode();

                    // Supply type is resolved from the final pos together with the row's own
                    // SplyTy.
                    string splyTy = GstOwn.SupplyType(normalizedPos, row.SplyTy ?? "");
                    var tax = GstOwn.SplitTax(splyTy,
                        ZendeRixHelper.ToDouble(row.Iamt ?? ""),
                        ZendeRixHelper.ToDouble(row.Camt ?? ""),
                        ZendeRixHelper.ToDouble(row.Samt ?? ""));

                    double compTax = tax.IGST, compCentTax = tax.CGST, compStateTax = tax.SGST;

                    B2csModel inm = new B2csModel() {
                        typ = row.Typ ?? "",
                        pos = normalizedPos,
                        rt = ZendeRixHelper.ToDouble(row.Rt ?? ""),
                        iamt = compTax,
                        camt = compCentTax,
                        samt = compStateTax,
                        txval = ZendeRixHelper.ToDouble(row.TaxableAmt ?? ""),
                        csamt = ZendeRixHelper.ToDouble(row.Csamt ?? ""),
                        sply_ty = splyTy
                    };
                    inm.posS = EinvoiceAuth.GSTINHelper.GetPOSName(inm.pos);

                    // The aggregation key is (pos, rt, typ, sply_ty), with rt compared as an exact
                    // double. The first row for a key becomes the accumulator and is changed in
                    // place. Example: two rows with the same pos, rt 18, typ and sply_ty, with
                    // txval 100.25 and 50.5, give one entry with txval 150.75; a third row at rt
                    // 12 starts a new entry.
                    var existing = aggregated.FirstOrDefault(x => x.pos == inm.pos && x.rt == inm.rt && x.typ == inm.typ && x.sply_ty == inm.sply_ty);
                    if (existing == null) {
                        aggregated.Add(inm);
                    } else {
                        // Each running total is rounded to two places after every addition, not
                        // once at the end.
                        existing.txval = Math.Round(existing.txval + inm.txval, 2);
                        existing.iamt = Math.Round(existing.iamt + inm.iamt, 2);
                        existing.camt = Math.Round(existing.camt + inm.camt, 2);
                        existing.samt = Math.Round(existing.samt + inm.samt, 2);
                        existing.csamt = Math.Round(existing.csamt + inm.csamt, 2);
                    }
                }

                // Copies are added, and posS travels with them even though JSON output ignores it.
                foreach (var agg in aggregated) {
                    b2cs?.Add(agg.ShallowCopy());
                }
            }
            /// <summary>
            /// Builds credit notes per customer keyed by (ctin, custName), as B2bToModel does for
            /// invoices. Here items are one per sales_items line with amounts negated, and cdnrS
            /// gets one row per note.
            /// </summary>
            public async Task CdnrToModel(List<GstCdnrRow> rows) {
                cdnr?.Clear(); cdnrS?.Clear();
                foreach (var row in rows) {
                    CdnrModel ctin = new CdnrModel() {
                        ctin = row.Ctin ?? "",
                        custName = row.CustName ?? ""
                    };
                    // Customers are matched on GSTIN and name together, so one GSTIN under two
                    // names gives two CdnrModel entries.
                    if (cdnr?.Where(x => x.ctin == ctin.ctin && x.custName == ctin.custName).Count() == 0)
                        cdnr.Add(ctin);
                    // ntty is always "C". The note number and date come from the row's Inum and
                    // Idt, and pos is derived from the customer's GSTIN via GetPOS.
                    CreNoteModel inv = new CreNoteModel() {
                        inv_typ = row.InvTyp ?? "",
                        nt_num = row.Inum ?? "",
                        ntty = "C",
                        nt_dt = row.Idt ?? "",
                        val = ZendeRixHelper.ToDouble(row.Val ?? ""),
                        pos = EinvoiceAuth.GSTINHelper.GetPOS(ctin.ctin),
                        rchrg = row.Rchrg ?? "",
                        AppliTax = row.AppliTax ?? "",
                        Rate = ZendeRixHelper.ToDouble(row.Rate ?? ""),
                        TaxableAmt = ZendeRixHelper.ToDouble(row.TaxableAmt ?? ""),
                        cess = ZendeRixHelper.ToDouble(row.Cess ?? "")
                    };
                    // Unlike the invoice queries there is no GROUP BY or SUM, so each sales_items
                    // line becomes its own item, and every amount is multiplied by -1. Example:
                    // GTotal 118 and TaxAmd 18 with CGST and SGST set gives txval -100, camt -9,
                    // samt -9 and iamt 0. csamt is always 0.
                    string Query = @"SELECT (`GTotal`-`TaxAmd`) * -1 AS 'txval',
 `Vat` AS 'rt',
 IF(`IGST` > 0,`TaxAmd` * -1 ,0 ) AS 'iamt',
 IF(`CGST` > 0,round(`TaxAmd` * -1 /2,2),0 ) AS 'camt' ,
 IF(`SGST` > 0,round(`TaxAmd` * -1 /2,2),0 ) AS 'samt' , 
 0 AS 'csamt'
 FROM sales_items WHERE `InvoiceNo` = '" + PelbeVanDb.MEs(row.Inum ?? "") + "' AND `invoicetype` = '" + PelbeVanDb.MEs(row.Invoicetype ?? "") + "'" + PelbeVanBranchScope.ReportAnd("`outlet_id`") + ";";
                    int itemIdx = 1;
                    await foreach (var itmRow in PelbeVanDb.MySQLStreamAsync(Query, r => new GstItmsRow {
                        Txval = r["txval"] is DBNull ? "" : r["txval"].ToString(),
                        Rt = r["rt"] is DBNull ? "" : r["rt"].ToString(),
                        Iamt = r["iamt"] is DBNull ? "" : r["iamt"].ToString(),
                        Camt = r["camt"] is DBNull ? "" : r["camt"].ToString(),
                        Samt = r["samt"] is DBNull ? "" : r["samt"].ToString(),
                        Csamt = r["csamt"] is DBNull ? "" : r["csamt"].ToString()
                    })) {
                        // Query values are stored as returned, with no SplitTax step.
                        inv.itms?.Add(new ItmModel {
                            num = itemIdx,
                            itm_det = new ItmDetModel {
                                camt = ZendeRixHelper.ToDouble(itmRow.Camt ?? ""),
                                iamt = ZendeRixHelper.ToDouble(itmRow.Iamt ?? ""),
                                csamt = ZendeRixHelper.ToDouble(itmRow.Csamt ?? ""),
                                rt = ZendeRixHelper.ToDouble(itmRow.Rt ?? ""),
                                samt = ZendeRixHelper.ToDouble(itmRow.Samt ?? ""),
                                txval = ZendeRixHelper.ToDouble(itmRow.Txval ?? "")
                            }
                        }); itemIdx++;
                    }
                    // CreNoteModel.DeepCopy is a MemberwiseClone, so the stored note shares its
                    // itms list with inv. A fresh inv is built for each row.
                    cdnr?.All(x => {
                        if (x.ctin == ctin.ctin && x.custName == ctin.custName)
                            x.nt?.Add(inv.DeepCopy());
                        return true;
                    });
                }
                foreach (var inmst in cdnr ??= new List<CdnrModel>()) {
                    CdnrModel inm = inmst;
                    foreach (var inm1 in inm.nt ??= new List<CreNoteModel>()) {
                        B2ShowModel m = new B2ShowModel();
                        m.ctin = inmst.ctin; m.custName = inmst.custName;
                        m.cess = inm1.cess;
                        // Display rows use the row-level Rate and TaxableAmt; the negated item
                        // values reach only the serialized cdnr.
                        m.rchrg = inm1.rchrg; m.pos = EinvoiceAuth.GSTINHelper.GetPOSName(inm1.pos);
                        m.inum = inm1.nt_num; m.val = inm1.val; m.idt = inm1.nt_dt;
                        m.inv_typ = inm1.inv_typ;
                        m.Rate = inm1.Rate; m.TaxableAmt = inm1.TaxableAmt;
                        cdnrS?.Add(m.ShallowCopy());
                    }
                }
            }
            /// <summary>
            /// Fills the cdnurS display collection with one row per input row and makes no database
            /// call.
            /// </summary>
            public void CdnurToModel(List<GstCdnurRow> rows) {
                cdnurS?.Clear();
                foreach (var row in rows) {
                    string ownPos = row.Pos ?? "";
                    // A blank place of supply falls back to the state of the own GSTIN held in
                    // PelbevanPref.
                    if (string.IsNullOrEmpty(ownPos)) ownPos = GSTINHelper.GetPOS(PelbevanPref._govRules.gstinInfo.gstin);
                    // inv_typ defaults to "B2CL" only when Typ is null; an empty Typ stays empty.
                    // Cess takes Csamt and uses Cess only when Csamt is null.
                    B2ShowModel inv = new B2ShowModel() {
                        inv_typ = row.Typ ?? "B2CL",
                        inum = row.Inum ?? "",
                        idt = row.Idt ?? "",
                        val = ZendeRixHelper.ToDouble(row.Val ?? ""),
                        pos = GSTINHelper.GetPOSName(ownPos),
                        Rate = ZendeRixHelper.ToDouble(row.Rt ?? ""),
                        TaxableAmt = ZendeRixHelper.ToDouble(row.TaxableAmt ?? ""),
                        cess = ZendeRixHelper.ToDouble((row.Csamt ?? row.Cess) ?? "")
                    };
                    cdnurS?.Add(inv.ShallowCopy());
                }
            }

            /// <summary>
            /// Works in two passes. First, every row becomes a DocModel in DocsList, numbered in
            /// input order. Then rows with a positive total are sorted by nature and renumbered
            /// from 1 within each nature, and each is wrapped in its own DocDetModel in
            /// doc_issue.doc_det.
            /// </summary>
            public void DocsToModel(List<GstDocsRow> rows) {
                // doc_issue is never null because of its lazy getter, so doc_det can be cleared
                // directly.
                DocsList?.Clear(); doc_issue.doc_det.Clear();
                int num = 0;
                foreach (var row in rows) {
                    num += 1;
                    DocModel inv = new DocModel();
                    inv.num = num;
                    // cancel and totnum are parsed as ints; net_issue is their difference,
                    // computed on read.
                    inv.cancel = ZendeRixHelper.ConvertToInt(row.Cancelled ?? "");
                    inv.from = row.MinInvoice ?? "";
                    inv.to = row.MaxInvoice ?? "";
                    inv.NatureDoc = row.NatureDocument ?? "";
                    inv.totnum = ZendeRixHelper.ConvertToInt(row.TotalNumber ?? "");
                    DocsList?.Add(inv.ShallowCopy());
                }
                int from = 0; string natureTemp = "";
                // Rows with totnum of 0 or less are left out of doc_issue but stay in DocsList
                // with their first-pass numbers. This loop works on the DocsList items themselves,
                // so setting num below also renumbers the displayed rows. Example: natures Credit
                // Note, Invoices for outware supply, Credit Note end up numbered 1 and 2 for the
                // credit notes and 1 for the invoice row.
                foreach (var inm in DocsList.Where(x => x.totnum > 0).OrderBy(x => x.NatureDoc)) {
                    // The counter resets whenever the nature changes. This only works because the
                    // sequence is sorted by NatureDoc, which makes equal natures adjacent.
                    if (natureTemp != inm.NatureDoc) { natureTemp = inm.NatureDoc; from = 0; }
                    from += 1;
                    inm.num = from;
                    // One DocDetModel per document row, not per nature: two credit-note rows give
                    // two doc_det entries, both with doc_num 5.
                    DocDetModel docDet = new DocDetModel {
                        doc_num = FindDocType(inm.NatureDoc),
                        doc_typ = inm.NatureDoc
                    };
                    // The copy is taken after renumbering, so it carries the per-nature num.
                    docDet.docs.Add(inm.ShallowCopy());
                    doc_issue.doc_det.Add(docDet.ShallowCopy());
                }
            }
            /// <summary>
            /// Maps the nature text to its numeric document type by exact, case-sensitive match.
            /// Any unrecognised text, including null, falls to the default of 1, the same value as
            /// the first case.
            /// </summary>
            private int FindDocType(string doc_type) {
                int num = 1;
                switch (doc_type) {
                    case "Invoices for outware supply": num = 1; break;
                    case "Invoices for inward supply from unregistered person": num = 2; break;
                    case "Revised Invoice": num = 3; break;
                    case "Debit Note": num = 4; break;
                    case "Credit Note": num = 5; break;
                    case "Receipt Voucher": num = 6; break;
                    case "Payment Voucher": num = 7; break;
                    case "Refund Voucher": num = 8; break;
                    case "Delivery Challan for job work": num = 9; break;
                    case "Delivery Challan for supply on approval": num = 10; break;
                    case "Delivery Challan in case of liquid gas": num = 11; break;
                    case "Delivery Challan in case other than by way of supply (excluding at S no. 9 to 11)": num = 12; break;
                    default: num = 1; break;
                }
                return num;
            }
            /// <summary>
            /// Splits HSN rows into B2B and B2C summaries by SupTyp, which is trimmed and compared
            /// case-insensitively. A blank SupTyp counts as B2C, and any other value is dropped.
            /// Each list numbers its entries from 1 on its own, and both replace hsn's lists
            /// outright rather than merging into them.
            /// </summary>
            public void HsnToModel(List<GstHsnRow> rows) {
                var b2bHsn = new List<HsnSingleModel>();
                var b2cHsn = new List<HsnSingleModel>();
                int b2bIdx = 1, b2cIdx = 1;
                foreach (var row in rows) {
                    var supTyp = (row.SupTyp ?? "").Trim();
                    if (string.Equals(supTyp, "B2B", StringComparison.OrdinalIgnoreCase)) {
                        // qty is rounded to three decimals; the money fields are stored as parsed.
                        b2bHsn.Add(new HsnSingleModel {
                            num = b2bIdx,
                            camt = ZendeRixHelper.ToDouble(row.Camt ?? ""), samt = ZendeRixHelper.ToDouble(row.Samt ?? ""),
                            txval = ZendeRixHelper.ToDouble(row.Txval ?? ""), val = ZendeRixHelper.ToDouble(row.Val ?? ""),
                            csamt = ZendeRixHelper.ToDouble(row.Csamt ?? ""), hsn_sc = row.HsnSc ?? "",
                            user_desc = row.UserDesc ?? "", iamt = ZendeRixHelper.ToDouble(row.Iamt ?? ""),
                            qty = Math.Round(ZendeRixHelper.ToDouble(row.Qty ?? ""), 3),
                            rt = ZendeRixHelper.ToDouble(row.Rt ?? ""), uqc = row.Uqc ?? ""
                        }); b2bIdx++;
                    } else if (string.Equals(supTyp, "B2C", StringComparison.OrdinalIgnoreCase)
                               || string.IsNullOrWhiteSpace(supTyp)) {
                        b2cHsn.Add(new HsnSingleModel {
                            num = b2cIdx,
                            camt = ZendeRixHelper.ToDouble(row.Camt ?? ""), samt = ZendeRixHelper.ToDouble(row.Samt ?? ""),
                            txval = ZendeRixHelper.ToDouble(row.Txval ?? ""), val = ZendeRixHelper.ToDouble(row.Val ?? ""),
                            csamt = ZendeRixHelper.ToDouble(row.Csamt ?? ""), hsn_sc = row.HsnSc ?? "",
                            user_desc = row.UserDesc ?? "", iamt = ZendeRixHelper.ToDouble(row.Iamt ?? ""),
                            qty = Math.Round(ZendeRixHelper.ToDouble(row.Qty ?? ""), 3),
                            rt = ZendeRixHelper.ToDouble(row.Rt ?? ""), uqc = row.Uqc ?? ""
                        }); b2cIdx++;
                    }
                }
                // hsn's lazy getter makes this test always true, and the new lists replace the old
                // ones instead of being appended to.
                if (hsn != null) { hsn.hsn_b2b = b2bHsn; hsn.hsn_b2c = b2cHsn; }
            }
            /// <summary>
            /// Resets the model for reuse. Scalar fields are cleared, the b2b, b2cl and b2cs
            /// sections are emptied, and hsn and doc_issue are disposed, which clears their lists.
            /// Storing "" in gstin makes later reads fall back to GstOwn.Gstin().
            /// </summary>
            public void Dispose() {
                gstin = ""; fp = ""; gt = 0; cur_gt = 0;
                b2b?.Clear(); b2cl?.Clear(); b2cs?.Clear(); hsn?.Dispose();
                doc_issue?.Dispose();
                b2bS?.Clear(); b2clS?.Clear();
            }

            /// <summary>
            /// Per-rate tax line of an invoice or note; Dispose only zeroes the values.
            /// </summary>
            public class ItmDetModel : IDisposable {
                public double txval { get; set; }
                public double rt { get; set; }
                public double camt { get; set; }
                public double samt { get; set; }
                public double iamt { get; set; }
                public double csamt { get; set; }
                public void Dispose() {
                    txval = 0; rt = 0; camt = 0; samt = 0; csamt = 0; iamt = 0;
                }
                public ItmDetModel ShallowCopy() {
                    return (ItmDetModel)MemberwiseClone();
                }
            }
            /// <summary>
            /// ShallowCopy shares the itm_det instance, so copies made by InvModel.DeepCopy still
            /// point at the same ItmDetModel objects.
            /// </summary>
            public class ItmModel : IDisposable {
                public int num { get; set; }
                public ItmDetModel itm_det { get; set; } = new ItmDetModel();
                public void Dispose() {
                    // itm_det is disposed in place, which also zeroes it for every copy that
                    // shares it.
                    num = 0; itm_det.Dispose();
                }
                public ItmModel ShallowCopy() {
                    return (ItmModel)MemberwiseClone();
                }
            }
            public class InvModel : IDisposable {
                public string inum { get; set; } = "";
                public string idt { get; set; } = "";
                public double val { get; set; }
                public string pos { get; set; } = "";
                public string rchrg { get; set; } = "";
                public string inv_typ { get; set; } = "";
                public List<ItmModel> itms { get; set; } = new List<ItmModel>();
                // Local-only (not serialized)
                [JsonIgnore] public string AppliTax { get; set; } = "";
                [JsonIgnore] public double Rate { get; set; }
                [JsonIgnore] public double TaxableAmt { get; set; }
                [JsonIgnore] public double cess { get; set; }
                public void Dispose() {
                    inum = ""; idt = ""; val = 0; pos = ""; rchrg = ""; itms.Clear();
                    AppliTax = ""; inv_typ = ""; Rate = 0; TaxableAmt = 0; cess = 0;
                }
                /// <summary>
                /// Copies the scalars and builds a new itms list of shallow item copies. Adding or
                /// removing items on the copy therefore leaves the source list unchanged.
                /// </summary>
                public InvModel DeepCopy() {
                    var copy = (InvModel)MemberwiseClone();
                    copy.itms = new List<ItmModel>();
                    foreach (var item in itms) { copy.itms.Add(item.ShallowCopy()); }
                    return copy;
                }
            }
            /// <summary>
            /// custName is JsonIgnore, so it only separates customers in memory. Two entries with
            /// the same ctin but different names serialize as two entries with the same ctin.
            /// </summary>
            public class B2bModel : IDisposable {
                public string ctin { get; set; } = "";
                [JsonIgnore] public string custName { get; set; } = "";
                public List<InvModel> inv { get; set; } = new List<InvModel>();
                public void Dispose() {
                    ctin = ""; custName = ""; inv?.Clear();
                }
                /// <summary>
                /// Copies fields only: the copy shares the inv list with the original.
                /// </summary>
                public B2bModel DeepCopy() {
                    return (B2bModel)MemberwiseClone();
                }
            }
            public class B2clModel : IDisposable {
                public string pos { get; set; } = "";
                public List<InvModel> inv { get; set; } = new List<InvModel>();
                public void Dispose() {
                    pos = ""; inv?.Clear();
                }
            }
            /// <summary>
            /// posS holds the display name for pos and is excluded from JSON.
            /// </summary>
            public class B2csModel : IDisposable {
                public string sply_ty { get; set; } = "";
                public string pos { get; set; } = "";
                public string typ { get; set; } = "";
                public double rt { get; set; }
                public double txval { get; set; }
                public double iamt { get; set; }
                public double camt { get; set; }
                public double samt { get; set; }
                public double csamt { get; set; }
                [JsonIgnore] public string posS { get; set; } = "";
                public void Dispose() {
                    rt = 0; sply_ty = ""; pos = ""; typ = ""; txval = 0; camt = 0;
                    samt = 0; csamt = 0; iamt = 0; posS = "";
                }
                public B2csModel ShallowCopy() {
                    return (B2csModel)MemberwiseClone();
                }
            }
            /// <summary>
            /// val is excluded from JSON. desc, declared last, has no JsonIgnore and is serialized
            /// with its empty default unless set.
            /// </summary>
            public class HsnSingleModel : IDisposable {
                public int num { get; set; }
                public string hsn_sc { get; set; } = "";
                public string user_desc { get; set; } = "";
                public string uqc { get; set; } = "";
                public double qty { get; set; }
                public double rt { get; set; }
                public double txval { get; set; }
                public double iamt { get; set; }
                public double camt { get; set; }
                public double samt { get; set; }
                public double csamt { get; set; }
                [JsonIgnore] public double val { get; set; }
                public void Dispose() {
                    num = 0; hsn_sc = ""; user_desc = ""; uqc = "";
                    qty = 0; rt = 0; txval = 0; val = 0;
                    iamt = 0; camt = 0; samt = 0; csamt = 0;
                }
                public HsnSingleModel ShallowCopy() {
                    return (HsnSingleModel)MemberwiseClone();
                }
            
            public string desc { get; set; } = "";
}
            /// <summary>
            /// ShallowCopy rebuilds both lists from copied entries, so the copy can be edited
            /// without touching the original's lists or entries.
            /// </summary>
            public class HsnModel : IDisposable {
                public List<HsnSingleModel> hsn_b2b { get; set; } = new List<HsnSingleModel>();
                public List<HsnSingleModel> hsn_b2c { get; set; } = new List<HsnSingleModel>();
                public void Dispose() {
                    hsn_b2b.Clear(); hsn_b2c.Clear();
                }
                public HsnModel ShallowCopy() {
                    HsnModel copy = (HsnModel)MemberwiseClone();
                    copy.hsn_b2b = new List<HsnSingleModel>();
                    foreach (var item in hsn_b2b) { copy.hsn_b2b.Add(item.ShallowCopy()); }
                    copy.hsn_b2c = new List<HsnSingleModel>();
                    foreach (var item in hsn_b2c) { copy.hsn_b2c.Add(item.ShallowCopy()); }
                    return copy;
                }
            }
            /// <summary>
            /// Observable document-series row. Each setter raises PropertyChanged only when the
            /// value actually changes, except NatureDoc, which raises on every assignment.
            /// </summary>
            public class DocModel : IDisposable, INotifyPropertyChanged {
                private int _num;
                private string _from;
                private string _to;
                private int _totnum;
                private int _cancel;
                private int _netIssue;

                public event PropertyChangedEventHandler PropertyChanged;

                protected virtual void OnPropertyChanged(string propertyName) {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }

                public int num {
                    get => _num;
                    set {
                        if (_num != value) {
                            _num = value;
                            OnPropertyChanged(nameof(num));
                        }
                    }
                }

                public string from {
                    get => _from;
                    set {
                        if (_from != value) {
                            _from = value;
                            OnPropertyChanged(nameof(from));
                        }
                    }
                }

                public string to {
                    get => _to;
                    set {
                        if (_to != value) {
                            _to = value;
                            OnPropertyChanged(nameof(to));
                        }
                    }
                }

                public int totnum {
                    get => _totnum;
                    set {
                        if (_totnum != value) {
                            _totnum = value;
                            OnPropertyChanged(nameof(totnum));
                        }
                    }
                }

                public int cancel {
                    get => _cancel;
                    set {
                        if (_cancel != value) {
                            _cancel = value;
                            OnPropertyChanged(nameof(cancel));
                        }
                    }
                }

                /// <summary>
                /// Display-only and set separately from net_issue, which is always totnum minus
                /// cancel.
                /// </summary>
                [JsonIgnore]
                public int NetIssue {
                    get => _netIssue;
                    set {
                        if (_netIssue != value) {
                            _netIssue = value;
                            OnPropertyChanged(nameof(NetIssue));
                        }
                    }
                }

                /// <summary>
                /// Computed on each read and, having no JsonIgnore, written by Json.NET as a
                /// read-only property. Example: totnum 50 and cancel 2 give 48.
                /// </summary>
                public int net_issue => totnum - cancel;
                private string? _natureDoc;
                [JsonIgnore]
                public string NatureDoc {
                    get => _natureDoc;
                    set {
                        _natureDoc = value;
                        OnPropertyChanged(nameof(NatureDoc));
                    }
                }

                /// <summary>
                /// Resets through the setters, so bound views are notified of each field that
                /// actually changes.
                /// </summary>
                public void Dispose() {
                    num = 0; from = ""; to = ""; totnum = 0;
                    NatureDoc = ""; cancel = 0; NetIssue = 0;
                }
                /// <summary>
                /// The copy starts with the original's PropertyChanged subscribers, because
                /// MemberwiseClone copies the event's delegate field.
                /// </summary>
                public DocModel ShallowCopy() {
                    return (DocModel)MemberwiseClone();
                }
            }
            /// <summary>
            /// Like docExcelModel, but with the two counts typed as int.
            /// </summary>
            public class DocExcelModel {
                public string Nature_of_Document { get; set; } = "";
                public string Sr_No_From { get; set; } = "";
                public string Sr_No_To { get; set; } = "";
                public int Total_Number { get; set; }
                public int Cancelled { get; set; }

                public DocExcelModel ShallowCopy() {
                    return (DocExcelModel)MemberwiseClone();
                }
            }
            /// <summary>
            /// One document-type entry; DocsToModel puts exactly one DocModel in docs. ShallowCopy
            /// shares the docs list with the original.
            /// </summary>
            public class DocDetModel : IDisposable {
                public int doc_num { get; set; }
                public string doc_typ { get; set; } = "";
                public List<DocModel> docs { get; set; } = new List<DocModel>();
                public void Dispose() {
                    doc_num = 0; doc_typ = ""; docs.Clear();
                }
                public DocDetModel ShallowCopy() {
                    return (DocDetModel)MemberwiseClone();
                }
            }
            /// <summary>
            /// ShallowCopy shares doc_det with the original.
            /// </summary>
            public class DocIssueModel : IDisposable {
                public List<DocDetModel> doc_det { get; set; } = new List<DocDetModel>();
                public void Dispose() {
                    doc_det?.Clear();
                }
                public DocIssueModel ShallowCopy() {
                    return (DocIssueModel)MemberwiseClone();
                }
            }
            /// <summary>
            /// Note counterpart of InvModel, with nt_num and nt_dt in place of the invoice number
            /// and date; the JsonIgnore fields hold row-level values for display.
            /// </summary>
            public class CreNoteModel : IDisposable {
                public string ntty { get; set; } = "";
                public string nt_num { get; set; } = "";
                public string nt_dt { get; set; } = "";
                public string pos { get; set; } = "";
                public string rchrg { get; set; } = "";
                public string inv_typ { get; set; } = "";
                public double val { get; set; }
                public List<ItmModel> itms { get; set; } = new List<ItmModel>();
                // Local-only (not serialized)
                [JsonIgnore] public string AppliTax { get; set; } = "";
                [JsonIgnore] public double Rate { get; set; }
                [JsonIgnore] public double TaxableAmt { get; set; }
                [JsonIgnore] public double cess { get; set; }
                public void Dispose() {
                    ntty = ""; nt_num = ""; nt_dt = ""; pos = ""; rchrg = "";
                    inv_typ = ""; val = 0; itms?.Clear(); AppliTax = "";
                    Rate = 0; TaxableAmt = 0; cess = 0;
                }
                /// <summary>
                /// Copies fields only, so itms is shared with the original.
                /// </summary>
                public CreNoteModel DeepCopy() {
                    return (CreNoteModel)MemberwiseClone();
                }
            }
            /// <summary>
            /// custName is JsonIgnore, as in B2bModel, so it separates customers only in memory.
            /// </summary>
            public class CdnrModel : IDisposable {
                public string ctin { get; set; } = "";
                [JsonIgnore] public string custName { get; set; } = "";
                public List<CreNoteModel> nt { get; set; } = new List<CreNoteModel>();
                public void Dispose() {
                    ctin = ""; custName = ""; nt?.Clear();
                }
            }
        }

    }

}
