/*
 * Works out which trading bill stream (Bill1–Bill4) a pay-later bill belongs to, shows it through
 * the four chip flags and the grid background, exposes the figures behind the return-balance
 * display, and picks print template names. The stream is read from Orderx.PrevMode first, then
 * inferred from the invoice number's leading letter, and finally defaults to Bill1. The BillMode
 * setter calls OnBillModeChange only when the value really changes. Each return-amount setter also
 * raises txtReturnBalance, which is computed on every read. Template names come from the settings
 * list for the current mode, or from the job card for job-card bills.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models.CommonModels;
using ZendeRix.Models.Util;
using static ZendeRix.Constants;
using static ZendeRix.cs.Inv;
using static ZendeRix.Models.SettingsModel.MSet;

namespace ZendeRix.Models.SalesModel
{
    public partial class InvoiceMainDatas : IDisposable, INotifyPropertyChanged
    {
        #region Bill Data
        /// <summary>
        /// Trading newspaper stream inferred from invoice prefix (A→2, B→3, D→4; else bill 1) when
        /// <see cref="cs.Orderfunction.SvDOrder"/> masters row has <c>BillMode=4</c> but <c>PrevMode</c> was not populated.
        /// </summary>
        public static Constants.BillMode InferTradingStreamFromInvoiceNo(string invoiceNo)
        {
            // Null, empty or whitespace-only numbers fall back to Bill1.
            if (string.IsNullOrWhiteSpace(invoiceNo))
                return BillMode.Bill1;
            var t = invoiceNo.Trim();
            // The trimmed number must start with a letter followed by a digit. For example " b7"
            // becomes "b7" and gives Bill3, while "AB12" or "12" gives Bill1.
            if (t.Length < 2 || !char.IsLetter(t[0]) || !char.IsDigit(t[1]))
                return BillMode.Bill1;
            // The letter is compared case-insensitively, and any letter other than A, B or D (C
            // included) gives Bill1.
            return char.ToUpperInvariant(t[0]) switch
            {
                'A' => BillMode.Bill2,
                'B' => BillMode.Bill3,
                'D' => BillMode.Bill4,
                _ => BillMode.Bill1,
            };
        }

        /// <summary>
        /// Sync newspaper stream chips to <paramref name="stream"/> / <see cref="OrderT.PrevMode"/>.
        /// DB <c>BillMode</c> for these flows is <see cref="BillMode.PayLater"/> (4); that number is not Bill4.
        /// </summary>
        private bool ApplyPayLaterChipSelection(BillMode stream)
        {
            // Acts only when the bill is PayLater now, or when an edited bill was posted as
            // PayLater. Otherwise it changes nothing and returns false.
            if (BillMode != BillMode.PayLater && !(editing && _editingPostedBillMode == BillMode.PayLater))
                return false;
            // The stream is stored on PrevMode because ApplyPayLaterTradingStreamUi reads it back
            // from there.
            if (Orderx != null)
                Orderx.PrevMode = stream;
            // Writes the backing field, so the BillMode setter and OnBillModeChange do not run
            // while the mode is restored to PayLater.
            if (BillMode != BillMode.PayLater)
                _Billmode = BillMode.PayLater;

            // Must come after PrevMode is set, since the UI is rebuilt from PrevMode.
            ApplyPayLaterTradingStreamUi();
            return true;
        }

        /// <summary>
        /// Chips + grid backdrop strictly from stored trading stream (<see cref="OrderT.PrevMode"/>).
        /// Never uses shop <see cref="PelbevanSet.DefAcc"/> with guards — that was clobbering post-PayLater / JSON chrome.
        /// </summary>
        public void ApplyPayLaterTradingStreamUi()
        {
            // A null Orderx counts as Unknown, which sends the code into invoice-number inference.
            var stream = Orderx?.PrevMode ?? BillMode.Unknown;
            if (!IsTradingBillStreamMode(stream))
            {
                // The inferred stream is written back to PrevMode only when it is a trading stream
                // and not Unknown, so later calls can skip inference. A result that is not a
                // trading stream is forced to Bill1.
                stream = InferTradingStreamFromInvoiceNo(InvoiceNo);
                if (Orderx != null && IsTradingBillStreamMode(stream) && stream != BillMode.Unknown)
                    Orderx.PrevMode = stream;
                else if (!IsTradingBillStreamMode(stream))
                    stream = BillMode.Bill1;
            }

            // Exactly one chip is set true for each stream. The default branch covers Bill1 and
            // any other value, with a transparent background.
            switch (stream)
            {
                case BillMode.Bill2:
                    UI.gridMainBackground = "Green";
                    // Backing fields are written directly, so chkBill setter logic does not run.
                    // Change notifications for all four are raised together after the switch.
                    _chkBill1 = false;
                    _chkBill2 = true;
                    _chkBill3 = false;
                    _chkBill4 = false;
                    break;
                case BillMode.Bill3:
                    UI.gridMainBackground = "DodgerBlue";
                    _chkBill1 = false;
                    _chkBill2 = false;
                    _chkBill3 = true;
                    _chkBill4 = false;
                    break;
                case BillMode.Bill4:
                    UI.gridMainBackground = "Purple";
                    _chkBill1 = false;
                    _chkBill2 = false;
                    _chkBill3 = false;
                    _chkBill4 = true;
                    break;
                default:
                    UI.gridMainBackground = "Transparent";
                    _chkBill1 = true;
                    _chkBill2 = false;
                    _chkBill3 = false;
                    _chkBill4 = false;
                    break;
            }
            // All four are notified because up to two flags change on any switch: one cleared and
            // one set.
            OnPropertyChanged(nameof(chkBill1));
            OnPropertyChanged(nameof(chkBill2));
            OnPropertyChanged(nameof(chkBill3));
            OnPropertyChanged(nameof(chkBill4));
        }

        public bool PayLaterIsEdit
        {
            get
            {
                // True for every non-PayLater bill. For PayLater bills it follows the EditPayLater
                // sales access flag.
                if (this.BillMode != BillMode.PayLater || PelbevanPref._accessLimit.sales.EditPayLater)
                    return true;
                else
                    return false;
            }
        }

        public Constants.BillMode BillMode
        {
            get { return _Billmode; }
            set
            {
                // Assigning the same mode still re-syncs the chips but skips OnBillModeChange.
                if (_Billmode == value)
                {
                    EnsureTradingBillRowChipsMatchBillMode();
                    return;
                }

                // The field is updated before OnBillModeChange so the handler sees the new mode.
                _Billmode = value;
                OnBillModeChange();
            }
        }

        public string PrevReturnAmount
        {
            get => _PrevReturnAmount; set
            {
                // Compared with string equality, so only a different text raises the change.
                if (_PrevReturnAmount == value) return;
                _PrevReturnAmount = value;
                OnPropertyChanged(nameof(PrevReturnAmount));
            }
        }

        public double txtTotalPaid
        {
            get => _txtTotalPaid; set
            {
                // Paid amount feeds txtReturnBalance, so both properties are notified.
                if (_txtTotalPaid == value) return;
                _txtTotalPaid = value;
                OnPropertyChanged(nameof(txtTotalPaid));
                OnPropertyChanged(nameof(txtReturnBalance));
            }
        }

        /// <summary>True after <see cref="Orderfunction.EnsurePrevInvoiceReferencesResolved"/> has loaded prior-bill data for return screens (avoids re-query loops).</summary>
        [JsonIgnore]
        public bool ReturnPrevPaidResolved
        {
            get => _returnPrevPaidResolved;
            set
            {
                // The flag is only ever changed by assignment, never reset here, so callers decide
                // when prior-bill data must be loaded again.
                if (_returnPrevPaidResolved == value) return;
                _returnPrevPaidResolved = value;
                OnPropertyChanged(nameof(ReturnPrevPaidResolved));
            }
        }

        /// <summary>
        /// Lines on this exchange-out bill still tagged <c>exchInBillNo</c> (not yet updated to this invoice). Older saves may keep 0 while the source sale is already linked — refunds still reduce prior-paid balance.
        /// Ignored in JSON (HTTP) so it is not stored on bills.
        /// </summary>
        [JsonIgnore]
        public double ReturnExchangeCredit
        {
            get => _returnExchangeCredit;
            set
            {
                // Excluded from JSON, so the value lives only in memory for the current screen.
                if (_returnExchangeCredit == value) return;
                _returnExchangeCredit = value;
                OnPropertyChanged(nameof(ReturnExchangeCredit));
            }
        }

        public double txtPrevInvValue
        {
            get => _txtPrevInvValue; set
            {
                // Each of the four return inputs below raises txtReturnBalance as well, because
                // that value is derived from them.
                if (_txtPrevInvValue == value) return;
                _txtPrevInvValue = value;
                OnPropertyChanged(nameof(txtPrevInvValue));
                OnPropertyChanged(nameof(txtReturnBalance));
            }
        }
        public double txtAlreadyReturnAmt
        {
            get => _txtAlreadyReturnAmt; set
            {
                if (_txtAlreadyReturnAmt == value) return;
                _txtAlreadyReturnAmt = value;
                OnPropertyChanged(nameof(txtAlreadyReturnAmt));
                OnPropertyChanged(nameof(txtReturnBalance));
            }
        }
        public double txtAlreadyRefundedAmt
        {
            get => _txtAlreadyRefundedAmt; set
            {
                if (_txtAlreadyRefundedAmt == value) return;
                _txtAlreadyRefundedAmt = value;
                OnPropertyChanged(nameof(txtAlreadyRefundedAmt));
                OnPropertyChanged(nameof(txtReturnBalance));
            }
        }
        public double txtReturnBal
        {
            get => _txtReturnBal; set
            {
                if (_txtReturnBal == value) return;
                _txtReturnBal = value;
                OnPropertyChanged(nameof(txtReturnBal));
                OnPropertyChanged(nameof(txtReturnBalance));
            }
        }

        /// <summary>
        /// Calculated as cash = max(0, paid − refunded), then unrecognised = max(0, prevInv − cash
        /// − alreadyReturned), then returnBal − unrecognised rounded to 4 places. Example: paid
        /// 800, refunded 100 gives cash 700. With prevInv 1000 and alreadyReturned 200,
        /// unrecognised is 100, so a returnBal of 500 yields 400. It reads the backing fields
        /// directly.
        /// </summary>
        public double txtReturnBalance
        {
            get
            {
                // Cash recognised from this bill = receipts − refunds (not A/C inv-ret receipt).
                var cashFromThisBill = System.Math.Max(0, _txtTotalPaid - _txtAlreadyRefundedAmt);
                var unrecognizedPrior = System.Math.Max(0,
                    _txtPrevInvValue - cashFromThisBill - _txtAlreadyReturnAmt);
                return System.Math.Round(_txtReturnBal - unrecognizedPrior, 4);
            }
        }

        /// <summary>
        /// Evaluated on every read. Sale, POS, pay-later, tab and running-order modes share
        /// BillList1, while Bill2–Bill4 have their own lists. InterBranch gives one fixed name, job
        /// cards use the job card formats, and unlisted modes give an empty list.
        /// </summary>
        public IEnumerable<string> BillJsonList => BillMode switch
        {
            BillMode.Estimate => _PelbevanSet.EstimateList.Select(x => x.Name),
            BillMode.SalesOrder => _PelbevanSet.OrderFormList.Select(x => x.Name),
            BillMode.SaleBill or BillMode.Exchange => _PelbevanSet.BillList1.Select(x => x.Name),
            BillMode.PosBill or BillMode.PayLater or BillMode.TabBill => _PelbevanSet.BillList1.Select(x => x.Name),
            BillMode.PosOrder or BillMode.TabOrder or BillMode.RunningOrder => _PelbevanSet.BillList1.Select(x => x.Name),
            BillMode.Return => _PelbevanSet.ReturnFormList.Select(x => x.Name),
            BillMode.Bill2 => _PelbevanSet.BillList2.Select(x => x.Name),
            BillMode.Bill3 => _PelbevanSet.BillList3.Select(x => x.Name),
            BillMode.Bill4 => _PelbevanSet.BillList4.Select(x => x.Name),
            BillMode.InterBranch => ["InterBranch"],
            BillMode.JobCard => JobCardBillJsonList(),
            _ => Enumerable.Empty<string>()
        };

        /// <summary>
        /// The kind is derived from Table on each access, so changing Table changes which job card
        /// format list applies.
        /// </summary>
        [JsonIgnore]
        public BillFormatHelper.JobCardFormatKind JobCardFormatKind => BillFormatHelper.JobCardKindForTable(Table);

        /// <summary>PrintFormat1/2/3 from JOB_CARD (never reuse Estimate 1st 1st for Sale).</summary>
        [JsonIgnore]
        public string JobCardPrintFormat => (JobCardFormatKind switch
        {
            BillFormatHelper.JobCardFormatKind.Estimate => _jobCard?.JobCardMd?.PrintFormatEst,
            BillFormatHelper.JobCardFormatKind.Order => _jobCard?.JobCardMd?.PrintFormatOrder,
            _ => _jobCard?.JobCardMd?.PrintFormatSale,
        })?.Trim() ?? "";

        /// <summary>First candidate that matches this order’s job card bill list (exact or stem-equivalent).</summary>
        public string MatchJobCardTemplate(params string[] candidates)
            => MatchJobCardTemplateFor(JobCardFormatKind, candidates);

        /// <summary>
        /// Blank candidates are dropped and the rest trimmed. Each candidate in turn is matched
        /// exactly (ignoring case) and then by template stem before the next candidate is tried, so
        /// an earlier candidate's stem match wins over a later exact match. Example: candidates "",
        /// "Sale A4 " against available "SALE A4" return "SALE A4".
        /// </summary>
        public string MatchJobCardTemplateFor(BillFormatHelper.JobCardFormatKind kind, params string[] candidates)
        {
            var available = JobCardBillJsonList(kind);
            var preferences = candidates
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .ToList();

            var fallbackName = BillFormatHelper.JobCardDefaultTemplate(kind);
            // With no job card formats available, the first usable candidate is returned
            // unchecked, or the default template name if there is none.
            if (available.Count == 0)
                return preferences.FirstOrDefault() ?? fallbackName;

            foreach (var pref in preferences)
            {
                var exact = available.FirstOrDefault(x => string.Equals(x, pref, StringComparison.OrdinalIgnoreCase));
                if (exact != null) return exact;

                var stem = BillFormatHelper.TemplateStem(pref);
                var byStem = available.FirstOrDefault(x =>
                    string.Equals(BillFormatHelper.TemplateStem(x), stem, StringComparison.OrdinalIgnoreCase));
                if (byStem != null) return byStem;
            }

            // Last resort is the available entry whose stem equals the default template name,
            // otherwise the first entry. First() cannot throw here because the list is non-empty.
            return available.FirstOrDefault(x =>
                    string.Equals(BillFormatHelper.TemplateStem(x), fallbackName, StringComparison.OrdinalIgnoreCase))
                ?? available.First();
        }

        /// <summary>Align <see cref="BillFormat"/> with this order’s job card template list (not Estimate).</summary>
        public void NormalizeJobCardBillFormat(string preferred = null)
        {
            // The list change is raised before BillFormat is set. Candidates are tried in priority
            // order: explicit preference, the order's saved BillJson, the job card print format,
            // then the current BillFormat.
            OnPropertyChanged(nameof(BillJsonList));
            BillFormat = MatchJobCardTemplate(preferred, Orderx?.BillJson, JobCardPrintFormat, BillFormat);
        }

        private List<string> JobCardBillJsonList()
            => JobCardBillJsonList(JobCardFormatKind);

        /// <summary>
        /// Reloads the job card print formats on every call. Names are trimmed, blanks dropped and
        /// case-insensitive duplicates removed, keeping the first. A missing job card or an empty
        /// result falls back to JobCardFormatsFor(kind).
        /// </summary>
        private List<string> JobCardBillJsonList(BillFormatHelper.JobCardFormatKind kind)
        {
            var jc = _jobCard?.JobCardMd;
            if (jc != null)
            {
                jc.LoadPrintFormats(jc);
                var list = kind switch
                {
                    BillFormatHelper.JobCardFormatKind.Estimate => jc.PrintFormatsEst,
                    BillFormatHelper.JobCardFormatKind.Order => jc.PrintFormatsOrder,
                    _ => jc.PrintFormatsSale,
                };
                var formats = list
                    .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                    .Select(x => x.Name.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (formats.Count > 0)
                    return formats;
            }

            return JobCardFormatsFor(kind);
        }
        public void LoadBillFormatPosOrder()
        {
            // Only when no printer is configured does it pick the first template whose name
            // contains "PDF" in any case, or else the first template.
            PrinterName = _PelbevanSet.BillPrinter1;
            if (string.IsNullOrEmpty(PrinterName))
                if (BillJsonList?.Any() ?? false)
                    BillFormat = BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
            // Runs in every case and replaces BillFormat whenever BillList1 has entries or
            // billform1 is set.
            SetBillFormatPosOrder();
        }

        public void SetBillFormatPosOrder()
        {

            // Priority is the default entry in BillList1, then billform1, then the first BillList1
            // entry. If none apply, BillFormat keeps its value.
            if (_PelbevanSet.BillList1.Where(x => x.IsDefault).Any())
            {
                BillFormat = _PelbevanSet.BillList1.Where(x => x.IsDefault).First().Name;
            }
            else if (!string.IsNullOrEmpty(_PelbevanSet.billform1))
            {
                BillFormat = _PelbevanSet.billform1;
            }
            else if (_PelbevanSet.BillList1.Any())
            {
                BillFormat = _PelbevanSet.BillList1.First().Name;
            }
            // When the current mode offers no template names, the mode is switched through the
            // setter to PosBill, whose list is BillList1. This triggers OnBillModeChange if the
            // mode differs.
            if ((BillJsonList?.Count() ?? 0) == 0)
            {
                BillMode = BillMode.PosBill;
            }

            // Runs last, after any mode switch above.
            SetDefaultJson();
        }

        #endregion
    }
}
