/*
 * Holds the prefix and suffix settings for generated document numbers, one pair per document type,
 * as observable properties, along with shared digit-count, separator and position options. Two
 * layers of checking work together. The change handlers for the prefix and suffix fields wipe a
 * value at once if a digit sits at its inner edge. GetSaveValidationMessage checks a whole
 * instance, also rejects the reserved module codes, and reports the first bad field. The jobcard
 * date pattern drives a computed preview in PrefJDTemp, Dispose resets everything to the
 * initializer defaults, and ShallowCopy clones the instance field by field.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZendeRix.Models
{
    public partial class InvoiceNoFormat : ObservableObject, IDisposable
    {
        // Reserved module codes that cannot be used as prefixes or suffixes
        private static readonly HashSet<string> _reservedCodes = new(StringComparer.OrdinalIgnoreCase) { "A", "B", "D", "IB", "R", "EX", "DN", "ADJ", "DMG", "GRN", "PO" };

        /// <summary>Returns true if value is a reserved module code (A, B, D, IB, R, EX, DN, ADJ, DMG, GRN, PO) and therefore cannot be used.</summary>
        public static bool IsReservedCode(string? value) => !string.IsNullOrEmpty(value) && _reservedCodes.Contains(value.Trim());

        /// <summary>Returns true if a prefix is invalid: ends with a digit OR is a reserved code.</summary>
        public static bool IsPrefixInvalid(string? value)
        {
            // A null or empty prefix counts as valid, so an unset field never fails this check.
            if (string.IsNullOrEmpty(value)) return false;
            // The digit test reads the raw last character, while the reserved lookup trims and
            // ignores case. For example, "INV2" fails on the digit, "po" fails as a reserved code,
            // and "INV" passes.
            return char.IsDigit(value[^1]) || _reservedCodes.Contains(value.Trim());
        }

        /// <summary>Returns true if a suffix is invalid: starts with a digit OR is a reserved code.</summary>
        public static bool IsSuffixInvalid(string? value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            // This mirrors the prefix rule on the opposite edge: "9A" fails on its leading digit,
            // " dn " fails because the trimmed, case-insensitive lookup finds DN, and "A9" passes.
            return char.IsDigit(value[0]) || _reservedCodes.Contains(value.Trim());
        }

        /// <summary>Returns true if a branch-code starts or ends with a digit OR is a reserved code.</summary>
        public static bool IsBranchCodeInvalid(string? value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            // Both edges are checked, so "X9", "9X" and "GRN" all fail while "X9X" passes.
            return char.IsDigit(value[0]) || char.IsDigit(value[^1]) || _reservedCodes.Contains(value.Trim());
        }

        /// <summary>
        /// Digit-only form of the prefix rule, used by the change handlers; it skips the
        /// reserved-code lookup, so a reserved code typed into a field is kept until
        /// GetSaveValidationMessage runs.
        /// </summary>
        private static bool HasInvalidPrefixTrailingDigit(string? value) =>
            !string.IsNullOrEmpty(value) && char.IsDigit(value[^1]);

        /// <summary>
        /// Digit-only form of the suffix rule for the suffix change handlers; null or empty never
        /// counts as a violation.
        /// </summary>
        private static bool HasInvalidSuffixLeadingDigit(string? value) =>
            !string.IsNullOrEmpty(value) && char.IsDigit(value[0]);

        /// <summary>Returns a human‑readable error message if any prefix/suffix violates the digit constraint, otherwise null.</summary>
        public static string? GetSaveValidationMessage(InvoiceNoFormat? f)
        {
            // A null format yields no message, the same result as a fully valid one.
            if (f is null) return null;
            // Each tuple pairs a value with the label used in the message and a flag choosing the
            // prefix or suffix rule; the order here decides which violation is reported when
            // several exist. PrefJD, MinDigits, GpSep and GpPos are not part of this check.
            var fields = new[]
            {
                (f.Pref1, "Bill Mode 1", true), (f.Suff1, "Bill Mode 1", false),
                (f.Pref2, "Bill Mode 2", true), (f.Suff2, "Bill Mode 2", false),
                (f.Pref3, "Bill Mode 3", true), (f.Suff3, "Bill Mode 3", false),
                (f.Pref4, "Bill Mode 4", true), (f.Suff4, "Bill Mode 4", false),
                (f.PrefIB, "Inter-Branch Sale", true), (f.SuffIB, "Inter-Branch Sale", false),
                (f.PrefR, "Return Bill", true), (f.SuffR, "Return Bill", false),
                (f.PrefEX, "Exchange", true), (f.SuffEX, "Exchange", false),
                (f.PrefEst, "Estimate", true), (f.SuffEst, "Estimate", false),
                (f.PrefO, "Sales Order", true), (f.SrefO, "Sales Order", false),
                (f.PrefJ, "Jobcard", true), (f.SuffJ, "Jobcard", false),
                (f.PrefPurchase, "Purchase", true), (f.SuffPurchase, "Purchase", false),
                (f.PrefDN, "Debit Note", true), (f.SuffDN, "Debit Note", false),
                (f.PrefAdj, "Stock Adjust", true), (f.SuffAdj, "Stock Adjust", false),
                (f.PrefDmg, "Damage", true), (f.SuffDmg, "Damage", false),
                (f.PrefUID, "Item UID", true), (f.SuffUID, "Item UID", false),
                (f.PrefRec, "Receipt", true), (f.SuffRec, "Receipt", false),
                (f.PrefPmt, "Payment", true), (f.SuffPmt, "Payment", false),
                (f.PrefCtr, "Contra", true), (f.SuffCtr, "Contra", false),
                (f.PrefJnl, "Journal", true), (f.SuffJnl, "Journal", false),
                (f.PrefExp, "Expense", true), (f.SuffExp, "Expense", false),
            };
            foreach (var (val, fieldName, isPrefix) in fields)
            {
                // Blank fields are skipped before any rule runs.
                if (string.IsNullOrEmpty(val)) continue;
                // The loop stops at the first failing entry: with Pref1 = "A" and Suff2 = "7B",
                // only the Bill Mode 1 prefix message comes back. The text names both digit rules
                // and the reserved codes whichever one actually failed.
                if (isPrefix ? IsPrefixInvalid(val) : IsSuffixInvalid(val))
                    return $"{fieldName} {(isPrefix ? "prefix" : "suffix")} is invalid. " +
                           $"Prefixes cannot end with a digit; suffixes cannot start with a digit. " +
                           $"Reserved codes (A, B, D, IB, R, EX, DN, ADJ, DMG, GRN, PO) cannot be used.";
            }
            // Null here means every listed field is blank or passes its rule.
            return null;
        }

        // Bill Mode 1
        [ObservableProperty] private string _pref1 = ""; // Prefix 1
        [ObservableProperty] private string _pref2 = ""; // Prefix 2
        [ObservableProperty] private string _pref3 = ""; // Prefix 3
        [ObservableProperty] private string _pref4 = ""; // Prefix 4
        [ObservableProperty] private string _prefIB = ""; // Prefix IB (Inter-Branch Sale)
        [ObservableProperty] private string _prefR = ""; // Prefix Return
        [ObservableProperty] private string _prefO = ""; // Prefix Order
        [ObservableProperty] private string _prefJ = ""; // Prefix Job
        /// <summary>
        /// Holds a date pattern rather than literal text; OnPrefJDChanged recognises only
        /// "yyyyMMdd" and "yyMMdd", and unlike the other prefixes it has no digit handler.
        /// </summary>
        [ObservableProperty] private string _prefJD = ""; // Prefix Jobcard Date Format
        /// <summary>
        /// Written by OnPrefJDChanged with today's date rendered in the PrefJD pattern.
        /// </summary>
        [JsonIgnore] [ObservableProperty] private string _prefJDTemp = ""; // UI only — Prefix Jobcard Date computed
        [ObservableProperty] private string _suff1 = ""; // Suffix 1
        [ObservableProperty] private string _suff2 = ""; // Suffix 2
        [ObservableProperty] private string _suff3 = ""; // Suffix 3
        [ObservableProperty] private string _suff4 = ""; // Suffix 4
        [ObservableProperty] private string _suffIB = ""; // Suffix IB
        /// <summary>
        /// Suffix paired with PrefO; the save check labels both as Sales Order.
        /// </summary>
        [ObservableProperty] private string _SrefO = ""; // Suffix Order
        [ObservableProperty] private string _suffR = ""; // Suffix Return
        [ObservableProperty] private string _suffJ = ""; // Suffix Job
        // Purchase
        [ObservableProperty] private string _prefPurchase = ""; // Prefix Purchase
        [ObservableProperty] private string _suffPurchase = ""; // Suffix Purchase
        // Debit Note
        [ObservableProperty] private string _prefDN = ""; // Prefix Debit Note
        [ObservableProperty] private string _suffDN = ""; // Suffix Debit Note
        // Stock Adjustment Note
        [ObservableProperty] private string _prefAdj = ""; // Prefix Stock Adjust
        [ObservableProperty] private string _suffAdj = ""; // Suffix Stock Adjust
        // Damage Note
        [ObservableProperty] private string _prefDmg = ""; // Prefix Damage
        [ObservableProperty] private string _suffDmg = ""; // Suffix Damage
        // Receipt Voucher
        [ObservableProperty] private string _prefRec = ""; // Prefix Receipt
        [ObservableProperty] private string _suffRec = ""; // Suffix Receipt
        // Payment Voucher
        [ObservableProperty] private string _prefPmt = ""; // Prefix Payment
        [ObservableProperty] private string _suffPmt = ""; // Suffix Payment
        // Contra Voucher
        [ObservableProperty] private string _prefCtr = ""; // Prefix Contra
        [ObservableProperty] private string _suffCtr = ""; // Suffix Contra
        // Journal Entry
        [ObservableProperty] private string _prefJnl = ""; // Prefix Journal
        [ObservableProperty] private string _suffJnl = ""; // Suffix Journal
        // Exchange
        [ObservableProperty] private string _prefEX = ""; // Prefix Exchange
        [ObservableProperty] private string _suffEX = ""; // Suffix Exchange
        // Expense Voucher
        [ObservableProperty] private string _prefExp = ""; // Prefix Expense
        [ObservableProperty] private string _suffExp = ""; // Suffix Expense
        [ObservableProperty] private string _prefUID = ""; // Prefix Item UID
        [ObservableProperty] private string _suffUID = ""; // Suffix Item UID
        [ObservableProperty] private string _prefEst = ""; // Prefix Estimate
        [ObservableProperty] private string _suffEst = ""; // Suffix Estimate
        // Numbering/common
        [ObservableProperty] private int _minDigits; // Minimum Digits for Serial Number
        /// <summary>
        /// Dispose restores this default together with GpPos; neither is validated in this class.
        /// </summary>
        [ObservableProperty] private string _gpSep = "-"; // General prefix separator
        [ObservableProperty] private string _gpPos = "first"; // General prefix position

        /// <summary>
        /// Runs after the new value is stored. A trailing digit clears the whole value, not just
        /// the digit, so "INV1" becomes an empty string; assigning through the property re-enters
        /// this handler with "", which passes, so the recursion ends after one level.
        /// </summary>
        partial void OnPref1Changed(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                Pref1 = "";
        }

        /// <summary>
        /// Same trailing-digit rule as OnPref1Changed, applied to Pref2.
        /// </summary>
        partial void OnPref2Changed(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                Pref2 = "";
        }

        partial void OnPref3Changed(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                Pref3 = "";
        }

        partial void OnPref4Changed(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                Pref4 = "";
        }

        partial void OnPrefIBChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefIB = "";
        }

        partial void OnPrefRChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefR = "";
        }

        partial void OnPrefOChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefO = "";
        }

        partial void OnPrefJChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefJ = "";
        }

        /// <summary>
        /// Rebuilds the preview from PrefJD: "yyyyMMdd" gives today's date as eight digits,
        /// "yyMMdd" as six, and any other pattern, including blank, clears it. The preview is
        /// computed only when PrefJD changes, so it does not roll over to a new day unless PrefJD
        /// is set again.
        /// </summary>
        partial void OnPrefJDChanged(string? value)
        {
            if (PrefJD == "yyyyMMdd") PrefJDTemp = DateTime.Today.ToString("yyyyMMdd");
            else if (PrefJD == "yyMMdd") PrefJDTemp = DateTime.Today.ToString("yyMMdd");
            else PrefJDTemp = "";
        }

        /// <summary>
        /// Suffix counterpart of the prefix handlers: a leading digit clears the value, so "7B"
        /// becomes an empty string while "B7" is kept.
        /// </summary>
        partial void OnSuff1Changed(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                Suff1 = "";
        }

        partial void OnSuff2Changed(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                Suff2 = "";
        }

        partial void OnSuff3Changed(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                Suff3 = "";
        }

        partial void OnSuff4Changed(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                Suff4 = "";
        }

        partial void OnSuffIBChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffIB = "";
        }

        partial void OnSrefOChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SrefO = "";
        }

        partial void OnSuffRChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffR = "";
        }

        partial void OnSuffJChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffJ = "";
        }

        /// <summary>
        /// Purchase and the voucher types below use the same two helpers, so their prefixes and
        /// suffixes behave exactly like the bill modes.
        /// </summary>
        partial void OnPrefPurchaseChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefPurchase = "";
        }

        partial void OnSuffPurchaseChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffPurchase = "";
        }

        partial void OnPrefDNChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefDN = "";
        }

        partial void OnSuffDNChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffDN = "";
        }

        partial void OnPrefAdjChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefAdj = "";
        }

        partial void OnSuffAdjChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffAdj = "";
        }

        partial void OnPrefDmgChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefDmg = "";
        }

        partial void OnSuffDmgChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffDmg = "";
        }

        partial void OnPrefRecChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefRec = "";
        }

        partial void OnSuffRecChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffRec = "";
        }

        partial void OnPrefPmtChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefPmt = "";
        }

        partial void OnSuffPmtChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffPmt = "";
        }

        partial void OnPrefCtrChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefCtr = "";
        }

        partial void OnSuffCtrChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffCtr = "";
        }

        partial void OnPrefJnlChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefJnl = "";
        }

        partial void OnSuffJnlChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffJnl = "";
        }

        /// <summary>
        /// The reserved list includes EX, so a prefix of "ex" survives this handler, since it has
        /// no digit, but GetSaveValidationMessage rejects it.
        /// </summary>
        partial void OnPrefEXChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefEX = "";
        }

        partial void OnSuffEXChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffEX = "";
        }

        partial void OnPrefExpChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefExp = "";
        }

        partial void OnSuffExpChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffExp = "";
        }

        /// <summary>
        /// Item UID fields follow the same trailing and leading digit rules as the document fields.
        /// </summary>
        partial void OnPrefUIDChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefUID = "";
        }

        partial void OnSuffUIDChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffUID = "";
        }

        partial void OnPrefEstChanged(string? value)
        {
            if (HasInvalidPrefixTrailingDigit(value))
                PrefEst = "";
        }

        partial void OnSuffEstChanged(string? value)
        {
            if (HasInvalidSuffixLeadingDigit(value))
                SuffEst = "";
        }

        /// <summary>
        /// Resets every stored setting to the values the field initializers give, so the instance
        /// stays usable afterwards. Each assignment that changes a value raises property-change
        /// notifications for bound views, and clearing a non-empty PrefJD runs OnPrefJDChanged,
        /// which blanks PrefJDTemp.
        /// </summary>
        public void Dispose()
        {
            Pref1 = ""; Pref2 = ""; Pref3 = ""; Pref4 = ""; PrefIB = ""; PrefR = ""; PrefO = ""; PrefJ = ""; PrefJD = "";
            Suff1 = ""; Suff2 = ""; Suff3 = ""; Suff4 = ""; SuffIB = ""; SuffR = ""; SrefO = ""; SuffJ = "";
            PrefPurchase = ""; SuffPurchase = ""; PrefDN = ""; SuffDN = ""; PrefAdj = ""; SuffAdj = "";
            PrefDmg = ""; SuffDmg = ""; PrefRec = ""; SuffRec = ""; PrefPmt = ""; SuffPmt = ""; PrefCtr = ""; SuffCtr = "";
            PrefJnl = ""; SuffJnl = ""; PrefEX = ""; SuffEX = ""; PrefExp = ""; SuffExp = "";
            PrefUID = ""; SuffUID = ""; PrefEst = ""; SuffEst = "";
            MinDigits = 0;
            GpSep = "-"; GpPos = "first";
        }

        /// <summary>
        /// MemberwiseClone copies every instance field, including the PropertyChanged and
        /// PropertyChanging delegates inherited from ObservableObject, so handlers subscribed to
        /// the original also run when the copy changes. Strings are immutable, so editing one
        /// object's settings never alters the other's values.
        /// </summary>
        public InvoiceNoFormat ShallowCopy()
        {
            return (InvoiceNoFormat)MemberwiseClone();
        }
    }
}
