/*
 * Holds one row of an account statement for display, plus two print-oriented variants.
 * AccStatement and AccStatementPrint keep raw values (date, reference, narration, debit, credit,
 * running balance) and derive display text from them. That text covers label prefixes that stay
 * empty when their value is empty or zero, amounts formatted with the runtime currency's decimal
 * count, and a sign-based balance text and colour name. AccStatementPrintModel carries the same
 * columns as already-formatted strings. Dispose on the two row classes only resets values to their
 * defaults, and ShallowCopy gives a memberwise copy that a caller can change without reassigning
 * fields on the source row.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using static ZendeRix.Models.Sealed.PelbevanPref;
using static ZendeRix.Models.LargeQueryModel;

namespace ZendeRix.VM
{
    /// <summary>
    /// Unlike AccStatementPrint, this row also carries id, tablename and LinkTo. Its value
    /// properties are auto-implemented, so assigning them raises no PropertyChanged.
    /// </summary>
    public class AccStatement : IDisposable, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member's name when no argument is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public string id { get; set; } = "";
        public string tablename { get; set; } = "";
        public string Date { get; set; } = "";
        /// <summary>
        /// Each prefix returns a label only when its value is non-empty, so a line built from
        /// prefix plus value shows nothing for a blank field.
        /// </summary>
        public string DatePrefix
        {
            get
            {
                if (Date != "")
                {
                    return "Date :";
                }
                return "";
            }
        }
        public string Reference { get; set; } = "";
        /// <summary>
        /// The leading " | " lets the reference follow the date on the same line as a separator,
        /// and an empty reference drops both the separator and the label.
        /// </summary>
        public string ReferencePrefix
        {
            get
            {
                if (Reference != "")
                {
                    return " | Reference :";
                }
                return "";
            }
        }

        public string AccountName { get; set; } = "";
        public string Naration { get; set; } = "";
        public string NarationPrefix
        {
            get
            {
                if (Naration != "")
                {
                    return " | Narration :";
                }
                return "";
            }
        }
        public string Details { get; set; } = "";

        public double Debit { get; set; }
        /// <summary>
        /// Compares exactly with 0, so any non-zero amount, including a negative one or a tiny
        /// fraction, gets the Dr. label.
        /// </summary>
        public string DebitPrefix
        {
            get
            {
                if (Debit != 0)
                {
                    return "Dr.";
                }
                return "";
            }
        }
        /// <summary>
        /// A zero debit gives an empty string instead of "0.00", so credit-only rows leave the
        /// debit column blank.
        /// </summary>
        public string DebitString
        {
            get
            {
                if (Debit != 0)
                {
                    // "N" plus the currency's decimal count builds a numeric format such as N2,
                    // and with the invariant culture 1234.5 becomes "1,234.50" whatever the
                    // machine's regional settings are.
                    return Debit.ToString("N" + _runtime._CurrencyList.CurrencyDecimal.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                }
                return "";
            }
        }
        public double Credit { get; set; }

        public string CreditPrefix
        {
            get
            {
                if (Credit != 0)
                {
                    return "Cr.";
                }
                return "";
            }
        }
        /// <summary>
        /// Mirrors DebitString: a zero credit shows as blank rather than as a formatted zero.
        /// </summary>
        public string CreditString
        {
            get
            {
                if (Credit != 0)
                {
                    return Credit.ToString("N" + _runtime._CurrencyList.CurrencyDecimal.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                }
                return "";
            }
        }
        public double Balance { get; set; }

        /// <summary>
        /// Always returns the label, unlike the debit and credit prefixes, so a zero balance is
        /// still labelled.
        /// </summary>
        public string BalancePrefix
        {
            get
            {
                return "Bal.";
            }
        }
        public string BalanceString
        {
            get
            {
                // Keeps the sign and the currency decimals, e.g. -250 with two decimals gives
                // "-250.00".
                return Balance.ToString("N" + _runtime._CurrencyList.CurrencyDecimal.ToString(), System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Shows the magnitude with a Dr/Cr suffix: 150 gives "150 Dr", -250 is multiplied by -1
        /// and gives "250 Cr", and 0 gives "0". Default ToString is used here, so decimals and
        /// separators follow the current culture, not the currency setting.
        /// </summary>
        public string BalanceS
        {
            get
            {
                if (Balance > 0)
                {
                    return Balance.ToString() + " Dr";
                }
                else if (Balance < 0)
                {
                    return ((Balance * -1)).ToString() + " Cr";
                }
                return Balance.ToString();
            }
        }
        /// <summary>
        /// Colour name chosen by the balance's sign: positive gives Green, negative gives Red, and
        /// exactly zero gives Black.
        /// </summary>
        public string BalanceBG
        {
            get
            {
                if (Balance > 0)
                {
                    return "Green";
                }
                else if (Balance < 0)
                {
                    return "Red";
                }
                return "Black";
            }
        }

        public TBLinkTo? LinkTo { get; set; }

        /// <summary>
        /// Resets every value to its default and drops the LinkTo reference. Nothing is released,
        /// and the object stays usable afterwards.
        /// </summary>
        public void Dispose()
        {
            id = "";
            tablename = "";
            Date = "";
            Reference = "";
            AccountName = "";
            Naration = "";
            Details = "";
            Debit = 0;
            Credit = 0;
            Balance = 0;
            LinkTo = null;
        }

        /// <summary>
        /// MemberwiseClone copies all fields, so LinkTo still points to the same object in both
        /// copies. Reassigning a string or number on the copy leaves the original unchanged.
        /// </summary>
        public AccStatement ShallowCopy()
        {
            return (AccStatement)this.MemberwiseClone();
        }

    }

    /// <summary>
    /// Every column is text, so callers format values before filling it in.
    /// </summary>
    public class AccStatementPrintModel
    {
        public AccStatementPrintModel ShallowCopy()
        {
            return (AccStatementPrintModel)this.MemberwiseClone();
        }
        public string Date { get; set; } = "";
        public string Type { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string Naration { get; set; } = "";
        public string Reference { get; set; } = "";
        public string Debit { get; set; } = "";
        public string Credit { get; set; } = "";
        public string Balance { get; set; } = "";
    }

    /// <summary>
    /// Has the same derived display members as AccStatement, without id, tablename or LinkTo.
    /// </summary>
    public class AccStatementPrint : IDisposable, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public string Date { get; set; } = "";
        public string DatePrefix
        {
            get
            {
                if (Date != "")
                {
                    return "Date :";
                }
                return "";
            }
        }
        public string Reference { get; set; } = "";
        public string ReferencePrefix
        {
            get
            {
                if (Reference != "")
                {
                    return " | Reference :";
                }
                return "";
            }
        }
        public string AccountName { get; set; } = "";
        public string Naration { get; set; } = "";
        public string NarationPrefix
        {
            get
            {
                if (Naration != "")
                {
                    return " | Narration :";
                }
                return "";
            }
        }
        public string Details { get; set; } = "";

        public double Debit { get; set; }
        public string DebitPrefix
        {
            get
            {
                if (Debit != 0)
                {
                    return "Dr.";
                }
                return "";
            }
        }
        public string DebitString
        {
            get
            {
                if (Debit != 0)
                {
                    return Debit.ToString("N" + _runtime._CurrencyList.CurrencyDecimal.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                }
                return "";
            }
        }
        public double Credit { get; set; }
        public string CreditPrefix
        {
            get
            {
                if (Credit != 0)
                {
                    return "Cr.";
                }
                return "";
            }
        }
        public string CreditString
        {
            get
            {
                if (Credit != 0)
                {
                    return Credit.ToString("N" + _runtime._CurrencyList.CurrencyDecimal.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                }
                return "";
            }
        }
        public double Balance { get; set; }
        public string BalancePrefix
        {
            get
            {
                return "Bal.";
            }
        }
        public string BalanceString
        {
            get
            {
                return Balance.ToString("N" + _runtime._CurrencyList.CurrencyDecimal.ToString(), System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public string BalanceS
        {
            get
            {
                if (Balance > 0)
                {
                    return Balance.ToString() + " Dr";
                }
                else if (Balance < 0)
                {
                    return ((Balance * -1)).ToString() + " Cr";
                }
                return Balance.ToString();
            }
        }
        public string BalanceBG
        {
            get
            {
                if (Balance > 0)
                {
                    return "Green";
                }
                else if (Balance < 0)
                {
                    return "Red";
                }
                return "Black";
            }
        }

        /// <summary>
        /// Resets values only; this class has no link reference to clear.
        /// </summary>
        public void Dispose()
        {
            Date = "";
            Reference = "";
            AccountName = "";
            Naration = "";
            Details = "";
            Debit = 0;
            Credit = 0;
            Balance = 0;
        }

        /// <summary>
        /// All fields are strings or doubles, so reassigning any of them on the copy never affects
        /// the original.
        /// </summary>
        public AccStatementPrint ShallowCopy()
        {
            return (AccStatementPrint)this.MemberwiseClone();
        }

    }
}
