/*
 * Holds the business's home currency settings as observable properties, with data types for its
 * counted notes and coins and for the foreign currencies billing accepts. Changing CurrencyDecimal
 * also raises change notices for CurrencyStringFormat and CurrencyExcelFormat, which are computed
 * from it on each read. Currencies builds its list from the static Catalogue on first access,
 * through the LoadDefaultCurrencies iterator, and keeps that list for later reads.
 * MultipleCurrencyMd hands rate refreshes to PelbeVanForex, passing itself, and RatesChanged
 * re-announces its collection so bindings read the rows again. The properties marked JsonIgnore
 * are computed or screen-only, so Newtonsoft leaves them out when the settings are serialized.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The home currency of the business (PelbevanPref._CurrencyList, the `pelbevan_pref` row of
    /// mode 'Currency'): its ISO code, symbol, names and decimal places, the notes and coins counted
    /// at the counter (CurrencySet) and the foreign currencies billing accepts (MultiCurrency).
    /// </summary>
    public partial class CurrencyList : ObservableObject
    {
        /// <summary>
        /// The generated setter raises PropertyChanged for ISO alone; unlike CurrencyDecimal, no
        /// derived property is notified with it. Within this file, ISO is what sets one catalogue
        /// currency apart from another, since symbols repeat.
        /// </summary>
        [ObservableProperty]
        public partial string ISO { get; set; } = "";

        /// <summary>
        /// Not unique: the Catalogue gives "$" to the Australian, Canadian and United States
        /// dollars, among others, and "kr" to the Danish, Icelandic, Norwegian and Swedish
        /// currencies. The symbol alone therefore cannot identify a currency.
        /// </summary>
        [ObservableProperty]
        public partial string Symbol { get; set; } = "";

        /// <summary>The currency's name as written after an amount in words (e.g. "Rupees").</summary>
        [ObservableProperty]
        public partial string Currency { get; set; } = "";

        /// <summary>The name of its fractional unit in words (e.g. "Paise").</summary>
        [ObservableProperty]
        public partial string FunctionalUnit { get; set; } = "";

        /// <summary>Decimal places amounts are rounded and shown to.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CurrencyStringFormat), nameof(CurrencyExcelFormat))]
        [DefaultValue(2)]
        public partial int CurrencyDecimal { get; set; } = 2;

        /// <summary>The notes and coins counted when a counter or day is closed.</summary>
        [ObservableProperty]
        public partial ObservableCollection<CurrencyDenominationSingle> CurrencySet { get; set; } = new();

        /// <summary>The foreign currencies billing accepts, with their rates.</summary>
        [ObservableProperty]
        public partial MultipleCurrencyMd MultiCurrency { get; set; } = new();

        /// <summary>string.Format pattern of an amount, e.g. "{0:N2}".</summary>
        [JsonIgnore]
        public string CurrencyStringFormat => "{0:N" + Math.Max(0, CurrencyDecimal) + "}";

        /// <summary>Excel number format of an amount, e.g. "#,##0.00".</summary>
        [JsonIgnore]
        public string CurrencyExcelFormat => CurrencyDecimal > 0 ? "#,##0." + new string('0', CurrencyDecimal) : "#,##0";

        /// <summary>
        /// Null until Currencies is first read. The ??= then fills it once, and every later read
        /// returns the same list instead of enumerating the Catalogue again. Newtonsoft does not
        /// serialize private fields by default, and Currencies is JsonIgnore, so the catalogue
        /// never goes into the stored settings.
        /// </summary>
        private List<Currency> _currencies;

        /// <summary>Every currency of the world (the catalogue of LoadDefaultCurrencies).</summary>
        [JsonIgnore]
        public IReadOnlyList<Currency> Currencies => _currencies ??= LoadDefaultCurrencies().ToList();

        /// <summary>
        /// The circulating currencies: the country or territory using it, name, symbol, ISO 4217
        /// code, fractional unit and how many fractional units make one (100 gives 2 decimals).
        /// </summary>
        public IEnumerable<Currency> LoadDefaultCurrencies()
        {
            // The tuple elements have no names, so this deconstruction relies on each Catalogue
            // row keeping the order country, currency name, symbol, ISO code, fractional unit,
            // units per whole. Swapping two strings in a row would compile but fill the wrong
            // properties. Because this is an iterator, nothing runs until the result is
            // enumerated, and each enumeration builds a fresh set of Currency values. A caller
            // using this method directly instead of Currencies gets new values on every call.
            foreach (var (state, name, symbol, iso, fraction, toBasic) in Catalogue)
                yield return new Currency
                {
                    StateOrTerritory = state,
                    CurrencyName = name,
                    Symbol = symbol,
                    ISO = iso,
                    FractionalUnit = fraction,
                    NumberToBasic = toBasic
                };
        }

        /// <summary>
        /// There is one row per country or territory, not per currency, so a shared currency
        /// appears more than once. EUR is listed for each euro country, and XOF for both Ivory
        /// Coast and Senegal. A lookup by ISO therefore meets several rows; for example,
        /// FirstOrDefault on "EUR" returns the Austria row. Most rows have 100 units per whole. The
        /// 1000 rows (such as BHD, KWD, OMR, TND) give three decimals. The 5 rows (MGA, MRU) and
        /// the 10 row (VND) do not follow the 100 = two decimals pattern in the same way, because 5
        /// is not a power of ten.
        /// </summary>
        private static readonly (string, string, string, string, string, int)[] Catalogue =
        {
            ("Afghanistan", "Afghan afghani", "؋", "AFN", "Pul", 100),
            ("Albania", "Albanian lek", "L", "ALL", "Qindarka", 100),
            ("Algeria", "Algerian dinar", "د.ج", "DZD", "Santeem", 100),
            ("Angola", "Angolan kwanza", "Kz", "AOA", "Cêntimo", 100),
            ("Argentina", "Argentine peso", "$", "ARS", "Centavo", 100),
            ("Armenia", "Armenian dram", "֏", "AMD", "Luma", 100),
            ("Australia", "Australian dollar", "$", "AUD", "Cent", 100),
            ("Austria", "Euro", "€", "EUR", "Cent", 100),
            ("Azerbaijan", "Azerbaijani manat", "₼", "AZN", "Qəpik", 100),
            ("Bahamas", "Bahamian dollar", "$", "BSD", "Cent", 100),
            ("Bahrain", "Bahraini dinar", ".د.ب", "BHD", "Fils", 1000),
            ("Bangladesh", "Bangladeshi taka", "৳", "BDT", "Poisha", 100),
            ("Barbados", "Barbadian dollar", "$", "BBD", "Cent", 100),
            ("Belarus", "Belarusian ruble", "Br", "BYN", "Kapiejka", 100),
            ("Belgium", "Euro", "€", "EUR", "Cent", 100),
            ("Belize", "Belize dollar", "$", "BZD", "Cent", 100),
            ("Bhutan", "Bhutanese ngultrum", "Nu.", "BTN", "Chetrum", 100),
            ("Bolivia", "Bolivian boliviano", "Bs.", "BOB", "Centavo", 100),
            ("Bosnia and Herzegovina", "Bosnia and Herzegovina convertible mark", "KM", "BAM", "Fening", 100),
            ("Botswana", "Botswana pula", "P", "BWP", "Thebe", 100),
            ("Brazil", "Brazilian real", "R$", "BRL", "Centavo", 100),
            ("Brunei", "Brunei dollar", "$", "BND", "Sen", 100),
            ("Bulgaria", "Bulgarian lev", "лв.", "BGN", "Stotinka", 100),
            ("Burundi", "Burundian franc", "Fr", "BIF", "Centime", 100),
            ("Cambodia", "Cambodian riel", "៛", "KHR", "Sen", 100),
            ("Cameroon", "Central African CFA franc", "Fr", "XAF", "Centime", 100),
            ("Canada", "Canadian dollar", "$", "CAD", "Cent", 100),
            ("Chile", "Chilean peso", "$", "CLP", "Centavo", 100),
            ("China", "Renminbi", "¥", "CNY", "Fen", 100),
            ("Colombia", "Colombian peso", "$", "COP", "Centavo", 100),
            ("Costa Rica", "Costa Rican colón", "₡", "CRC", "Céntimo", 100),
            ("Croatia", "Euro", "€", "EUR", "Cent", 100),
            ("Cuba", "Cuban peso", "$", "CUP", "Centavo", 100),
            ("Cyprus", "Euro", "€", "EUR", "Cent", 100),
            ("Czech Republic", "Czech koruna", "Kč", "CZK", "Haléř", 100),
            ("Democratic Republic of the Congo", "Congolese franc", "Fr", "CDF", "Centime", 100),
            ("Denmark", "Danish krone", "kr", "DKK", "Øre", 100),
            ("Djibouti", "Djiboutian franc", "Fr", "DJF", "Centime", 100),
            ("Dominican Republic", "Dominican peso", "$", "DOP", "Centavo", 100),
            ("Egypt", "Egyptian pound", "£", "EGP", "Piastre", 100),
            ("Eritrea", "Eritrean nakfa", "Nfk", "ERN", "Cent", 100),
            ("Estonia", "Euro", "€", "EUR", "Cent", 100),
            ("Ethiopia", "Ethiopian birr", "Br", "ETB", "Santim", 100),
            ("Fiji", "Fijian dollar", "$", "FJD", "Cent", 100),
            ("Finland", "Euro", "€", "EUR", "Cent", 100),
            ("France", "Euro", "€", "EUR", "Cent", 100),
            ("Gambia", "Gambian dalasi", "D", "GMD", "Butut", 100),
            ("Georgia", "Georgian lari", "₾", "GEL", "Tetri", 100),
            ("Germany", "Euro", "€", "EUR", "Cent", 100),
            ("Ghana", "Ghanaian cedi", "₵", "GHS", "Pesewa", 100),
            ("Greece", "Euro", "€", "EUR", "Cent", 100),
            ("Guatemala", "Guatemalan quetzal", "Q", "GTQ", "Centavo", 100),
            ("Guinea", "Guinean franc", "Fr", "GNF", "Centime", 100),
            ("Guyana", "Guyanese dollar", "$", "GYD", "Cent", 100),
            ("Haiti", "Haitian gourde", "G", "HTG", "Centime", 100),
            ("Honduras", "Honduran lempira", "L", "HNL", "Centavo", 100),
            ("Hong Kong", "Hong Kong dollar", "$", "HKD", "Cent", 100),
            ("Hungary", "Hungarian forint", "Ft", "HUF", "Fillér", 100),
            ("Iceland", "Icelandic króna", "kr", "ISK", "Eyrir", 100),
            ("India", "Indian rupee", "₹", "INR", "Paisa", 100),
            ("Indonesia", "Indonesian rupiah", "Rp", "IDR", "Sen", 100),
            ("Iran", "Iranian rial", "﷼", "IRR", "Dinar", 100),
            ("Iraq", "Iraqi dinar", "ع.د", "IQD", "Fils", 1000),
            ("Ireland", "Euro", "€", "EUR", "Cent", 100),
            ("Israel", "Israeli new shekel", "₪", "ILS", "Agora", 100),
            ("Italy", "Euro", "€", "EUR", "Cent", 100),
            ("Ivory Coast", "West African CFA franc", "Fr", "XOF", "Centime", 100),
            ("Jamaica", "Jamaican dollar", "$", "JMD", "Cent", 100),
            ("Japan", "Japanese yen", "¥", "JPY", "Sen", 100),
            ("Jordan", "Jordanian dinar", "د.ا", "JOD", "Piastre", 100),
            ("Kazakhstan", "Kazakhstani tenge", "₸", "KZT", "Tïın", 100),
            ("Kenya", "Kenyan shilling", "Sh", "KES", "Cent", 100),
            ("Kuwait", "Kuwaiti dinar", "د.ك", "KWD", "Fils", 1000),
            ("Kyrgyzstan", "Kyrgyzstani som", "с", "KGS", "Tyiyn", 100),
            ("Laos", "Lao kip", "₭", "LAK", "Att", 100),
            ("Latvia", "Euro", "€", "EUR", "Cent", 100),
            ("Lebanon", "Lebanese pound", "ل.ل", "LBP", "Piastre", 100),
            ("Liberia", "Liberian dollar", "$", "LRD", "Cent", 100),
            ("Libya", "Libyan dinar", "ل.د", "LYD", "Dirham", 1000),
            ("Lithuania", "Euro", "€", "EUR", "Cent", 100),
            ("Luxembourg", "Euro", "€", "EUR", "Cent", 100),
            ("Macau", "Macanese pataca", "P", "MOP", "Avo", 100),
            ("Madagascar", "Malagasy ariary", "Ar", "MGA", "Iraimbilanja", 5),
            ("Malawi", "Malawian kwacha", "MK", "MWK", "Tambala", 100),
            ("Malaysia", "Malaysian ringgit", "RM", "MYR", "Sen", 100),
            ("Maldives", "Maldivian rufiyaa", ".ރ", "MVR", "Laari", 100),
            ("Malta", "Euro", "€", "EUR", "Cent", 100),
            ("Mauritania", "Mauritanian ouguiya", "UM", "MRU", "Khoums", 5),
            ("Mauritius", "Mauritian rupee", "₨", "MUR", "Cent", 100),
            ("Mexico", "Mexican peso", "$", "MXN", "Centavo", 100),
            ("Moldova", "Moldovan leu", "L", "MDL", "Ban", 100),
            ("Mongolia", "Mongolian tögrög", "₮", "MNT", "Möngö", 100),
            ("Morocco", "Moroccan dirham", "د.م.", "MAD", "Centime", 100),
            ("Mozambique", "Mozambican metical", "MT", "MZN", "Centavo", 100),
            ("Myanmar", "Burmese kyat", "Ks", "MMK", "Pya", 100),
            ("Namibia", "Namibian dollar", "$", "NAD", "Cent", 100),
            ("Nepal", "Nepalese rupee", "रू", "NPR", "Paisa", 100),
            ("Netherlands", "Euro", "€", "EUR", "Cent", 100),
            ("New Zealand", "New Zealand dollar", "$", "NZD", "Cent", 100),
            ("Nicaragua", "Nicaraguan córdoba", "C$", "NIO", "Centavo", 100),
            ("Nigeria", "Nigerian naira", "₦", "NGN", "Kobo", 100),
            ("North Korea", "North Korean won", "₩", "KPW", "Chon", 100),
            ("North Macedonia", "Macedonian denar", "ден", "MKD", "Deni", 100),
            ("Norway", "Norwegian krone", "kr", "NOK", "Øre", 100),
            ("Oman", "Omani rial", "ر.ع.", "OMR", "Baisa", 1000),
            ("Pakistan", "Pakistani rupee", "₨", "PKR", "Paisa", 100),
            ("Panama", "Panamanian balboa", "B/.", "PAB", "Centésimo", 100),
            ("Papua New Guinea", "Papua New Guinean kina", "K", "PGK", "Toea", 100),
            ("Paraguay", "Paraguayan guaraní", "₲", "PYG", "Céntimo", 100),
            ("Peru", "Peruvian sol", "S/", "PEN", "Céntimo", 100),
            ("Philippines", "Philippine peso", "₱", "PHP", "Sentimo", 100),
            ("Poland", "Polish złoty", "zł", "PLN", "Grosz", 100),
            ("Portugal", "Euro", "€", "EUR", "Cent", 100),
            ("Qatar", "Qatari riyal", "ر.ق", "QAR", "Dirham", 100),
            ("Romania", "Romanian leu", "lei", "RON", "Ban", 100),
            ("Russia", "Russian ruble", "₽", "RUB", "Kopeck", 100),
            ("Rwanda", "Rwandan franc", "Fr", "RWF", "Centime", 100),
            ("Saudi Arabia", "Saudi riyal", "ر.س", "SAR", "Halala", 100),
            ("Senegal", "West African CFA franc", "Fr", "XOF", "Centime", 100),
            ("Serbia", "Serbian dinar", "дин.", "RSD", "Para", 100),
            ("Seychelles", "Seychellois rupee", "₨", "SCR", "Cent", 100),
            ("Sierra Leone", "Sierra Leonean leone", "Le", "SLE", "Cent", 100),
            ("Singapore", "Singapore dollar", "$", "SGD", "Cent", 100),
            ("Slovakia", "Euro", "€", "EUR", "Cent", 100),
            ("Slovenia", "Euro", "€", "EUR", "Cent", 100),
            ("Somalia", "Somali shilling", "Sh", "SOS", "Cent", 100),
            ("South Africa", "South African rand", "R", "ZAR", "Cent", 100),
            ("South Korea", "South Korean won", "₩", "KRW", "Jeon", 100),
            ("South Sudan", "South Sudanese pound", "£", "SSP", "Piastre", 100),
            ("Spain", "Euro", "€", "EUR", "Cent", 100),
            ("Sri Lanka", "Sri Lankan rupee", "Rs", "LKR", "Cent", 100),
            ("Sudan", "Sudanese pound", "ج.س.", "SDG", "Piastre", 100),
            ("Suriname", "Surinamese dollar", "$", "SRD", "Cent", 100),
            ("Sweden", "Swedish krona", "kr", "SEK", "Öre", 100),
            ("Switzerland", "Swiss franc", "Fr.", "CHF", "Rappen", 100),
            ("Syria", "Syrian pound", "£", "SYP", "Piastre", 100),
            ("Taiwan", "New Taiwan dollar", "$", "TWD", "Cent", 100),
            ("Tajikistan", "Tajikistani somoni", "SM", "TJS", "Diram", 100),
            ("Tanzania", "Tanzanian shilling", "Sh", "TZS", "Cent", 100),
            ("Thailand", "Thai baht", "฿", "THB", "Satang", 100),
            ("Trinidad and Tobago", "Trinidad and Tobago dollar", "$", "TTD", "Cent", 100),
            ("Tunisia", "Tunisian dinar", "د.ت", "TND", "Millime", 1000),
            ("Turkey", "Turkish lira", "₺", "TRY", "Kuruş", 100),
            ("Turkmenistan", "Turkmenistan manat", "m", "TMT", "Tenge", 100),
            ("Uganda", "Ugandan shilling", "Sh", "UGX", "Cent", 100),
            ("Ukraine", "Ukrainian hryvnia", "₴", "UAH", "Kopiyka", 100),
            ("United Arab Emirates", "United Arab Emirates dirham", "د.إ", "AED", "Fils", 100),
            ("United Kingdom", "Pound sterling", "£", "GBP", "Penny", 100),
            ("United States", "United States dollar", "$", "USD", "Cent", 100),
            ("Uruguay", "Uruguayan peso", "$", "UYU", "Centésimo", 100),
            ("Uzbekistan", "Uzbekistani sum", "so'm", "UZS", "Tiyin", 100),
            ("Venezuela", "Venezuelan bolívar", "Bs.", "VES", "Céntimo", 100),
            ("Vietnam", "Vietnamese đồng", "₫", "VND", "Hào", 10),
            ("Yemen", "Yemeni rial", "﷼", "YER", "Fils", 100),
            ("Zambia", "Zambian kwacha", "ZK", "ZMW", "Ngwee", 100),
            ("Zimbabwe", "Zimbabwe gold", "ZiG", "ZWG", "Cent", 100),
        };
    }

    /// <summary>A note or coin of the home currency, counted at closing.</summary>
    public partial class CurrencyDenominationSingle : ObservableObject
    {
        /// <summary>Its value, e.g. 500 or 0.5.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayAmount))]
        public partial double amt { get; set; }

        /// <summary>Counted at closing (unticked denominations are left out).</summary>
        [ObservableProperty]
        [DefaultValue(true)]
        public partial bool bill { get; set; } = true;

        /// <summary>The value as shown on the counting sheet: "500", "0.50".</summary>
        [JsonIgnore]
        public string DisplayAmount =>
            amt == Math.Floor(amt)
                ? amt.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                : amt.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Both amt and bill are value types, so changing the copy's value or tick leaves the
        /// original denomination in CurrencySet as it was. DisplayAmount is computed, so the copy
        /// shows its own amt. For example, a copy of 0.5 with amt set to 2 shows "2" while the
        /// original still shows "0.50".
        /// </summary>
        public CurrencyDenominationSingle ShallowCopy() => (CurrencyDenominationSingle)MemberwiseClone();
    }

    /// <summary>
    /// The foreign currencies billing accepts (CurrencyList.MultiCurrency): one row per currency with
    /// its rates as foreign money per unit of home currency. PelbeVanForex fills it from the
    /// counter-rate table.
    /// </summary>
    public partial class MultipleCurrencyMd : ObservableObject
    {
        /// <summary>Bills may be paid in the listed currencies.</summary>
        [ObservableProperty]
        public partial bool IsActive { get; set; }

        /// <summary>The margin (percent) of the older settings: foreign cash bought at the market rate less this.</summary>
        [ObservableProperty]
        public partial double BuyingPercent { get; set; }

        /// <summary>
        /// The property has the same name as the outer CurrencyList class; inside this class, the
        /// name means this collection. Assigning a new collection raises PropertyChanged through
        /// the generated setter. Adding or removing rows raises the collection's own events, and
        /// changing a rate on an existing row raises only that CurrencyValuesMd's notice.
        /// </summary>
        [ObservableProperty]
        public partial ObservableCollection<CurrencyValuesMd> CurrencyList { get; set; } = new();

        /// <summary>Tells bindings the rates in CurrencyList changed.</summary>
        public void RatesChanged()
        {
            // Raised even though the collection instance is unchanged. Bindings to the property
            // re-read it and pick up rows whose rates were changed in place, including views that
            // do not listen to each row's own events.
            OnPropertyChanged(nameof(CurrencyList));
            // IsActive is re-announced together with the list, so anything bound to it is
            // re-evaluated after a rate refresh. The value itself is not touched here.
            OnPropertyChanged(nameof(IsActive));
        }

        /// <summary>Fetches today's rates for the currencies whose rate is older and updates the rows in place.</summary>
        public async Task UpdateRates()
        {
            // Passes this instance, so the refresh works on this object's CurrencyList rows, not
            // on a copy. The returned task completes only when that call does. Any exception it
            // throws comes out of the await and reaches whoever awaits UpdateRates.
            await PelbeVanForex.RefreshCounterRatesAsync(this);
        }
    }

    /// <summary>One accepted foreign currency with its rates (foreign per unit of home currency).</summary>
    public partial class CurrencyValuesMd : ObservableObject
    {
        /// <summary>
        /// Starts as a new empty Currency, so a freshly added row never has a null Currency before
        /// one is picked from the catalogue. The property has the same name as its type, so inside
        /// this class Currency can mean either, depending on context.
        /// </summary>
        [ObservableProperty]
        public partial Currency Currency { get; set; } = new();

        /// <summary>The market rate.</summary>
        [ObservableProperty]
        public partial double ConvValue { get; set; }

        /// <summary>
        /// Expressed like the other rates, as foreign money per unit of home currency. For example,
        /// at 0.012, 1000 home units convert to 12 foreign units. The value is kept as set; nothing
        /// in this class derives it from ConvValue or from BuyingPercent.
        /// </summary>
        [ObservableProperty]
        public partial double SellingRate { get; set; }

        /// <summary>The rate foreign cash is taken at the counter.</summary>
        [ObservableProperty]
        public partial double BuyingRate { get; set; }
    }
}
