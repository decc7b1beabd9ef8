/*
 * Holds a fixed, in-memory table of international dialling prefixes and answers three kinds of
 * lookup against it: by two-letter country code, by part of a country name, and by the prefix
 * itself. Each lookup is a linear scan with FirstOrDefault over the same shared list, so list
 * order decides which entry wins when more than one could match. No lookup needs any setup call
 * first, and none of them changes the list. An unmatched query yields null rather than an
 * exception, so callers must check the result before using it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.Constants
{
    /// <summary>
    /// Static holder with no instance state. Its methods read only CountryCodeList, so their
    /// answers depend solely on that list's contents and order at the time of the call. Each lookup
    /// walks the list from the start and stops at the first hit, which costs at most one pass over
    /// the list. Each entry carries three strings: the prefix with a leading plus sign, a display
    /// name, and a two-letter code. Shared prefixes are folded into one entry, and only the first
    /// two-letter code is stored for that entry.
    /// </summary>
    public static class CountryCodes
    {
        /// <summary>
        /// Entries appear in ascending numeric order of their prefix, from +1 to +998. Name lookups
        /// rely on this order because the first substring match is returned. Some prefixes serve
        /// several places but have one entry: +1 is stored as "US" with the name "United States /
        /// Canada", +7 as "RU", and +262 as "RE". A two-letter lookup for "CA" or "KZ" therefore
        /// finds nothing, while a name lookup for "Canada" returns "+1". The readonly modifier
        /// fixes only the field's reference, so entries added to or removed from the list change
        /// every later lookup.
        /// </summary>
        public static readonly List<CountryCodeInfo> CountryCodeList = new()
        {
            new() { Code = "+1", Country = "United States / Canada", ISO2 = "US" },
            new() { Code = "+7", Country = "Russia / Kazakhstan", ISO2 = "RU" },
            new() { Code = "+20", Country = "Egypt", ISO2 = "EG" },
            new() { Code = "+27", Country = "South Africa", ISO2 = "ZA" },
            new() { Code = "+30", Country = "Greece", ISO2 = "GR" },
            new() { Code = "+31", Country = "Netherlands", ISO2 = "NL" },
            new() { Code = "+32", Country = "Belgium", ISO2 = "BE" },
            new() { Code = "+33", Country = "France", ISO2 = "FR" },
            new() { Code = "+34", Country = "Spain", ISO2 = "ES" },
            new() { Code = "+36", Country = "Hungary", ISO2 = "HU" },
            new() { Code = "+39", Country = "Italy", ISO2 = "IT" },
            new() { Code = "+40", Country = "Romania", ISO2 = "RO" },
            new() { Code = "+41", Country = "Switzerland", ISO2 = "CH" },
            new() { Code = "+43", Country = "Austria", ISO2 = "AT" },
            new() { Code = "+44", Country = "United Kingdom", ISO2 = "GB" },
            new() { Code = "+45", Country = "Denmark", ISO2 = "DK" },
            new() { Code = "+46", Country = "Sweden", ISO2 = "SE" },
            new() { Code = "+47", Country = "Norway", ISO2 = "NO" },
            new() { Code = "+48", Country = "Poland", ISO2 = "PL" },
            new() { Code = "+49", Country = "Germany", ISO2 = "DE" },
            new() { Code = "+51", Country = "Peru", ISO2 = "PE" },
            new() { Code = "+52", Country = "Mexico", ISO2 = "MX" },
            new() { Code = "+53", Country = "Cuba", ISO2 = "CU" },
            new() { Code = "+54", Country = "Argentina", ISO2 = "AR" },
            new() { Code = "+55", Country = "Brazil", ISO2 = "BR" },
            new() { Code = "+56", Country = "Chile", ISO2 = "CL" },
            new() { Code = "+57", Country = "Colombia", ISO2 = "CO" },
            new() { Code = "+58", Country = "Venezuela", ISO2 = "VE" },
            new() { Code = "+60", Country = "Malaysia", ISO2 = "MY" },
            new() { Code = "+61", Country = "Australia", ISO2 = "AU" },
            new() { Code = "+62", Country = "Indonesia", ISO2 = "ID" },
            new() { Code = "+63", Country = "Philippines", ISO2 = "PH" },
            new() { Code = "+64", Country = "New Zealand", ISO2 = "NZ" },
            new() { Code = "+65", Country = "Singapore", ISO2 = "SG" },
            new() { Code = "+66", Country = "Thailand", ISO2 = "TH" },
            new() { Code = "+81", Country = "Japan", ISO2 = "JP" },
            new() { Code = "+82", Country = "South Korea", ISO2 = "KR" },
            new() { Code = "+84", Country = "Vietnam", ISO2 = "VN" },
            new() { Code = "+86", Country = "China", ISO2 = "CN" },
            new() { Code = "+90", Country = "Turkey", ISO2 = "TR" },
            new() { Code = "+91", Country = "India", ISO2 = "IN" },
            new() { Code = "+92", Country = "Pakistan", ISO2 = "PK" },
            new() { Code = "+93", Country = "Afghanistan", ISO2 = "AF" },
            new() { Code = "+94", Country = "Sri Lanka", ISO2 = "LK" },
            new() { Code = "+95", Country = "Myanmar", ISO2 = "MM" },
            new() { Code = "+98", Country = "Iran", ISO2 = "IR" },
            new() { Code = "+212", Country = "Morocco", ISO2 = "MA" },
            new() { Code = "+213", Country = "Algeria", ISO2 = "DZ" },
            new() { Code = "+216", Country = "Tunisia", ISO2 = "TN" },
            new() { Code = "+218", Country = "Libya", ISO2 = "LY" },
            new() { Code = "+220", Country = "Gambia", ISO2 = "GM" },
            new() { Code = "+221", Country = "Senegal", ISO2 = "SN" },
            new() { Code = "+222", Country = "Mauritania", ISO2 = "MR" },
            new() { Code = "+223", Country = "Mali", ISO2 = "ML" },
            new() { Code = "+224", Country = "Guinea", ISO2 = "GN" },
            new() { Code = "+225", Country = "Ivory Coast", ISO2 = "CI" },
            new() { Code = "+226", Country = "Burkina Faso", ISO2 = "BF" },
            new() { Code = "+227", Country = "Niger", ISO2 = "NE" },
            new() { Code = "+228", Country = "Togo", ISO2 = "TG" },
            new() { Code = "+229", Country = "Benin", ISO2 = "BJ" },
            new() { Code = "+230", Country = "Mauritius", ISO2 = "MU" },
            new() { Code = "+231", Country = "Liberia", ISO2 = "LR" },
            new() { Code = "+232", Country = "Sierra Leone", ISO2 = "SL" },
            new() { Code = "+233", Country = "Ghana", ISO2 = "GH" },
            new() { Code = "+234", Country = "Nigeria", ISO2 = "NG" },
            new() { Code = "+235", Country = "Chad", ISO2 = "TD" },
            new() { Code = "+236", Country = "Central African Republic", ISO2 = "CF" },
            new() { Code = "+237", Country = "Cameroon", ISO2 = "CM" },
            new() { Code = "+238", Country = "Cape Verde", ISO2 = "CV" },
            new() { Code = "+239", Country = "São Tomé and Príncipe", ISO2 = "ST" },
            new() { Code = "+240", Country = "Equatorial Guinea", ISO2 = "GQ" },
            new() { Code = "+241", Country = "Gabon", ISO2 = "GA" },
            new() { Code = "+242", Country = "Republic of the Congo", ISO2 = "CG" },
            new() { Code = "+243", Country = "Democratic Republic of the Congo", ISO2 = "CD" },
            new() { Code = "+244", Country = "Angola", ISO2 = "AO" },
            new() { Code = "+245", Country = "Guinea-Bissau", ISO2 = "GW" },
            new() { Code = "+246", Country = "British Indian Ocean Territory", ISO2 = "IO" },
            new() { Code = "+248", Country = "Seychelles", ISO2 = "SC" },
            new() { Code = "+249", Country = "Sudan", ISO2 = "SD" },
            new() { Code = "+250", Country = "Rwanda", ISO2 = "RW" },
            new() { Code = "+251", Country = "Ethiopia", ISO2 = "ET" },
            new() { Code = "+252", Country = "Somalia", ISO2 = "SO" },
            new() { Code = "+253", Country = "Djibouti", ISO2 = "DJ" },
            new() { Code = "+254", Country = "Kenya", ISO2 = "KE" },
            new() { Code = "+255", Country = "Tanzania", ISO2 = "TZ" },
            new() { Code = "+256", Country = "Uganda", ISO2 = "UG" },
            new() { Code = "+257", Country = "Burundi", ISO2 = "BI" },
            new() { Code = "+258", Country = "Mozambique", ISO2 = "MZ" },
            new() { Code = "+260", Country = "Zambia", ISO2 = "ZM" },
            new() { Code = "+261", Country = "Madagascar", ISO2 = "MG" },
            new() { Code = "+262", Country = "Réunion / Mayotte", ISO2 = "RE" },
            new() { Code = "+263", Country = "Zimbabwe", ISO2 = "ZW" },
            new() { Code = "+264", Country = "Namibia", ISO2 = "NA" },
            new() { Code = "+265", Country = "Malawi", ISO2 = "MW" },
            new() { Code = "+266", Country = "Lesotho", ISO2 = "LS" },
            new() { Code = "+267", Country = "Botswana", ISO2 = "BW" },
            new() { Code = "+268", Country = "Swaziland", ISO2 = "SZ" },
            new() { Code = "+269", Country = "Comoros", ISO2 = "KM" },
            new() { Code = "+290", Country = "Saint Helena", ISO2 = "SH" },
            new() { Code = "+291", Country = "Eritrea", ISO2 = "ER" },
            new() { Code = "+297", Country = "Aruba", ISO2 = "AW" },
            new() { Code = "+298", Country = "Faroe Islands", ISO2 = "FO" },
            new() { Code = "+299", Country = "Greenland", ISO2 = "GL" },
            new() { Code = "+350", Country = "Gibraltar", ISO2 = "GI" },
            new() { Code = "+351", Country = "Portugal", ISO2 = "PT" },
            new() { Code = "+352", Country = "Luxembourg", ISO2 = "LU" },
            new() { Code = "+353", Country = "Ireland", ISO2 = "IE" },
            new() { Code = "+354", Country = "Iceland", ISO2 = "IS" },
            new() { Code = "+355", Country = "Albania", ISO2 = "AL" },
            new() { Code = "+356", Country = "Malta", ISO2 = "MT" },
            new() { Code = "+357", Country = "Cyprus", ISO2 = "CY" },
            new() { Code = "+358", Country = "Finland", ISO2 = "FI" },
            new() { Code = "+359", Country = "Bulgaria", ISO2 = "BG" },
            new() { Code = "+370", Country = "Lithuania", ISO2 = "LT" },
            new() { Code = "+371", Country = "Latvia", ISO2 = "LV" },
            new() { Code = "+372", Country = "Estonia", ISO2 = "EE" },
            new() { Code = "+373", Country = "Moldova", ISO2 = "MD" },
            new() { Code = "+374", Country = "Armenia", ISO2 = "AM" },
            new() { Code = "+375", Country = "Belarus", ISO2 = "BY" },
            new() { Code = "+376", Country = "Andorra", ISO2 = "AD" },
            new() { Code = "+377", Country = "Monaco", ISO2 = "MC" },
            new() { Code = "+378", Country = "San Marino", ISO2 = "SM" },
            new() { Code = "+380", Country = "Ukraine", ISO2 = "UA" },
            new() { Code = "+381", Country = "Serbia", ISO2 = "RS" },
            new() { Code = "+382", Country = "Montenegro", ISO2 = "ME" },
            new() { Code = "+383", Country = "Kosovo", ISO2 = "XK" },
            new() { Code = "+385", Country = "Croatia", ISO2 = "HR" },
            new() { Code = "+386", Country = "Slovenia", ISO2 = "SI" },
            new() { Code = "+387", Country = "Bosnia and Herzegovina", ISO2 = "BA" },
            new() { Code = "+389", Country = "North Macedonia", ISO2 = "MK" },
            new() { Code = "+420", Country = "Czech Republic", ISO2 = "CZ" },
            new() { Code = "+421", Country = "Slovakia", ISO2 = "SK" },
            new() { Code = "+423", Country = "Liechtenstein", ISO2 = "LI" },
            new() { Code = "+500", Country = "Falkland Islands", ISO2 = "FK" },
            new() { Code = "+501", Country = "Belize", ISO2 = "BZ" },
            new() { Code = "+502", Country = "Guatemala", ISO2 = "GT" },
            new() { Code = "+503", Country = "El Salvador", ISO2 = "SV" },
            new() { Code = "+504", Country = "Honduras", ISO2 = "HN" },
            new() { Code = "+505", Country = "Nicaragua", ISO2 = "NI" },
            new() { Code = "+506", Country = "Costa Rica", ISO2 = "CR" },
            new() { Code = "+507", Country = "Panama", ISO2 = "PA" },
            new() { Code = "+508", Country = "Saint Pierre and Miquelon", ISO2 = "PM" },
            new() { Code = "+509", Country = "Haiti", ISO2 = "HT" },
            new() { Code = "+590", Country = "Guadeloupe", ISO2 = "GP" },
            new() { Code = "+591", Country = "Bolivia", ISO2 = "BO" },
            new() { Code = "+592", Country = "Guyana", ISO2 = "GY" },
            new() { Code = "+593", Country = "Ecuador", ISO2 = "EC" },
            new() { Code = "+594", Country = "French Guiana", ISO2 = "GF" },
            new() { Code = "+595", Country = "Paraguay", ISO2 = "PY" },
            new() { Code = "+596", Country = "Martinique", ISO2 = "MQ" },
            new() { Code = "+597", Country = "Suriname", ISO2 = "SR" },
            new() { Code = "+598", Country = "Uruguay", ISO2 = "UY" },
            new() { Code = "+599", Country = "Netherlands Antilles", ISO2 = "AN" },
            new() { Code = "+670", Country = "East Timor", ISO2 = "TL" },
            new() { Code = "+672", Country = "Antarctica", ISO2 = "AQ" },
            new() { Code = "+673", Country = "Brunei", ISO2 = "BN" },
            new() { Code = "+674", Country = "Nauru", ISO2 = "NR" },
            new() { Code = "+675", Country = "Papua New Guinea", ISO2 = "PG" },
            new() { Code = "+676", Country = "Tonga", ISO2 = "TO" },
            new() { Code = "+677", Country = "Solomon Islands", ISO2 = "SB" },
            new() { Code = "+678", Country = "Vanuatu", ISO2 = "VU" },
            new() { Code = "+679", Country = "Fiji", ISO2 = "FJ" },
            new() { Code = "+680", Country = "Palau", ISO2 = "PW" },
            new() { Code = "+681", Country = "Wallis and Futuna", ISO2 = "WF" },
            new() { Code = "+682", Country = "Cook Islands", ISO2 = "CK" },
            new() { Code = "+683", Country = "Niue", ISO2 = "NU" },
            new() { Code = "+685", Country = "Samoa", ISO2 = "WS" },
            new() { Code = "+686", Country = "Kiribati", ISO2 = "KI" },
            new() { Code = "+687", Country = "New Caledonia", ISO2 = "NC" },
            new() { Code = "+688", Country = "Tuvalu", ISO2 = "TV" },
            new() { Code = "+689", Country = "French Polynesia", ISO2 = "PF" },
            new() { Code = "+850", Country = "North Korea", ISO2 = "KP" },
            new() { Code = "+852", Country = "Hong Kong", ISO2 = "HK" },
            new() { Code = "+853", Country = "Macau", ISO2 = "MO" },
            new() { Code = "+855", Country = "Cambodia", ISO2 = "KH" },
            new() { Code = "+856", Country = "Laos", ISO2 = "LA" },
            new() { Code = "+880", Country = "Bangladesh", ISO2 = "BD" },
            new() { Code = "+886", Country = "Taiwan", ISO2 = "TW" },
            new() { Code = "+960", Country = "Maldives", ISO2 = "MV" },
            new() { Code = "+961", Country = "Lebanon", ISO2 = "LB" },
            new() { Code = "+962", Country = "Jordan", ISO2 = "JO" },
            new() { Code = "+963", Country = "Syria", ISO2 = "SY" },
            new() { Code = "+964", Country = "Iraq", ISO2 = "IQ" },
            new() { Code = "+965", Country = "Kuwait", ISO2 = "KW" },
            new() { Code = "+966", Country = "Saudi Arabia", ISO2 = "SA" },
            new() { Code = "+967", Country = "Yemen", ISO2 = "YE" },
            new() { Code = "+968", Country = "Oman", ISO2 = "OM" },
            new() { Code = "+970", Country = "Palestine", ISO2 = "PS" },
            new() { Code = "+971", Country = "United Arab Emirates", ISO2 = "AE" },
            new() { Code = "+972", Country = "Israel", ISO2 = "IL" },
            new() { Code = "+973", Country = "Bahrain", ISO2 = "BH" },
            new() { Code = "+974", Country = "Qatar", ISO2 = "QA" },
            new() { Code = "+975", Country = "Bhutan", ISO2 = "BT" },
            new() { Code = "+976", Country = "Mongolia", ISO2 = "MN" },
            new() { Code = "+977", Country = "Nepal", ISO2 = "NP" },
            new() { Code = "+992", Country = "Tajikistan", ISO2 = "TJ" },
            new() { Code = "+993", Country = "Turkmenistan", ISO2 = "TM" },
            new() { Code = "+994", Country = "Azerbaijan", ISO2 = "AZ" },
            new() { Code = "+995", Country = "Georgia", ISO2 = "GE" },
            new() { Code = "+996", Country = "Kyrgyzstan", ISO2 = "KG" },
            new() { Code = "+998", Country = "Uzbekistan", ISO2 = "UZ" }
        };

        /// <summary>
        /// Compares the whole two-letter code ordinally without regard to case, so "gb" and "GB"
        /// both return "+44". The match must cover the entire code, so " GB" with a space or "GBR"
        /// returns null. A null argument matches no entry because an instance string Equals with a
        /// null value returns false. An unmatched code makes FirstOrDefault return null, and the
        /// null-conditional ?.Code then passes that null back to the caller. Only codes stored in
        /// the list can match, so secondary codes for shared prefixes, such as "CA", return null.
        /// </summary>
        public static string? GetCountryCodeByISO2(string iso2) =>
            CountryCodeList.FirstOrDefault(x => x.ISO2.Equals(iso2, StringComparison.OrdinalIgnoreCase))?.Code;

        /// <summary>
        /// Matches when the stored name contains the argument anywhere, ignoring case, so a
        /// fragment can hit an unintended country. "Guinea" returns "+224" because that plain entry
        /// comes before Equatorial Guinea, Guinea-Bissau and Papua New Guinea. "niger" returns
        /// "+227" (Niger), and only "Nigeria" reaches "+234". "Congo" returns "+242", the Republic
        /// of the Congo, which precedes +243. An empty argument is contained in every name, so the
        /// first entry wins and the result is "+1". A null argument makes string.Contains throw
        /// ArgumentNullException. Combined names such as "Réunion / Mayotte" match either part, so
        /// "Mayotte" returns "+262".
        /// </summary>
        public static string? GetCountryCodeByName(string countryName) =>
            CountryCodeList.FirstOrDefault(x => x.Country.Contains(countryName, StringComparison.OrdinalIgnoreCase))?.Code;

        /// <summary>
        /// Returns the whole entry rather than just one field, so a caller can recover the name and
        /// two-letter code from a prefix. The argument must equal a stored prefix exactly,
        /// including the leading plus sign. "+44" finds the United Kingdom entry, while "44",
        /// "+044" or "+44 " return null. Ignoring case has no effect here because prefixes hold
        /// only digits and a plus sign. The result is the list's own object as returned by
        /// FirstOrDefault, so any change a caller makes to it also appears in later lookups. For +1
        /// the stored entry is "US", and no separate Canada entry exists.
        /// </summary>
        public static CountryCodeInfo? GetCountryInfoByCode(string code) =>
            CountryCodeList.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
    }

}
