/*
 * Stores the prefix and suffix strings for many document types, such as bills, returns, receipts
 * and journals, as observable properties generated by the MVVM toolkit, so bound views are
 * notified of each change. Static helpers test a string against a fixed, case-insensitive set of
 * reserved transaction codes. GetSaveValidationMessage runs that test over the prefix/suffix pairs
 * and returns the first error text, or null; it is meant to run before a format is saved. PrefJD
 * drives a derived PrefJDTemp that is left out of the JSON and is recalculated whenever PrefJD is
 * set, including during Newtonsoft deserialization. Dispose resets every value to its default, and
 * ShallowCopy duplicates the field values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZendeRix.Models
{
    public partial class InvoiceNoFormat : ObservableObject, IDisposable
    {
        // ✅ Reserved codes used internally to identify transaction types.
        // Admin must NOT use these as prefix or suffix.
        private static readonly System.Collections.Generic.HashSet<string> _reservedCodes =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "A", "B", "D", "IB", "R", "EX", "DN", "ADJ", "DMG", "GRN", "PO", "DO"
            };

        // ✅ Returns true if value is a reserved system code — used for both prefix and suffix validation
        public static bool IsReservedCode(string value)
        {
            // Null or empty returns false. Otherwise the value is trimmed and then looked up
            // ignoring case, so " dn " matches DN, while a whitespace-only string trims to empty
            // and is not reserved. Only whole values match: "DN1" or "XADJ" pass.
            return !string.IsNullOrEmpty(value) && _reservedCodes.Contains(value.Trim());
        }

        // Keep old names as aliases for any existing callers
        public static bool IsPrefixInvalid(string value) { return IsReservedCode(value); }
        /// <summary>
        /// This and IsPrefixInvalid return exactly what IsReservedCode returns, so prefix and
        /// suffix fields share one rule.
        /// </summary>
        public static bool IsSuffixInvalid(string value) { return IsReservedCode(value); }

        // ── Branch Code Validation ────────────────────────────────────────
        // Branch code cannot be a reserved system code (same rule as prefix/suffix)
        public static bool IsBranchCodeInvalid(string value)
        {
            // Branch codes are checked against the same set, so any change to _reservedCodes also
            // changes which branch codes are rejected.
            return IsReservedCode(value);
        }

        private static bool HasInvalidPrefixTrailingDigit(string value)
        {
            return false; // Rule deprecated
        }

        private static bool HasInvalidSuffixLeadingDigit(string value)
        {
            return false; // Rule deprecated
        }

        // ── ALL-prefix combined validator ────────────────────────────────
        // Call BEFORE saving billNoFormat. Returns an error message or null if clean.
        public static string GetSaveValidationMessage(InvoiceNoFormat f)
        {
            // A null format returns null, which is the same result as a format that passes, so
            // callers cannot tell the two apart from the return value.
            if (f == null) return null;

            // Check every prefix field for reserved code conflict
            var prefixChecks = new[] {
                (f.Pref1,   "Bill Mode 1",     true),
                (f.Suff1,   "Bill Mode 1",     false),
                (f.Pref2,   "Bill Mode 2",     true),
                (f.Suff2,   "Bill Mode 2",     false),
                (f.Pref3,   "Bill Mode 3",     true),
                (f.Suff3,   "Bill Mode 3",     false),
                (f.Pref4,   "Bill Mode 4",     true),
                (f.Suff4,  "Bill Mode 4",    false),
                (f.PrefIB,  "Inter-Branch Sale", true),
                (f.SuffIB,  "Inter-Branch Sale", false),
                (f.PrefR,   "Return Bill",     true),
                (f.SuffR,   "Return Bill",     false),
                (f.PrefEX,  "Exchange",        true),
                (f.SuffEX,  "Exchange",        false),
                (f.PrefEst, "Estimate",        true),
                (f.SuffEst, "Estimate",        false),
                (f.PrefO,   "Sales Order",     true),
                (f.SrefO,   "Sales Order",     false),
                (f.PrefJ,   "Jobcard",         true),
                (f.SuffJ,   "Jobcard",         false),
                (f.PrefPurchase, "Purchase",   true),
                (f.SuffPurchase, "Purchase",   false),
                (f.PrefDN,  "Debit Note",      true),
                (f.SuffDN,  "Debit Note",      false),
                (f.PrefAdj, "Stock Adjust",    true),
                (f.SuffAdj, "Stock Adjust",    false),
                (f.PrefDmg, "Damage",          true),
                (f.SuffDmg, "Damage",          false),
                (f.PrefDO,  "Delivery Order",  true),
                (f.SuffDO,  "Delivery Order",  false),
                (f.PrefUID, "Item UID",        true),
                (f.SuffUID, "Item UID",        false),
                (f.PrefRec, "Receipt",         true),
                (f.SuffRec, "Receipt",         false),
                (f.PrefPmt, "Payment",         true),
                (f.SuffPmt, "Payment",         false),
                (f.PrefCtr, "Contra",          true),
                (f.SuffCtr, "Contra",          false),
                (f.PrefJnl, "Journal",         true),
                (f.SuffJnl, "Journal",         false),
                (f.PrefExp, "Expense",         true),
                (f.SuffExp, "Expense",         false)
            };

            // Tuples are scanned in array order and the first hit is returned. For example, if
            // Pref1 is "a" and SuffR is "R", only the Bill Mode 1 prefix message comes back.
            // PrefJD, MinDigits, GpSep and GpPos are not in the array and are not checked here,
            // and any new prefix or suffix field must be added to the array before it is
            // validated.
            foreach (var (value, label, isPrefix) in prefixChecks)
            {
                // Blank fields are allowed and skipped. A whitespace-only value goes on to the
                // check but trims to empty there, so it also passes.
                if (string.IsNullOrEmpty(value)) continue;
                // Both branches run the same reserved-code test, so isPrefix in practice only
                // picks the word "prefix" or "suffix" for the message.
                bool hasReserved = isPrefix ? IsPrefixInvalid(value) : IsSuffixInvalid(value);
                // The message quotes the value untrimmed, as entered. Its list of codes is written
                // out by hand, so it must be edited together with _reservedCodes to stay accurate.
                if (hasReserved)
                    return $"{label} {(isPrefix ? "prefix" : "suffix")} '{value}' is a reserved code. " +
                           $"Reserved codes (A, B, D, IB, R, EX, DN, ADJ, DMG, GRN, PO, DO) cannot be used.";
            }

            return null; // All checks passed
        }


        /// <summary>
        /// Each [ObservableProperty] field generates a public property, for example _pref1 becomes
        /// Pref1. Its setter ignores an equal value; otherwise it stores the value, raises
        /// PropertyChanged and calls the matching OnXChanged hook. The "" initializers keep fields
        /// non-null after construction, though a caller or the deserializer can still assign null.
        /// </summary>
        [ObservableProperty]
        private string _pref1 = "";

        [ObservableProperty]
        private string _pref2 = "";

        [ObservableProperty]
        private string _pref3 = "";

        [ObservableProperty]
        private string _pref4 = "";

        [ObservableProperty]
        private string _prefIB = "";

        [ObservableProperty]
        private string _prefR = "";

        [ObservableProperty]
        private string _prefO = "";

        [ObservableProperty]
        private string _prefJ = "";

        /// <summary>
        /// Only the exact, case-sensitive values "yyyyMMdd" and "yyMMdd" make OnPrefJDChanged store
        /// today's local date in PrefJDTemp in that pattern, giving 8 or 6 digits; any other value
        /// empties PrefJDTemp. The date is captured when PrefJD changes, so a long-lived instance
        /// keeps the old date until PrefJD is set to a different value.
        /// </summary>
        [ObservableProperty]
        private string _prefJD = "";

        /// <summary>
        /// JsonIgnore keeps PrefJDTemp out of the saved JSON. It is rebuilt from PrefJD by
        /// OnPrefJDChanged whenever PrefJD is loaded.
        /// </summary>
        [ObservableProperty]
        [property: JsonIgnore]
        private string _prefJDTemp = "";

        [ObservableProperty]
        private string _suff1 = "";

        [ObservableProperty]
        private string _suff2 = "";

        [ObservableProperty]
        private string _suff3 = "";

        [ObservableProperty]
        private string _suff4 = "";

        [ObservableProperty]
        private string _suffIB = "";

        /// <summary>
        /// The toolkit strips the leading underscore, so this field becomes the property SrefO,
        /// which the validator and Dispose treat as the Sales Order suffix.
        /// </summary>
        [ObservableProperty]
        private string _SrefO = "";

        [ObservableProperty]
        private string _suffR = "";

        [ObservableProperty]
        private string _suffJ = "";

        [ObservableProperty]
        private string _prefPurchase = "";

        [ObservableProperty]
        private string _suffPurchase = "";

        [ObservableProperty]
        private string _prefDN = "";

        [ObservableProperty]
        private string _suffDN = "";

        [ObservableProperty]
        private string _prefAdj = "";

        [ObservableProperty]
        private string _suffAdj = "";

        [ObservableProperty]
        private string _prefDmg = "";

        [ObservableProperty]
        private string _suffDmg = "";

        [ObservableProperty]
        private string _prefDO = "";

        [ObservableProperty]
        private string _suffDO = "";

        [ObservableProperty]
        private string _prefRec = "";

        [ObservableProperty]
        private string _suffRec = "";

        [ObservableProperty]
        private string _prefPmt = "";

        [ObservableProperty]
        private string _suffPmt = "";

        [ObservableProperty]
        private string _prefCtr = "";

        [ObservableProperty]
        private string _suffCtr = "";

        [ObservableProperty]
        private string _prefJnl = "";

        [ObservableProperty]
        private string _suffJnl = "";

        [ObservableProperty]
        private string _prefEX = "";

        [ObservableProperty]
        private string _suffEX = "";

        [ObservableProperty]
        private string _prefExp = "";

        [ObservableProperty]
        private string _suffExp = "";

        [ObservableProperty]
        private string _prefUID = "";

        [ObservableProperty]
        private string _suffUID = "";

        [ObservableProperty]
        private string _prefEst = "";

        [ObservableProperty]
        private string _suffEst = "";

        /// <summary>
        /// Dispose resets values instead of freeing resources, so the object stays usable
        /// afterwards. Each property that actually changes raises PropertyChanged, which lets bound
        /// views refresh.
        /// </summary>
        public void Dispose()
        {
            // Reset all fields to their defaults
            Pref1 = ""; Pref2 = ""; Pref3 = ""; Pref4 = "";
            // Setting PrefJD to "" runs OnPrefJDChanged and clears PrefJDTemp, but only when
            // PrefJD held another value; an unchanged value skips the hook.
            PrefIB = ""; PrefR = ""; PrefO = ""; PrefJ = ""; PrefJD = "";
            Suff1 = ""; Suff2 = ""; Suff3 = ""; Suff4 = "";
            SuffIB = ""; SuffR = ""; SrefO = ""; SuffJ = "";
            PrefPurchase = ""; SuffPurchase = "";
            PrefDN = ""; SuffDN = "";
            PrefAdj = ""; SuffAdj = "";
            PrefDmg = ""; SuffDmg = "";
            PrefDO = ""; SuffDO = "";
            PrefRec = ""; SuffRec = "";
            PrefPmt = ""; SuffPmt = "";
            PrefCtr = ""; SuffCtr = "";
            PrefJnl = ""; SuffJnl = "";
            PrefEX = ""; SuffEX = "";
            PrefExp = ""; SuffExp = "";
            PrefUID = ""; SuffUID = "";
            PrefEst = ""; SuffEst = "";
            // These three match the initial values of their field initializers, so a reset
            // instance looks like a new one.
            MinDigits = 0;
            GpSep = "-";
            GpPos = "first";
        }

        /// <summary>
        /// Returns a shallow copy.
        /// </summary>
        public InvoiceNoFormat ShallowCopy()
        {
            // MemberwiseClone copies every instance field, including the PropertyChanged delegate
            // held by ObservableObject, so handlers attached to the original also receive the
            // copy's notifications. Strings are immutable, so setting a property on the copy does
            // not alter the original.
            return (InvoiceNoFormat)MemberwiseClone();
        }

        /// <summary>
        /// Starts at 0, and nothing in this class limits its range.
        /// </summary>
        [ObservableProperty]
        private int _minDigits;

        /// <summary>
        /// GpSep and GpPos start as "-" and "first", and Dispose restores those values; this class
        /// only stores them and never reads them.
        /// </summary>
        [ObservableProperty]
        private string _gpSep = "-";

        [ObservableProperty]
        private string _gpPos = "first";

        // ✅ Partial methods to keep prefJDTemp in sync after JSON deserialization
        partial void OnPrefJDChanged(string value)
        {
            // Recalculate prefJDTemp whenever prefJD is set (works with JSON string values)
            if (PrefJD == "yyyyMMdd")
                PrefJDTemp = DateTime.Today.ToString("yyyyMMdd");
            else if (PrefJD == "yyMMdd")
                PrefJDTemp = DateTime.Today.ToString("yyMMdd");
            else
                PrefJDTemp = "";
        }

        /// <summary>
        /// Each generated setter calls its OnXChanged hook after a change. These bodies are empty,
        /// so changing these fields only raises the property-change notifications.
        /// </summary>
        partial void OnPref1Changed(string value) { }
        partial void OnPref2Changed(string value) { }
        partial void OnPref3Changed(string value) { }
        partial void OnPref4Changed(string value) { }
        partial void OnPrefIBChanged(string value) { }
        partial void OnPrefRChanged(string value) { }
        partial void OnPrefOChanged(string value) { }
        partial void OnPrefJChanged(string value) { }

        partial void OnSuff1Changed(string value) { }
        partial void OnSuff2Changed(string value) { }
        partial void OnSuff3Changed(string value) { }
        partial void OnSuff4Changed(string value) { }
        partial void OnSuffIBChanged(string value) { }
        partial void OnSrefOChanged(string value) { }
        partial void OnSuffRChanged(string value) { }
        partial void OnSuffJChanged(string value) { }
        partial void OnPrefPurchaseChanged(string value) { }
        partial void OnSuffPurchaseChanged(string value) { }
        partial void OnPrefDNChanged(string value) { }
        partial void OnSuffDNChanged(string value) { }
        partial void OnPrefAdjChanged(string value) { }
        partial void OnSuffAdjChanged(string value) { }
        partial void OnPrefDmgChanged(string value) { }
        partial void OnSuffDmgChanged(string value) { }
        partial void OnPrefRecChanged(string value) { }
        partial void OnSuffRecChanged(string value) { }
        partial void OnPrefPmtChanged(string value) { }
        partial void OnSuffPmtChanged(string value) { }
        partial void OnPrefCtrChanged(string value) { }
        partial void OnSuffCtrChanged(string value) { }
        partial void OnPrefJnlChanged(string value) { }
        partial void OnSuffJnlChanged(string value) { }
        partial void OnPrefEXChanged(string value) { }
        partial void OnSuffEXChanged(string value) { }
        partial void OnPrefExpChanged(string value) { }
        partial void OnSuffExpChanged(string value) { }
        partial void OnPrefUIDChanged(string value) { }
        partial void OnSuffUIDChanged(string value) { }
        partial void OnPrefEstChanged(string value) { }
        partial void OnSuffEstChanged(string value) { }
    }
}
