/*
 * Turns tabulated sales rows into the nested structure of a GST return and into flat rows for
 * on-screen lists. The string-only row classes at the top hold one spreadsheet row each. GstModel
 * is the root object. Each of its ToModel methods takes rows the caller has already fetched,
 * resets the lists it writes and refills them. The asynchronous ones also stream per-invoice lines
 * from the sales_items table to build item entries, and then flatten the grouped result into
 * B2ShowModel collections. JsonIgnore attributes and the ShouldSerialize methods decide which
 * members reach the JSON output, so a display-only field can be added without changing that
 * output.
 */
using Newtonsoft.Json;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EinvoiceAuth;
using ZendeRix.cs;


namespace ZendeRix.Models
{
    /// <summary>
    /// Container only; every model of the return is nested inside it, so outside code names them as
    /// GstModelMain.X or GstModelMain.GstModel.X.
    /// </summary>
    public class GstModelMain
    {
        #region ExcelModel
            /// <summary>
            /// One row of the B2B sheet, kept entirely as text so a cell maps across without
            /// parsing. Empty cells stay "" rather than null because every property defaults to "".
            /// </summary>
            public class B2BExcelModel
            {
                /// <summary>
                /// MemberwiseClone copies every property, and all of them are immutable strings, so
                /// the copy is fully independent of the source.
                /// </summary>
                public B2BExcelModel ShallowCopy()
                {
                    return (B2BExcelModel)this.MemberwiseClone();
                }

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

        }
            /// <summary>
            /// Text-only row shape for the B2CL sheet. It has no recipient GSTIN or name columns,
            /// unlike the B2B row.
            /// </summary>
            public class B2bclExcelModel
            {
                public B2bclExcelModel ShallowCopy()
                {
                    return (B2bclExcelModel)this.MemberwiseClone();
                }

            public string Invoice_Number { get; set; } = "";
            public string Invoice_Date { get; set; } = "";
            public string Invoice_Value { get; set; } = "";
            public string Applicable_Perc_of_Tax_Rate { get; set; } = "";
            public string Rate { get; set; } = "";
            public string Taxable_Value { get; set; } = "";
            public string Cess_Amount { get; set; } = "";
            public string ECommerce_GSTIN { get; set; } = "";

        }
            /// <summary>
            /// Text-only row shape for the B2CS sheet: one line per type, place of supply and rate,
            /// with no invoice number.
            /// </summary>
            public class B2bcsExcelModel
            {
                public B2bcsExcelModel ShallowCopy()
                {
                    return (B2bcsExcelModel)this.MemberwiseClone();
                }

            public string Type { get; set; } = "";
            public string Place_of_Supply { get; set; } = "";
            public string Applicable_Perc_of_Tax_Rate { get; set; } = "";
            public string Rate { get; set; } = "";
            public string Taxable_Value { get; set; } = "";
            public string Cess_Amount { get; set; } = "";
            public string ECommerce_GSTIN { get; set; } = "";

        }
            /// <summary>
            /// Text-only row for registered credit/debit notes. It mirrors the B2B row, with note
            /// number, date, type and value in place of the invoice fields.
            /// </summary>
            public class CdnrsExcelModel
            {
                public CdnrsExcelModel ShallowCopy()
                {
                    return (CdnrsExcelModel)this.MemberwiseClone();
                }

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
        }
            /// <summary>
            /// Text-only row for notes to unregistered recipients. UR_Type takes the place of the
            /// recipient GSTIN and name.
            /// </summary>
            public class CdnurExcelModel
            {
                public CdnurExcelModel ShallowCopy()
                {
                    return (CdnurExcelModel)this.MemberwiseClone();
                }

            public string UR_Type { get; set; } = "";
            public string Note_Number { get; set; } = "";
            public string Note_Date { get; set; } = "";
            public string Place_of_Supply { get; set; } = "";
            public string Note_Value { get; set; } = "";
            public string Applicable_Perc_of_Tax_Rate { get; set; } = "";
            public string Rate { get; set; } = "";
            public string Taxable_Value { get; set; } = "";
            public string Cess_Amount { get; set; } = "";

        }
            /// <summary>
            /// Text-only export row. It has no ShallowCopy, so code that needs a copy must build a
            /// new instance.
            /// </summary>
            public class ExpExcelModel
            {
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
            /// <summary>
            /// Text-only advance-received row. Its rate column is named Aplicable_Perc_of_Tax_Rate,
            /// not Applicable_Perc_of_Tax_Rate as in the other row classes, so code that matches
            /// property names across models must treat it separately.
            /// </summary>
            public class atExcelModel
            {
            public string Place_of_Supply { get; set; } = "";
            public string Aplicable_Perc_of_Tax_Rate { get; set; } = "";
            public string Rate { get; set; } = "";
            public string Gross_Advance_Received { get; set; } = "";
            public string Cess_Amount { get; set; } = "";

        }
            /// <summary>
            /// Text-only row for the nil-rated, exempted and non-GST totals of one description
            /// line.
            /// </summary>
            public class ExmepExcelModel
            {
            public string Description { get; set; } = "";
            public string Nil_Rated_Supplies { get; set; } = "";
            public string Exempted { get; set; } = "";
            public string Non_GSTT_Supplies { get; set; } = "";

        }
            /// <summary>
            /// Text-only HSN summary row. The tax is split into integrated, central and state
            /// amounts plus cess, all still as text.
            /// </summary>
            public class HsnExcelModel
            {
                public HsnExcelModel ShallowCopy()
                {
                    return (HsnExcelModel)this.MemberwiseClone();
                }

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

        }
            /// <summary>
            /// Text-only document-issued row. The counts stay strings here, unlike DocExcelModel
            /// further down, which holds them as ints.
            /// </summary>
            public class docExcelModel
            {
            public string Nature_of_Document { get; set; } = "";
            public string Sr_No_From { get; set; } = "";
            public string Sr_No_To { get; set; } = "";
            public string Total_Number { get; set; } = "";
            public string Cancelled { get; set; } = "";

        }

        #endregion
        #region List models
        /// <summary>
        /// Flat display row shared by b2bS, b2clS, cdnrS and cdnurS: one entry per invoice or note.
        /// Amounts are doubles, already parsed, so a bound grid can sort numerically. For notes,
        /// inum and idt carry the note number and date.
        /// </summary>
        public class B2ShowModel
        {
            public B2ShowModel ShallowCopy()
            {
                return (B2ShowModel)this.MemberwiseClone();
            }
            /// <summary>
            /// ctin and custName are filled only by the B2B and registered-note flattening. B2CL
            /// and unregistered-note rows leave them "".
            /// </summary>
            public string ctin { get; set; } = "";
            public string custName { get; set; } = "";
            public string inum { get; set; } = "";
            public string idt { get; set; } = "";
            public double val { get; set; } = 0;
            public string pos { get; set; } = "";
            public string rchrg { get; set; } = "";
            public string inv_typ { get; set; } = "";
            public double Rate { get; set; } = 0;
            public double TaxableAmt { get; set; } = 0;
            public double cess { get; set; } = 0;

        }
        /// <summary>
        /// Row shape for the reconcileS collection. lineTotal and invoiceTotal are separate fields,
        /// so one invoice can appear with a per-line figure beside its full total.
        /// </summary>
        public class GstReconcileShowModel
        {
            public string inum { get; set; } = "";
            public string idt { get; set; } = "";
            public string custName { get; set; } = "";
            public string gstin { get; set; } = "";
            public string supTyp { get; set; } = "";
            public string invoicetype { get; set; } = "";
            public string gstr1Section { get; set; } = "";
            public double lineTotal { get; set; } = 0;
            public double invoiceTotal { get; set; } = 0;

        }
        #endregion
        /// <summary>
        /// Root of the return document. The public properties without JsonIgnore form the JSON:
        /// gstin, fp, version, hash, b2b, b2cl, b2cs, cdnr, cdnur, hsn and doc_issue. The
        /// JsonIgnore members hold display and working state. IDisposable here only resets values,
        /// so an instance stays usable after Dispose.
        /// </summary>
        public class GstModel : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// With CallerMemberName, a call with no argument from a property setter reports that
            /// property. Every call in this class passes nameof explicitly instead.
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Backing fields for lazily created members. Each getter below uses ??=, so assigning
            /// null is allowed and the next read puts a fresh empty instance in its place.
            /// </summary>
            private HsnModel _hsn;
            private DocIssueModel _doc_issue;
            private ObservableCollection<B2ShowModel> _b2bS;
            private ObservableCollection<B2ShowModel> _b2clS;
            private ObservableCollection<B2ShowModel> _cdnrS;
            private ObservableCollection<B2ShowModel> _cdnurS;
            private ObservableCollection<DocModel> _DocsList;
            private ObservableCollection<GstReconcileShowModel> _reconcileS;

            /// <summary>
            /// Running totals kept out of the JSON. Nothing here computes them; Dispose sets them
            /// back to 0.
            /// </summary>
            [JsonIgnore]
            public double gt { get; set; } = 0;
            [JsonIgnore]
            public double cur_gt { get; set; } = 0;

            /// <summary>
            /// Newtonsoft.Json calls ShouldSerialize plus the property name before writing a
            /// property; returning false leaves it out. So empty section lists are omitted instead
            /// of written as []. b2b must be non-null when serialised, because Any on a null list
            /// throws.
            /// </summary>
            public bool ShouldSerializeb2b()
            {
                return b2b.Any();
            }
            /// <summary>
            /// Same rule for b2cl: omitted from the JSON while it has no pincode groups.
            /// </summary>
            public bool ShouldSerializeb2cl()
            {
                return (b2cl.Any());
            }
            /// <summary>
            /// Same rule for b2cs. hsn and doc_issue have no such method and are written even when
            /// their inner lists are empty.
            /// </summary>
            public bool ShouldSerializeb2cs()
            {
                return (b2cs.Any());
            }
            /// <summary>
            /// Same rule for cdnr, which CdnrToModel fills with one group per recipient.
            /// </summary>
            public bool ShouldSerializecdnr()
            {
                return (cdnr.Any());
            }
            /// <summary>
            /// Same rule for cdnur. CdnurToModel writes only cdnurS, so this list holds whatever
            /// other code assigns to it.
            /// </summary>
            public bool ShouldSerializecdnur()
            {
                return (cdnur.Any());
            }

            public HsnModel hsn
            {
                // Lazily created, so the serializer and HsnToModel always find an object, even
                // after hsn was set to null.
                get => _hsn ??= new HsnModel();
                set => _hsn = value;
            }

            public DocIssueModel doc_issue
            {
                // Same lazy pattern; DocsToModel relies on it before clearing doc_det.
                get => _doc_issue ??= new DocIssueModel();
                set => _doc_issue = value;
            }

            /// <summary>
            /// Display-only collections. ObservableCollection raises change events on every Clear
            /// and Add, so a bound list follows the ToModel methods step by step.
            /// </summary>
            [JsonIgnore]
            public ObservableCollection<B2ShowModel> b2bS
            {
                get => _b2bS ??= new ObservableCollection<B2ShowModel>();
                set => _b2bS = value;
            }

            [JsonIgnore]
            public ObservableCollection<B2ShowModel> b2clS
            {
                get => _b2clS ??= new ObservableCollection<B2ShowModel>();
                set => _b2clS = value;
            }

            [JsonIgnore]
            public ObservableCollection<B2ShowModel> cdnrS
            {
                get => _cdnrS ??= new ObservableCollection<B2ShowModel>();
                set => _cdnrS = value;
            }

            [JsonIgnore]
            public ObservableCollection<B2ShowModel> cdnurS
            {
                get => _cdnurS ??= new ObservableCollection<B2ShowModel>();
                set => _cdnurS = value;
            }

            /// <summary>
            /// Holds every document row in the order DocsToModel reads them, including rows whose
            /// total is zero. Those rows never reach doc_issue.
            /// </summary>
            [JsonIgnore]
            public ObservableCollection<DocModel> DocsList
            {
                get => _DocsList ??= new ObservableCollection<DocModel>();
                set => _DocsList = value;
            }

            /// <summary>
            /// Reconciliation rows and the three totals below are kept out of the JSON. No method
            /// in this class fills them.
            /// </summary>
            [JsonIgnore]
            public ObservableCollection<GstReconcileShowModel> reconcileS
            {
                get => _reconcileS ??= new ObservableCollection<GstReconcileShowModel>();
                set => _reconcileS = value;
            }

            [JsonIgnore]
            public double reconcileSalesTaxTotal { get; set; } = 0;

            [JsonIgnore]
            public double reconcileHsnB2cTotal { get; set; } = 0;

            [JsonIgnore]
            public double reconcileMissingTotal { get; set; } = 0;

            /// <summary>
            /// Read once, when the object is built, from the shared preferences chain. Later
            /// changes to that setting do not reach an existing instance until Dispose reads it
            /// again. A null anywhere in the chain makes construction throw.
            /// </summary>
            public string gstin { get; set; } = PelbevanPref._govRules.gstinInfo.userInfo.Gstin;
            /// <summary>
            /// Return period. None of the ToModel methods set it; it starts as "" and Dispose
            /// clears it.
            /// </summary>
            public string fp { get; set; } = "";
            /// <summary>
            /// Written into the JSON exactly as given. Nothing in this class reads or changes it.
            /// </summary>
            public string version { get; set; } = "GST3.2.2";
            public string hash { get; set; } = "hash";

            /// <summary>
            /// Section lists start empty through target-typed new(). The ShouldSerialize methods
            /// above skip them while they stay empty.
            /// </summary>
            public List<B2bModel> b2b { get; set; } = new();
            public List<B2clModel> b2cl { get; set; } = new();
            public List<B2csModel> b2cs { get; set; } = new();
            public List<CdnrModel> cdnr { get; set; } = new();
            /// <summary>
            /// Declared with the same element type as cdnr, so an unregistered note would be stored
            /// as a CdnrModel with its CreNoteModel list.
            /// </summary>
            public List<CdnrModel> cdnur { get; set; } = new();
            /// <summary>
            /// Builds the B2B section. Rows are grouped by the pair of recipient GSTIN and customer
            /// name, in order of first appearance. Each row becomes one invoice whose items come
            /// from a query on sales_items, one item per tax rate. The invoices are then flattened
            /// into b2bS. Rows are processed one after another, each waiting for its own query.
            /// With an empty list, both lists are left empty and the change event still fires.
            /// </summary>
            public async Task B2bToModel(List<GstB2bRow> rows)
            {
              
                #region table to model class
                // Both lists are cleared first, so calling the method again replaces the earlier
                // result instead of adding to it. b2b itself must not be null, because the
                // flattening loop below iterates it directly.
                b2b?.Clear();
                b2bS?.Clear();
                foreach (var row in rows)
                {
                    // A candidate group is made for every row but added only when no existing
                    // group has the same GSTIN and name. One GSTIN under two spellings of the name
                    // therefore gives two groups. Each check scans the whole list.
                    B2bModel ctin = new B2bModel { ctin = row.Ctin ?? "", custName = row.CustName ?? "" };
                    if (b2b?.Where(x => x.ctin == ctin.ctin && x.custName == ctin.custName).Count() == 0)
                    {
                        b2b.Add(ctin);
                    }
                    // Place of supply comes from the recipient GSTIN through GetPOS, not from the
                    // row. AppliTax, Rate, TaxableAmt and cess are JsonIgnore on InvModel and are
                    // carried only for the display row.
                    InvModel inv = new InvModel
                    {
                        inv_typ = row.InvTyp ?? "",
                        inum = row.Inum ?? "",
                        idt = row.Idt ?? "",
                        val = (row.GrandTotal ?? "").ToDouble(),
                        pos = EinvoiceAuth.GSTINHelper.GetPOS(ctin.ctin),
                        rchrg = row.Rchrg ?? "",

                        AppliTax = row.AppliTax ?? "",
                        Rate = (row.Rate ?? "").ToDouble(),
                        TaxableAmt = (row.TaxableAmt ?? "").ToDouble(),
                        cess = (row.Cess ?? "").ToDouble(),

                    };
                    // Sums the invoice's sales_items lines per Vat rate. txval is GTotal minus
                    // TaxAmd. The tax goes wholly to iamt when IGST is positive, or in halves to
                    // camt and samt. Example: two lines at Vat 18, each GTotal 118 and TaxAmd 18,
                    // with CGST and SGST set, give txval 200, camt 18, samt 18 and iamt 0. Both
                    // values are passed through EscapeString and placed inside quotes.
                    var query = @"SELECT SUM(`GTotal`-`TaxAmd`) AS 'txval', `Vat` AS 'rt', IF(`IGST` > 0,SUM(`TaxAmd`),0 ) AS 'iamt',  IF(`CGST` > 0,SUM(`TaxAmd`/2),0 ) AS 'camt' , IF(`SGST` > 0,SUM(`TaxAmd`/2),0 ) AS 'samt' ,  0 AS 'csamt'  FROM sales_items WHERE `InvoiceNo` = '" + MySqlConnector.MySqlHelper.EscapeString(row.Inum ?? "") + "' AND `invoicetype` = '" + MySqlConnector.MySqlHelper.EscapeString(row.Invoicetype ?? "") + "' GROUP BY `Vat`;";
                    // Item serial numbers start at 1 again for every invoice.
                    int num = 1;
                    // Rows are streamed and mapped one at a time. A DBNull column becomes "", so
                    // the conversion below never receives a DBNull.
                    await foreach (var itmRow in PelbeVanDb.MySQLStreamAsync<GstItmsRow>(query, r => new GstItmsRow
                    {
                        Txval = r["txval"] is DBNull ? "" : r["txval"].ToString(),
                        Rt = r["rt"] is DBNull ? "" : r["rt"].ToString(),
                        Iamt = r["iamt"] is DBNull ? "" : r["iamt"].ToString(),
                        Camt = r["camt"] is DBNull ? "" : r["camt"].ToString(),
                        Samt = r["samt"] is DBNull ? "" : r["samt"].ToString(),
                        Csamt = r["csamt"] is DBNull ? "" : r["csamt"].ToString()
                    }))
                    {
                        // One item per returned rate row. csamt comes from the query's constant 0.
                        inv.itms.Add(new ItmModel
                        {
                            num = num,
                            itm_det = new ItmDetModel
                            {
                                camt = (itmRow.Camt ?? "").ToDouble(),
                                iamt = (itmRow.Iamt ?? "").ToDouble(),
                                csamt = (itmRow.Csamt ?? "").ToDouble(),
                                rt = (itmRow.Rt ?? "").ToDouble(),
                                samt = (itmRow.Samt ?? "").ToDouble(),
                                txval = (itmRow.Txval ?? "").ToDouble()
                            }
                        });
                        num++;
                    }
                    // All is used as a for-each loop: the lambda always returns true, so every
                    // group is visited. Keys are unique after the check above, so exactly one
                    // group receives the invoice. The DeepCopy gives that group its own invoice
                    // object and its own itms list.
                    b2b?.All(x =>
                    {
                        if (x.ctin == ctin.ctin && x.custName == ctin.custName)
                        {
                            x.inv?.Add(inv.DeepCopy());
                        }
                        return true;
                    });

                }
                
                // Flattens the groups into one display row per invoice, group by group, in
                // insertion order. pos is turned from a state code into a name for display only.
                foreach (var item in b2b)
                {
                    foreach (var b2b_inv in item.inv)
                    {
                        var b2bS_new = new B2ShowModel();
                        b2bS_new.ctin = item.ctin;
                        b2bS_new.custName = item.custName;
                        b2bS_new.cess = b2b_inv.cess;
                        b2bS_new.rchrg = b2b_inv.rchrg;
                        b2bS_new.pos = EinvoiceAuth.GSTINHelper.GetPOSName(b2b_inv.pos);
                        b2bS_new.inum = b2b_inv.inum;
                        b2bS_new.val = b2b_inv.val;
                        b2bS_new.idt = b2b_inv.idt;
                        b2bS_new.inv_typ = b2b_inv.inv_typ;
                        b2bS_new.Rate = b2b_inv.Rate;
                        b2bS_new.TaxableAmt = b2b_inv.TaxableAmt;
                        // ShallowCopy of an object made fresh in this iteration; each added row is
                        // a separate instance either way.
                        b2bS?.Add(b2bS_new.ShallowCopy());
                    }
                }
                #endregion
                // Announces the b2bS property itself in addition to the collection's own events,
                // so a binding on the property reads it again.
                OnPropertyChanged(nameof(b2bS));
            }
            /// <summary>
            /// Builds the B2CL section. Rows are grouped by their own place of supply, not by
            /// recipient. Each row becomes one invoice with one item per sales_items line, because
            /// this query has no GROUP BY. The groups are then flattened into b2clS.
            /// </summary>
            public async Task B2clToModel(List<GstB2clRow> rows)
            {
                
                #region table to model class
                b2cl?.Clear(); b2clS?.Clear();
                foreach (var row in rows)
                {
                    // The group key is row.Pos. InvModel.pos is never set in this method and stays
                    // "", so the display row takes its place name from the group.
                    B2clModel ctin = new B2clModel { pos = row.Pos ?? "" };
                    if (b2cl?.Where(x => x.pos == ctin.pos).Count() == 0)
                    {
                        b2cl.Add(ctin);
                    }

                    InvModel inv = new InvModel
                    {
                        inum = row.Inum ?? "",
                        idt = row.Idt ?? "",
                        val = (row.GrandTotal ?? "").ToDouble(),
                        rchrg = row.Rchrg ?? "",
                        AppliTax = row.AppliTax ?? "",
                        Rate = (row.Rate ?? "").ToDouble(),
                        TaxableAmt = (row.TaxableAmt ?? "").ToDouble(),
                        cess = (row.Cess ?? "").ToDouble(),
                    };
                    // One result row per invoice line. camt and samt are rounded to 2 decimals in
                    // SQL, and txval is rounded later in C#. Example: GTotal 1180 and TaxAmd 180
                    // with IGST set give txval 1000, iamt 180 and camt 0. With CGST set and TaxAmd
                    // 180.05, camt is round(90.025, 2).
                    var query = @"SELECT (`GTotal`-`TaxAmd`) AS 'txval',
     `Vat` AS 'rt',
     IF(`IGST` > 0,`TaxAmd`,0 ) AS 'iamt',
     IF(`CGST` > 0,round(`TaxAmd`/2,2),0 ) AS 'camt' ,
     IF(`SGST` > 0,round(`TaxAmd`/2,2),0 ) AS 'samt' , 
     0 AS 'csamt'
     FROM sales_items WHERE `InvoiceNo` = '" + MySqlConnector.MySqlHelper.EscapeString(row.Inum ?? "") + "' AND `invoicetype` = '" + MySqlConnector.MySqlHelper.EscapeString(row.Invoicetype ?? "") + "';";
                    int num = 1;
                    await foreach (var itmRow in PelbeVanDb.MySQLStreamAsync<GstItmsRow>(query, r => new GstItmsRow
                    {
                        Txval = r["txval"] is DBNull ? "" : r["txval"].ToString(),
                        Rt = r["rt"] is DBNull ? "" : r["rt"].ToString(),
                        Iamt = r["iamt"] is DBNull ? "" : r["iamt"].ToString(),
                        Camt = r["camt"] is DBNull ? "" : r["camt"].ToString(),
                        Samt = r["samt"] is DBNull ? "" : r["samt"].ToString(),
                        Csamt = r["csamt"] is DBNull ? "" : r["csamt"].ToString()
                    }))
                    {

                        inv.itms.Add(new ItmModel
                        {
                            num = num,
                            itm_det = new ItmDetModel
                            {
                                camt = (itmRow.Camt ?? "").ToDouble(),
                                iamt = (itmRow.Iamt ?? "").ToDouble(),
                                csamt = (itmRow.Csamt ?? "").ToDouble(),
                                rt = (itmRow.Rt ?? "").ToDouble(),
                                samt = (itmRow.Samt ?? "").ToDouble(),
                                txval = Math.Round((itmRow.Txval ?? "").ToDouble(), 2)
                            }
                        });

                        num++;
                    }
                    // Same for-each use of All. x.inv is used without a null check, so every group
                    // must have a list, which the B2clModel initialiser provides.
                    b2cl?.All(x =>
                    {
                        if (x.pos == ctin.pos)
                        {
                            x.inv.Add(inv.DeepCopy());

                        }
                        return true;
                    });
                }

                // If b2cl is null, it is replaced with an empty list and the loop runs zero times.
                // The same pattern protects each group's inv list.
                foreach (var item in b2cl ?? (b2cl = new List<B2clModel>()))
                {
                    var b2cl_item = item;
                    foreach (var b2cl_inv in b2cl_item.inv ?? (b2cl_item.inv = new List<InvModel>()))
                    {
                        var b2clS_new = new B2ShowModel();
                        b2clS_new.cess = b2cl_inv.cess;
                        b2clS_new.rchrg = b2cl_inv.rchrg;
                        b2clS_new.pos = EinvoiceAuth.GSTINHelper.GetPOSName(item.pos);
                        b2clS_new.inum = b2cl_inv.inum;
                        b2clS_new.val = b2cl_inv.val;
                        b2clS_new.idt = b2cl_inv.idt;
                        // inv_typ is never filled from the row in this method, so the display row
                        // shows the default "".
                        b2clS_new.inv_typ = b2cl_inv.inv_typ;
                        b2clS_new.Rate = b2cl_inv.Rate;
                        b2clS_new.TaxableAmt = b2cl_inv.TaxableAmt;
                        b2clS?.Add(b2clS_new.ShallowCopy());
                    }
                }
               
                #endregion
                // Raises the property change only for b2clS.
                OnPropertyChanged(nameof(b2clS));
            }
            /// <summary>
            /// Builds the B2CS section without any database access: one entry per input row, with
            /// no grouping or summing. Amounts are taken as given in the row. No display collection
            /// is touched; the place name is kept on the entry itself in posS.
            /// </summary>
            public void B2csToModel(List<GstB2csRow> rows)
            {
                #region table to model class
                b2cs?.Clear();
                foreach (var row in rows)
                {
                    // Place of supply is chosen in order: the row's Pos, then the state derived
                    // from the row's GSTIN, then the first two characters of the user's own GSTIN.
                    // A user GSTIN shorter than two characters makes Substring throw.
                    string pos = row.Pos ?? "";
                    if (string.IsNullOrEmpty(pos)) {
                        if (!string.IsNullOrEmpty(row.Gstin ?? ""))
                        {
                            pos = EinvoiceAuth.GSTINHelper.GetPOS(row.Gstin ?? "");
                        }
                    }
                    if (string.IsNullOrEmpty(pos) && !string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Gstin))
                    {
                        pos = PelbevanPref._govRules.gstinInfo.userInfo.Gstin.Substring(0, 2);
                    }
                    B2csModel itm = new B2csModel()
                    {
                        typ = row.Typ ?? "",
                        pos = pos,
                        rt = (row.Rt ?? "").ToDouble(),
                        iamt = (row.Iamt ?? "").ToDouble(),
                        camt = (row.Camt ?? "").ToDouble(),
                        samt = (row.Samt ?? "").ToDouble(),
                        txval = (row.TaxableAmt ?? "").ToDouble(),
                        csamt = (row.Csamt ?? "").ToDouble(),
                        sply_ty = row.SplyTy ?? "",
                        posS = EinvoiceAuth.GSTINHelper.GetPOSName(pos)
                    };
                    // A copy is added, although itm is freshly created and not used again.
                    b2cs?.Add(itm.ShallowCopy());
                }
                #endregion
            }
            /// <summary>
            /// Builds the registered-notes section the same way as B2bToModel: groups keyed by
            /// GSTIN and name, one note per row, items from sales_items. The difference is that the
            /// query negates the amounts. Unlike the B2B and B2CL methods, it raises no
            /// property-change notification when done.
            /// </summary>
            public async Task CdnrToModel(List<GstCdnrRow> rows)
            {
                #region table to model class
                cdnr?.Clear(); cdnrS?.Clear();
                foreach (var row in rows)
                {
                    CdnrModel ctin = new CdnrModel { ctin = row.Ctin ?? "", custName = row.CustName ?? "" };
                    if (cdnr?.Where(x => x.ctin == ctin.ctin && x.custName == ctin.custName).Count() == 0)
                    {
                        cdnr.Add(ctin);
                    }
                    // The note type is fixed to "C" for every row. The note number and date come
                    // from the row's Inum and Idt, and val comes from row.Val, not GrandTotal.
                    CreNoteModel inv = new CreNoteModel
                    {
                        inv_typ = row.InvTyp ?? "",
                        nt_num = row.Inum ?? "",
                        ntty = "C",
                        nt_dt = row.Idt ?? "",
                        val = (row.Val ?? "").ToDouble(),
                        pos = EinvoiceAuth.GSTINHelper.GetPOS(ctin.ctin),
                        rchrg = row.Rchrg ?? "",
                        AppliTax = row.AppliTax ?? "",
                        Rate = (row.Rate ?? "").ToDouble(),
                        TaxableAmt = (row.TaxableAmt ?? "").ToDouble(),
                        cess = (row.Cess ?? "").ToDouble(),
                    };
                    // One item per invoice line, with every amount multiplied by -1. Example: a
                    // stored line with GTotal -1180 and TaxAmd -180 under IGST gives txval 1000
                    // and iamt 180. camt and samt are each rounded half of the negated tax.
                    var query = @"SELECT (`GTotal`-`TaxAmd`) * -1 AS 'txval',
 `Vat` AS 'rt',
 IF(`IGST` > 0,`TaxAmd` * -1 ,0 ) AS 'iamt',
 IF(`CGST` > 0,round(`TaxAmd` * -1 /2,2),0 ) AS 'camt' ,
 IF(`SGST` > 0,round(`TaxAmd` * -1 /2,2),0 ) AS 'samt' , 
 0 AS 'csamt'
 FROM sales_items WHERE `InvoiceNo` = '" + MySqlConnector.MySqlHelper.EscapeString(row.Inum ?? "") + "' AND `invoicetype` = '" + MySqlConnector.MySqlHelper.EscapeString(row.Invoicetype ?? "") + "';";
                    int num = 1;
                    await foreach (var itmRow in PelbeVanDb.MySQLStreamAsync<GstItmsRow>(query, r => new GstItmsRow
                    {
                        Txval = r["txval"] is DBNull ? "" : r["txval"].ToString(),
                        Rt = r["rt"] is DBNull ? "" : r["rt"].ToString(),
                        Iamt = r["iamt"] is DBNull ? "" : r["iamt"].ToString(),
                        Camt = r["camt"] is DBNull ? "" : r["camt"].ToString(),
                        Samt = r["samt"] is DBNull ? "" : r["samt"].ToString(),
                        Csamt = r["csamt"] is DBNull ? "" : r["csamt"].ToString()
                    }))
                    {
                        // itms starts as a list through CreNoteModel's initialiser, so the
                        // null-conditional add goes through unless the list was replaced with
                        // null.
                        inv.itms?.Add(new ItmModel
                        {
                            num = num,
                            itm_det = new ItmDetModel
                            {
                                camt = (itmRow.Camt ?? "").ToDouble(),
                                iamt = (itmRow.Iamt ?? "").ToDouble(),
                                csamt = (itmRow.Csamt ?? "").ToDouble(),
                                rt = (itmRow.Rt ?? "").ToDouble(),
                                samt = (itmRow.Samt ?? "").ToDouble(),
                                txval = (itmRow.Txval ?? "").ToDouble()
                            }
                        });
                        num++;
                    }
                    // Same for-each use of All. CreNoteModel.DeepCopy is a MemberwiseClone, so the
                    // stored note shares its itms list with inv. inv is not used after this point.
                    cdnr?.All(x =>
                    {
                        if (x.ctin == ctin.ctin && x.custName == ctin.custName)
                        {
                            x.nt?.Add(inv.DeepCopy());
                        }
                        return true;
                    });
                }
                // Flattens the notes into cdnrS. A null outer list or a null note list is replaced
                // with an empty one, so the loop then runs zero times.
                foreach (var item in cdnr ?? (cdnr = new List<CdnrModel>()))
                {
                    var cdnr_item = item;
                    foreach (var cdnr_inv in cdnr_item.nt ?? (cdnr_item.nt = new List<CreNoteModel>()))
                    {
                        var cdnrS_new = new B2ShowModel();
                        cdnrS_new.ctin = item.ctin;
                        cdnrS_new.custName = item.custName;
                        cdnrS_new.cess = cdnr_inv.cess;
                        cdnrS_new.rchrg = cdnr_inv.rchrg;

                        cdnrS_new.pos = EinvoiceAuth.GSTINHelper.GetPOSName(cdnr_inv.pos);
                        cdnrS_new.inum = cdnr_inv.nt_num;
                        cdnrS_new.val = cdnr_inv.val;
                        cdnrS_new.idt = cdnr_inv.nt_dt;

                        cdnrS_new.inv_typ = cdnr_inv.inv_typ;
                        cdnrS_new.Rate = cdnr_inv.Rate;
                        cdnrS_new.TaxableAmt = cdnr_inv.TaxableAmt;
                        cdnrS?.Add(cdnrS_new.ShallowCopy());
                    }
                }

                #endregion
            }
            /// <summary>
            /// Fills only cdnurS, one display row per input row, without any database access or
            /// grouping. The cdnur JSON list is not touched.
            /// </summary>
            public void CdnurToModel(List<GstCdnurRow> rows)
            {
                #region table to model class
                cdnurS?.Clear();
                foreach (var row in rows)
                {
                    // When the row has no Pos, the state comes from gstinInfo.gstin. That is a
                    // different member from the userInfo.Gstin used by B2csToModel.
                    string pos = row.Pos ?? "";
                    if (string.IsNullOrEmpty(pos))
                    {
                       pos = EinvoiceAuth.GSTINHelper.GetPOS(PelbevanPref._govRules.gstinInfo.gstin);
                    }
                    // inv_typ falls back to "B2CL" only when Typ is null; an empty Typ stays "".
                    // Cess prefers Csamt and uses Cess only when Csamt is null. Rate is read from
                    // Rt.
                    B2ShowModel itm = new B2ShowModel() 
                    { 
                        inv_typ = row.Typ ?? "B2CL", 
                        inum = row.Inum ?? "", 
                        idt = row.Idt ?? "", 
                        val = (row.Val ?? "").ToDouble(), 
                        pos = EinvoiceAuth.GSTINHelper.GetPOSName(pos),
                        Rate = (row.Rt ?? "").ToDouble(),
                        TaxableAmt = (row.TaxableAmt ?? "").ToDouble(),
                        cess = (row.Csamt ?? row.Cess ?? "").ToDouble() };
                    cdnurS?.Add(itm.ShallowCopy());
                }
                #endregion
            }
            /// <summary>
            /// Two passes. The first copies every row into DocsList, numbered 1 to n in input
            /// order. The second keeps rows whose total is positive, orders them by NatureDoc and
            /// renumbers them from 1 within each nature. Each kept row becomes its own doc_det
            /// entry with a single document. Example: Debit Note 4, Credit Note 2, Debit Note 3,
            /// Credit Note 0 gives entries (5, Credit Note 1), (4, Debit Note 1), (4, Debit Note
            /// 2). The Credit Note with total 0 keeps its first-pass number 4.
            /// </summary>
            public void DocsToModel(List<GstDocsRow> rows)
            {
                DocsList?.Clear();
                // Both outputs are cleared before the loop, so repeated calls do not pile up
                // entries. doc_issue is created on first access.
                doc_issue.doc_det.Clear();
                int num = 0;
                foreach (var row in rows)
                {
                    num++;
                    DocModel d = new DocModel();
                    d.num = num;
                    // Counts are converted with the ConvertToInt extension on the text, with null
                    // treated as "".
                    d.cancel = (row.Cancelled ?? "").ConvertToInt();
                    d.from = row.MinInvoice ?? "";
                    d.to = row.MaxInvoice ?? "";
                    d.NatureDoc = row.NatureDocument ?? "";
                    d.totnum = (row.TotalNumber ?? "").ConvertToInt();
                    // DocsList stores a copy, and the second pass then renumbers those stored
                    // copies in place.
                    DocsList?.Add(d.ShallowCopy());
                }
                int docNum = 0;
                string DocType = "";
                // OrderBy is stable, so rows of the same nature keep their input order. The
                // default string comparer decides which nature comes first.
                foreach (var row in DocsList.Where(x => x.totnum > 0).OrderBy(x => x.NatureDoc))
                {
                    if (DocType != row.NatureDoc)
                    {
                        DocType = row.NatureDoc;
                        docNum = 0;
                    }
                    docNum++;
                    // This writes back into the DocsList element, so the list on screen shows the
                    // per-nature number for kept rows.
                    row.num = docNum;
                    DocDetModel det = new DocDetModel();
                    det.doc_num = FindDocType(row.NatureDoc);
                    det.doc_typ = row.NatureDoc;
                    // The copy is taken after renumbering, so the document in doc_det carries the
                    // per-nature number.
                    det.docs.Add(row.ShallowCopy());
                    doc_issue.doc_det.Add(det.ShallowCopy());
                }
            }
            /// <summary>
            /// Maps a document nature to its number, 1 to 12, by exact case-sensitive match,
            /// including wording such as "outware". Any other text, including null, gets 1, the
            /// same as the first case.
            /// </summary>
            int FindDocType(string doc_type)
            {
                int d_num = 1;
                switch (doc_type)
                {
                    case ("Invoices for outware supply"):
                        d_num = 1;
                        break;
                    case ("Invoices for inward supply from unregistered person"):
                        d_num = 2;
                        break;
                    case ("Revised Invoice"):
                        d_num = 3;
                        break;
                    case ("Debit Note"):
                        d_num = 4;
                        break;
                    case ("Credit Note"):
                        d_num = 5;
                        break;
                    case ("Receipt Voucher"):
                        d_num = 6;
                        break;
                    case ("Payment Voucher"):
                        d_num = 7;
                        break;
                    case ("Refund Voucher"):
                        d_num = 8;
                        break;
                    case ("Delivery Challan for job work"):
                        d_num = 9;
                        break;
                    case ("Delivery Challan for supply on approval"):
                        d_num = 10;
                        break;
                    case ("Delivery Challan in case of liquid gas"):
                        d_num = 11;
                        break;
                    case ("Delivery Challan in case other than by way of supply (excluding at S no. 9 to 11)"):
                        d_num = 12;
                        break;
                    default:
                        d_num = 1;
                        break;
                }
                return d_num;
            }
            /// <summary>
            /// Splits HSN rows into B2B and B2C lists by SupTyp, which is trimmed and compared
            /// ignoring case. "B2B" goes to the first list; "B2C" or a blank value goes to the
            /// second. Any other value, such as "EXP", is dropped. Each list is numbered from 1 on
            /// its own. Both lists are then replaced wholesale. Example: " b2b ", "", "EXP" gives
            /// one B2B entry numbered 1 and one B2C entry numbered 1.
            /// </summary>
            public void HsnToModel(List<GstHsnRow> rows)
            {
                var b2bHsn = new List<HsnSingleModel>();
                var b2cHsn = new List<HsnSingleModel>();
                int b2bNum = 1;
                int b2cNum = 1;
                foreach (var row in rows)
                {
                    var supTyp = (row.SupTyp ?? "").Trim();
                    if (string.Equals(supTyp, "B2B", StringComparison.OrdinalIgnoreCase))
                    {
                        b2bHsn.Add(new HsnSingleModel
                        {
                            num = b2bNum,
                            camt = (row.Camt ?? "").ToDouble(),
                            samt = (row.Samt ?? "").ToDouble(),
                            txval = (row.Txval ?? "").ToDouble(),
                            val = (row.Val ?? "").ToDouble(),
                            csamt = (row.Csamt ?? "").ToDouble(),
                            hsn_sc = row.HsnSc ?? "",
                            desc = row.Desc ?? "",
                            iamt = (row.Iamt ?? "").ToDouble(),
                            qty = Math.Round((row.Qty ?? "").ToDouble(), 3),
                            rt = (row.Rt ?? "").ToDouble(),
                            uqc = row.Uqc ?? ""
                        });
                        b2bNum++;
                    }
                    else if (string.Equals(supTyp, "B2C", StringComparison.OrdinalIgnoreCase) ||
                             string.IsNullOrWhiteSpace(supTyp))
                    {
                        b2cHsn.Add(new HsnSingleModel
                        {
                            num = b2cNum,
                            camt = (row.Camt ?? "").ToDouble(),
                            samt = (row.Samt ?? "").ToDouble(),
                            txval = (row.Txval ?? "").ToDouble(),
                            val = (row.Val ?? "").ToDouble(),
                            csamt = (row.Csamt ?? "").ToDouble(),
                            hsn_sc = row.HsnSc ?? "",
                            desc = row.Desc ?? "",
                            iamt = (row.Iamt ?? "").ToDouble(),
                            qty = Math.Round((row.Qty ?? "").ToDouble(), 3),
                            rt = (row.Rt ?? "").ToDouble(),
                            uqc = row.Uqc ?? ""
                        });
                        b2cNum++;
                    }
                }

                // The lazy getter creates hsn when needed, so this assignment is reached whenever
                // the method completes.
                if (hsn != null)
                {
                    hsn.hsn_b2b = b2bHsn;
                    hsn.hsn_b2c = b2cHsn;
                }
            }

            /// <summary>
            /// Resets the header and clears b2b, b2cl, b2cs, b2bS and b2clS; hsn and doc_issue
            /// clear their own lists. cdnr, cdnur, cdnrS, cdnurS, DocsList and the reconcile
            /// members are left as they are. gstin is read again from preferences, so a changed
            /// user GSTIN is picked up here.
            /// </summary>
            public void Dispose()
            {
                gstin = PelbevanPref._govRules.gstinInfo.userInfo.Gstin;
                fp = "";
                gt = 0;
                cur_gt = 0;
                b2b?.Clear();
                b2cl?.Clear();
                b2cs?.Clear();
                hsn?.Dispose();
                doc_issue?.Dispose();
                b2bS?.Clear();
                b2clS?.Clear();
            }
        #region SubModel
        /// <summary>
        /// Amounts of one item at one rate. These property names are the JSON field names, so
        /// renaming one changes the output.
        /// </summary>
        public class ItmDetModel : IDisposable
        {
            public double txval { get; set; } = 0;
            public double rt { get; set; } = 0;
            public double camt { get; set; } = 0;
            public double samt { get; set; } = 0;
            public double iamt { get; set; } = 0;
            public double csamt { get; set; } = 0;
            public void Dispose()
            {
                txval = 0;
                rt = 0;
                camt = 0;
                samt = 0;
                csamt = 0;
                iamt = 0;
            }
            public ItmDetModel ShallowCopy()
            {
                return (ItmDetModel)this.MemberwiseClone();
            }
        }
        /// <summary>
        /// One numbered item. ShallowCopy shares itm_det with the source, so changing an amount on
        /// the copy also changes the original.
        /// </summary>
        public class ItmModel : IDisposable
        {
            public int num { get; set; }
            public ItmDetModel itm_det { get; set; } = new ItmDetModel();

            public void Dispose()
            {
                num = 0;
                itm_det.Dispose();
            }
            public ItmModel ShallowCopy()
            {
                return (ItmModel)this.MemberwiseClone();
            }
        }
        /// <summary>
        /// One invoice with its items. The JsonIgnore members carry row-level figures for the
        /// display rows only.
        /// </summary>
        public class InvModel : IDisposable
        {
            public string inum { get; set; } = "";
            public string idt { get; set; } = "";
            public double val { get; set; } = 0;
            public string pos { get; set; } = "";
            public string rchrg { get; set; } = "";
            public string inv_typ { get; set; } = "";
            public List<ItmModel> itms { get; set; } = new List<ItmModel>();
            [JsonIgnore]
            public string AppliTax { get; set; } = "";
            [JsonIgnore]
            public double Rate { get; set; } = 0;
            [JsonIgnore]
            public double TaxableAmt { get; set; } = 0;
            [JsonIgnore]
            public double cess { get; set; } = 0;

            public void Dispose()
            {
                inum = "";
                idt = "";
                val = 0;
                pos = "";
                rchrg = "";
                itms.Clear();
                AppliTax = "";
                inv_typ = "";
                Rate = 0;
                TaxableAmt = 0;
                cess = 0;
            }
            /// <summary>
            /// Creates a new itms list of ItmModel copies, but each copy still points to the
            /// original ItmDetModel. The lists are separate while the amount objects are shared.
            /// </summary>
            public InvModel DeepCopy()
            {

                var clone = (InvModel)this.MemberwiseClone();
                clone.itms = new List<ItmModel>();
                foreach (var item in this.itms)
                {
                    clone.itms.Add(item.ShallowCopy());
                }
                return clone;
            }
        }
        /// <summary>
        /// Recipient group. custName is JsonIgnore and serves only as part of the grouping key and
        /// for display. DeepCopy is a MemberwiseClone, so the copy shares the inv list.
        /// </summary>
        public class B2bModel : IDisposable
        {
            public string ctin { get; set; } = "";
            [JsonIgnore]
            public string custName { get; set; } = "";
            public List<InvModel> inv { get; set; } = new List<InvModel>();

            public void Dispose()
            {
                ctin = "";
                custName = "";
                inv?.Clear();
            }
            public B2bModel DeepCopy()
            {
                return (B2bModel)this.MemberwiseClone();
            }


        }
        /// <summary>
        /// Group of large B2C invoices for one place of supply. Dispose clears the invoices but
        /// does not dispose them.
        /// </summary>
        public class B2clModel : IDisposable
        {
            public string pos { get; set; } = "";
            public List<InvModel> inv { get; set; } = new List<InvModel>();

            public void Dispose()
            {
                pos = "";
                inv?.Clear();
            }
        }
        /// <summary>
        /// One B2CS line. posS is JsonIgnore and holds the place name shown to the user, while pos
        /// holds the code that is written to the JSON.
        /// </summary>
        public class B2csModel : IDisposable
        {
            public string sply_ty { get; set; } = "";
            public double rt { get; set; } = 0;
            public string pos { get; set; } = "";
            public string typ { get; set; } = "";
            public double txval { get; set; } = 0;
            public double iamt { get; set; } = 0;
            public double camt { get; set; } = 0;
            public double samt { get; set; } = 0;
            public double csamt { get; set; } = 0;
            [JsonIgnore]
            public string posS { get; set; } = "";
            public void Dispose()
            {
                rt = 0;
                sply_ty = "";
                pos = "";
                typ = "";
                txval = 0;
                camt = 0;
                samt = 0;
                csamt = 0;
                iamt = 0;
                posS = "";
            }
            public B2csModel ShallowCopy()
            {
                return (B2csModel)this.MemberwiseClone();
            }
        }
        /// <summary>
        /// One HSN summary line. val is JsonIgnore, so the total value is kept for display but is
        /// not written to the JSON.
        /// </summary>
        public class HsnSingleModel : IDisposable
        {
            public int num { get; set; }
            public string hsn_sc { get; set; } = "";
            public string desc { get; set; } = "";
            public string uqc { get; set; } = "";
            public double qty { get; set; } = 0;
            public double rt { get; set; } = 0;
            public double txval { get; set; } = 0;
            public double iamt { get; set; } = 0;
            public double camt { get; set; } = 0;
            public double samt { get; set; } = 0;
            public double csamt { get; set; } = 0;
            [JsonIgnore]
            public double val { get; set; } = 0;
            public void Dispose()
            {
                num = 0;
                hsn_sc = "";
                desc = "";
                uqc = "";
                qty = 0;
                rt = 0;
                txval = 0;
                val = 0;
                iamt = 0;
                camt = 0;
                samt = 0;
                csamt = 0;
            }
            public HsnSingleModel ShallowCopy()
            {
                return (HsnSingleModel)this.MemberwiseClone();
            }
        }
        /// <summary>
        /// Holds the two HSN lists. Despite its name, ShallowCopy builds new lists of copied
        /// entries. Each entry has only numbers and strings, so the clone is independent of the
        /// source.
        /// </summary>
        public class HsnModel : IDisposable
        {
            public List<HsnSingleModel> hsn_b2b { get; set; } = new List<HsnSingleModel>();
            public List<HsnSingleModel> hsn_b2c { get; set; } = new List<HsnSingleModel>();

            public void Dispose()
            {
                hsn_b2b.Clear();
                hsn_b2c.Clear();
            }
            public HsnModel ShallowCopy()
            {
                var clone = (HsnModel)this.MemberwiseClone();
                clone.hsn_b2b = new List<HsnSingleModel>();
                foreach (var item in this.hsn_b2b)
                {
                    clone.hsn_b2b.Add(item.ShallowCopy());
                }
                clone.hsn_b2c = new List<HsnSingleModel>();
                foreach (var item in this.hsn_b2c)
                {
                    clone.hsn_b2c.Add(item.ShallowCopy());
                }
                return clone;
            }
        }
        /// <summary>
        /// Document-issued entry that can notify a bound view. Each setter raises PropertyChanged
        /// only when the value actually changes, except NatureDoc, which raises it on every
        /// assignment.
        /// </summary>
        public class DocModel : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private int _num;
            private string _from;
            private string _to;
            private int _totnum;
            private int _cancel;
            private int _netIssue;
            private string _natureDoc;

            public int num
            {
                get => _num;
                set
                {
                    if (_num != value)
                    {
                        _num = value;
                        OnPropertyChanged(nameof(num));
                    }
                }
            }

            public string from
            {
                get => _from;
                set
                {
                    if (_from != value)
                    {
                        _from = value;
                        OnPropertyChanged(nameof(from));
                    }
                }
            }

            public string to
            {
                get => _to;
                set
                {
                    if (_to != value)
                    {
                        _to = value;
                        OnPropertyChanged(nameof(to));
                    }
                }
            }

            public int totnum
            {
                get => _totnum;
                set
                {
                    if (_totnum != value)
                    {
                        _totnum = value;
                        OnPropertyChanged(nameof(totnum));
                    }
                }
            }

            public int cancel
            {
                get => _cancel;
                set
                {
                    if (_cancel != value)
                    {
                        _cancel = value;
                        OnPropertyChanged(nameof(cancel));
                    }
                }
            }

            /// <summary>
            /// JsonIgnore, and not linked to totnum, cancel or net_issue; it changes only when set
            /// directly.
            /// </summary>
            [JsonIgnore]
            public int NetIssue
            {
                get => _netIssue;
                set
                {
                    if (_netIssue != value)
                    {
                        _netIssue = value;
                        OnPropertyChanged(nameof(NetIssue));
                    }
                }
            }

            /// <summary>
            /// Computed on every read and serialised as net_issue. Example: totnum 10 and cancel 2
            /// give 8. Setting totnum or cancel raises events for those names only, not for this
            /// one.
            /// </summary>
            public int net_issue => totnum - cancel;

            [JsonIgnore]
            public string NatureDoc
            {
                get => _natureDoc;
                set
                {
                    _natureDoc = value;
                    OnPropertyChanged(nameof(NatureDoc));
                }
            }

            public void Dispose()
            {
                num = 0;
                from = "";
                to = "";
                totnum = 0;
                NatureDoc = "";
                cancel = 0;
                NetIssue = 0;
            }

            /// <summary>
            /// MemberwiseClone also copies the PropertyChanged delegate, so handlers attached to
            /// the source also receive events raised by the copy.
            /// </summary>
            public DocModel ShallowCopy()
            {
                return (DocModel)this.MemberwiseClone();
            }
        }
        /// <summary>
        /// Typed version of the document row: counts are ints, so conversion happens before the row
        /// is stored.
        /// </summary>
        public class DocExcelModel { 
            public string Nature_of_Document { get; set; } = "";
            public string Sr_No_From { get; set; } = "";
            public string Sr_No_To { get; set; } = "";
            public int Total_Number { get; set; } = 0;
            public int Cancelled { get; set; } = 0;
            public DocExcelModel ShallowCopy()
            {
                return (DocExcelModel)this.MemberwiseClone();
            }
        }
        /// <summary>
        /// One document type with its documents. doc_num comes from FindDocType. ShallowCopy shares
        /// the docs list with the source.
        /// </summary>
        public class DocDetModel : IDisposable
        {
            public int doc_num { get; set; } = 0;
            public string doc_typ { get; set; } = ""; 
            public List<DocModel> docs { get; set; } = new List<DocModel>();
            public void Dispose()
            {
                doc_num = 0;
                doc_typ = "";
                docs.Clear();
            }
            public DocDetModel ShallowCopy()
            {
                return (DocDetModel)this.MemberwiseClone();
            }
        }
        /// <summary>
        /// doc_issue section of the return. ShallowCopy shares doc_det, so adding to the copy's
        /// list also changes the original.
        /// </summary>
        public class DocIssueModel : IDisposable
        {
            public List<DocDetModel> doc_det { get; set; } = new List<DocDetModel>();
            public void Dispose()
            {
                doc_det?.Clear();

            }
            public DocIssueModel ShallowCopy()
            {
                return (DocIssueModel)this.MemberwiseClone();
            }
        }
        /// <summary>
        /// One credit/debit note. The JsonIgnore members mirror those on InvModel and are used only
        /// for display. DeepCopy is a MemberwiseClone, so the itms list is shared with the source.
        /// </summary>
        public class CreNoteModel : IDisposable
        {
            public string ntty { get; set; } = "";
            public string nt_num { get; set; } = "";
            public string nt_dt { get; set; } = "";
            public string pos { get; set; } = "";
            public string rchrg { get; set; } = "";
            public string inv_typ { get; set; } = "";
            public double val { get; set; } = 0;

            public List<ItmModel> itms { get; set; } = new List<ItmModel>();
            [JsonIgnore]
            public string AppliTax { get; set; } = "";
            [JsonIgnore]
            public double Rate { get; set; } = 0;
            [JsonIgnore]
            public double TaxableAmt { get; set; } = 0;
            [JsonIgnore]
            public double cess { get; set; } = 0;

            public void Dispose()
            {
                ntty = "";
                nt_num = "";
                nt_dt = "";
                pos = "";
                rchrg = "";
                inv_typ = "";
                val = 0;
                itms?.Clear();
                AppliTax = "";
                Rate = 0;
                TaxableAmt = 0;
                cess = 0;

            }
            public CreNoteModel DeepCopy()
            {
                return (CreNoteModel)this.MemberwiseClone();
            }
        }
        /// <summary>
        /// Notes for one recipient. custName is JsonIgnore and is used only to tell apart groups
        /// that share a GSTIN under different names.
        /// </summary>
        public class CdnrModel : IDisposable
        {
            public string ctin { get; set; } = "";

            [JsonIgnore]
            public string custName { get; set; } = "";

            public List<CreNoteModel> nt { get; set; } = new List<CreNoteModel>();

            public void Dispose()
            {
                ctin = "";
                custName = "";
                nt?.Clear();
            }
        }
        #endregion

        }
    }
}
