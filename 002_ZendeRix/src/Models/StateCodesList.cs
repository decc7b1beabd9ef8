/*
 * Builds an in-memory catalogue of countries, each with its two- and three-letter ISO codes and a
 * list of its states, provinces or regions. LoadDefault appends hard-coded data to countryList in
 * two stages: four countries written out as full objects, then a table of tuples expanded in a
 * loop. It then reads the runtime currency list and adds an entry, with no ISO codes and no
 * regions, for each distinct StateOrTerritory label that doesn't already match a country name.
 * Last, it reorders countryList alphabetically in place. countryList is the state that goes to and
 * from JSON; _tempSingle is kept out of JSON and, among the code shown, only Dispose touches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;
using System.Data;
using System.Xml.Serialization;


namespace ZendeRix.Models
{
    /// <summary>
    /// Holds the country catalogue as a public list so it can be serialised and bound. A new
    /// instance starts with an empty countryList and stays empty until LoadDefault is called.
    /// LoadDefault appends rather than replaces, so entries already present are kept, take part in
    /// the currency duplicate check and are sorted along with the rest, while the built-in
    /// countries are added again.
    /// </summary>
    public class StateCodesList : IDisposable
    {
        /// <summary>
        /// Each entry pairs a country name with its ISO codes and a collection of regions. Region
        /// codes are unique only within one country: "WA" is Washington under the United States and
        /// Western Australia under Australia, so a lookup by code has to choose the country first.
        /// Entries that come from currency labels have empty ISO codes and an empty region list, so
        /// a search by ISO code or region never reaches them.
        /// </summary>
        public List<CountrySingle> countryList { get; set; } = new List<CountrySingle>();

        /// <summary>
        /// Newtonsoft's JsonIgnore keeps this scratch instance out of serialised output, so it is
        /// neither written nor restored and only countryList survives a JSON round trip. It is
        /// created when the object is constructed, so Dispose can call into it without a null check
        /// unless some caller has set the property to null.
        /// </summary>
        [JsonIgnore]
        public CountrySingle _tempSingle { get; set; } = new CountrySingle();
        /// <summary>
        /// Releases the catalogue by emptying countryList and disposing the scratch entry.
        /// countryList stays the same List object, now empty, so a later LoadDefault call fills it
        /// again from scratch.
        /// </summary>
        public void Dispose()
        {
            // Clear only drops the references held by the list. This method does not dispose the
            // CountrySingle objects themselves, so anything else that still holds one finds its
            // state as it was.
            countryList.Clear();
            // Runs after the clear, so if disposing the scratch entry throws, countryList is
            // already empty when the exception leaves Dispose.
            _tempSingle.Dispose();
        }
        /// <summary>
        /// Fills countryList from built-in data and from the runtime currency list, then sorts it.
        /// countryList is not cleared first, and the built-in countries are added with no duplicate
        /// check, so every call adds another copy of each of them. Only the entries taken from
        /// currency data are checked against names already in the list. Any exception in the
        /// currency step is swallowed, so the method still finishes with at least the built-in
        /// countries, sorted.
        /// </summary>
        public void LoadDefault()
        {
            // India
            var indiaStates = new CountrySingle()
            {
                country = "India",
                ISO2 = "IN",
                ISO3 = "IND",
                list = new ObservableCollection<StateCodes>
                {
                    new StateCodes { code = "01", name = "Jammu & Kashmir" },
                    new StateCodes { code = "02", name = "Himachal Pradesh" },
                    new StateCodes { code = "03", name = "Punjab" },
                    new StateCodes { code = "04", name = "Chandigarh" },
                    new StateCodes { code = "05", name = "Uttranchal" },
                    new StateCodes { code = "06", name = "Haryana" },
                    new StateCodes { code = "07", name = "Delhi" },
                    new StateCodes { code = "08", name = "Rajasthan" },
                    new StateCodes { code = "09", name = "Uttar Pradesh" },
                    new StateCodes { code = "10", name = "Bihar" },
                    new StateCodes { code = "11", name = "Sikkim" },
                    new StateCodes { code = "12", name = "Arunachal Pradesh" },
                    new StateCodes { code = "13", name = "Nagaland" },
                    new StateCodes { code = "14", name = "Manipur" },
                    new StateCodes { code = "15", name = "Mizoram" },
                    new StateCodes { code = "16", name = "Tripura" },
                    new StateCodes { code = "17", name = "Meghalaya" },
                    new StateCodes { code = "18", name = "Assam" },
                    new StateCodes { code = "19", name = "West Bengal" },
                    new StateCodes { code = "20", name = "Jharkhand" },
                    new StateCodes { code = "21", name = "Orissa" },
                    new StateCodes { code = "22", name = "Chhattisgarh" },
                    new StateCodes { code = "23", name = "Madhya Pradesh" },
                    new StateCodes { code = "24", name = "Gujarat" },
                    new StateCodes { code = "25", name = "Daman & Diu" },
                    new StateCodes { code = "26", name = "Dadra & Nagar Haveli" },
                    new StateCodes { code = "27", name = "Maharashtra" },
                    new StateCodes { code = "28", name = "Andhra Pradesh (Old)" },
                    new StateCodes { code = "29", name = "Karnataka" },
                    new StateCodes { code = "30", name = "Goa" },
                    new StateCodes { code = "31", name = "Lakshadweep" },
                    new StateCodes { code = "32", name = "Kerala" },
                    new StateCodes { code = "33", name = "Tamil Nadu" },
                    new StateCodes { code = "34", name = "Pondicherry" },
                    new StateCodes { code = "35", name = "Andaman & Nicobar Islands" },
                    new StateCodes { code = "36", name = "Telangana" },
                    new StateCodes { code = "37", name = "Andhra Pradesh (New)" },
                    new StateCodes { code = "38", name = "Ladakh" },
                    new StateCodes { code = "97", name = "Other Territory" },
                    new StateCodes { code = "99", name = "Centre Jurisdiction" }
                }
            };

            // Saudi Arabia
            var saudiArabiaProvinces = new CountrySingle()
            {
                country = "Saudi Arabia",
                ISO2 = "SA",
                ISO3 = "SAU",
                list = new ObservableCollection<StateCodes>
                {
                    new StateCodes { name = "Asir Province" },
                    new StateCodes { name = "Al-Bahah Province" },
                    new StateCodes { name = "Al-Jawf Province" },
                    new StateCodes { name = "Al-Qassim Province" },
                    new StateCodes { name = "Eastern Province" },
                    new StateCodes { name = "Ḥail Province" },
                    new StateCodes { name = "Jazan Province" },
                    new StateCodes { name = "Mecca Province" },
                    new StateCodes { name = "Medina Province" },
                    new StateCodes { name = "Najran Province" },
                    new StateCodes { name = "Northern Borders Province" },
                    new StateCodes { name = "Riyadh Province" },
                    new StateCodes { name = "Tabuk Province" }
                }
            };

            // United Arab Emirates
            var uaeEmirates = new CountrySingle()
            {
                country = "United Arab Emirates",
                ISO2 = "AE",
                ISO3 = "ARE",
                list = new ObservableCollection<StateCodes>
                {
                    new StateCodes { name = "Abu Dhabi" },
                    new StateCodes { name = "Ajman" },
                    new StateCodes { name = "Dubai" },
                    new StateCodes { name = "Fujairah" },
                    new StateCodes { name = "Ras Al Khaimah" },
                    new StateCodes { name = "Sharjah" },
                    new StateCodes { name = "Umm Al Quwain" }
                }
            };

            // United States
            var usStates = new CountrySingle()
            {
                country = "United States of America",
                ISO2 = "US",
                ISO3 = "USA",
                list = new ObservableCollection<StateCodes>
                {
                    new StateCodes { code = "AL", name = "Alabama" },
                    new StateCodes { code = "AK", name = "Alaska" },
                    new StateCodes { code = "AZ", name = "Arizona" },
                    new StateCodes { code = "AR", name = "Arkansas" },
                    new StateCodes { code = "CA", name = "California" },
                    new StateCodes { code = "CO", name = "Colorado" },
                    new StateCodes { code = "CT", name = "Connecticut" },
                    new StateCodes { code = "DE", name = "Delaware" },
                    new StateCodes { code = "FL", name = "Florida" },
                    new StateCodes { code = "GA", name = "Georgia" },
                    new StateCodes { code = "HI", name = "Hawaii" },
                    new StateCodes { code = "ID", name = "Idaho" },
                    new StateCodes { code = "IL", name = "Illinois" },
                    new StateCodes { code = "IN", name = "Indiana" },
                    new StateCodes { code = "IA", name = "IOWA" },
                    new StateCodes { code = "KS", name = "Kansas" },
                    new StateCodes { code = "KY", name = "Kentucky" },
                    new StateCodes { code = "LA", name = "Louisiana" },
                    new StateCodes { code = "ME", name = "Maine" },
                    new StateCodes { code = "MD", name = "Maryland" },
                    new StateCodes { code = "MA", name = "Massachusetts" },
                    new StateCodes { code = "MI", name = "Michigan" },
                    new StateCodes { code = "MN", name = "Minnesota" },
                    new StateCodes { code = "MS", name = "Mississippi" },
                    new StateCodes { code = "MO", name = "Missouri" },
                    new StateCodes { code = "MT", name = "Montana" },
                    new StateCodes { code = "NE", name = "Nebraska" },
                    new StateCodes { code = "NV", name = "Nevada" },
                    new StateCodes { code = "NH", name = "New Hampshire" },
                    new StateCodes { code = "NJ", name = "New Jersey" },
                    new StateCodes { code = "NM", name = "New Mexico" },
                    new StateCodes { code = "NY", name = "New York" },
                    new StateCodes { code = "NC", name = "North Carolina" },
                    new StateCodes { code = "ND", name = "North Dakota" },
                    new StateCodes { code = "OH", name = "Ohio" },
                    new StateCodes { code = "OK", name = "Oklahoma" },
                    new StateCodes { code = "OR", name = "Oregon" },
                    new StateCodes { code = "PA", name = "Pennsylvania" },
                    new StateCodes { code = "RI", name = "Rhode Island" },
                    new StateCodes { code = "SC", name = "South Carolina" },
                    new StateCodes { code = "SD", name = "South Dakota" },
                    new StateCodes { code = "TN", name = "Tennessee" },
                    new StateCodes { code = "TX", name = "Texas" },
                    new StateCodes { code = "UT", name = "Utah" },
                    new StateCodes { code = "VT", name = "Vermont" },
                    new StateCodes { code = "VA", name = "Virginia" },
                    new StateCodes { code = "WA", name = "Washington" },
                    new StateCodes { code = "WV", name = "West Virginia" },
                    new StateCodes { code = "WI", name = "Wisconsin" },
                    new StateCodes { code = "WY", name = "Wyoming" }
                }
            };

            // Add the first four countries to the list
            countryList.Add(indiaStates.ShallowCopy());
            // India's codes are two-digit strings kept as text so leading zeros such as "01"
            // survive, and they run from "01" to "38" and then jump to "97" and "99". Saudi Arabia
            // and the United Arab Emirates, added next, set only a name on each region and assign
            // no code, so code reading these lists must not assume every region has one.
            countryList.Add(saudiArabiaProvinces.ShallowCopy());
            countryList.Add(uaeEmirates.ShallowCopy());
            // The list receives whatever ShallowCopy returns rather than the locals built above.
            // Those locals are not used after these four calls, so from here on the countries are
            // reachable only through countryList.
            countryList.Add(usStates.ShallowCopy());

            // Further countries with their region codes
            var countriesToAdd = new[]
            {
                (Name: "United Kingdom", ISO2: "GB", ISO3: "GBR",
                 Items: new[]
                 {
                    ("ENG", "England"), ("SCT", "Scotland"), ("WLS", "Wales"), ("NIR", "Northern Ireland")
                 }),
                (Name: "Australia", ISO2: "AU", ISO3: "AUS",
                 Items: new[]
                 {
                    ("NSW", "New South Wales"), ("VIC", "Victoria"), ("QLD", "Queensland"),
                    ("WA", "Western Australia"), ("SA", "South Australia"), ("TAS", "Tasmania"),
                    ("ACT", "Australian Capital Territory"), ("NT", "Northern Territory")
                 }),
                (Name: "Canada", ISO2: "CA", ISO3: "CAN",
                 Items: new[]
                 {
                    ("AB", "Alberta"), ("BC", "British Columbia"), ("MB", "Manitoba"),
                    ("NB", "New Brunswick"), ("NL", "Newfoundland and Labrador"),
                    ("NS", "Nova Scotia"), ("ON", "Ontario"), ("PE", "Prince Edward Island"),
                    ("QC", "Quebec"), ("SK", "Saskatchewan"), ("NT", "Northwest Territories"),
                    ("NU", "Nunavut"), ("YT", "Yukon")
                 }),
                (Name: "Germany", ISO2: "DE", ISO3: "DEU",
                 Items: new[]
                 {
                    ("BW", "Baden-Württemberg"), ("BY", "Bavaria"), ("BE", "Berlin"),
                    ("BB", "Brandenburg"), ("HB", "Bremen"), ("HH", "Hamburg"),
                    ("HE", "Hesse"), ("MV", "Mecklenburg-Vorpommern"), ("NI", "Lower Saxony"),
                    ("NW", "North Rhine-Westphalia"), ("RP", "Rhineland-Palatinate"),
                    ("SL", "Saarland"), ("SN", "Saxony"), ("ST", "Saxony-Anhalt"),
                    ("SH", "Schleswig-Holstein"), ("TH", "Thuringia")
                 }),
                (Name: "France", ISO2: "FR", ISO3: "FRA",
                 Items: new[]
                 {
                    ("ARA", "Auvergne-Rhône-Alpes"), ("BFC", "Bourgogne-Franche-Comté"),
                    ("BRE", "Brittany"), ("CVL", "Centre-Val de Loire"), ("COR", "Corsica"),
                    ("GES", "Grand Est"), ("HDF", "Hauts-de-France"), ("IDF", "Île-de-France"),
                    ("NOR", "Normandy"), ("NAQ", "Nouvelle-Aquitaine"), ("OCC", "Occitanie"),
                    ("PDL", "Pays de la Loire"), ("PAC", "Provence-Alpes-Côte d'Azur")
                 }),
                (Name: "Spain", ISO2: "ES", ISO3: "ESP",
                 Items: new[]
                 {
                    ("AN", "Andalusia"), ("AR", "Aragon"), ("AS", "Asturias"), ("CB", "Cantabria"),
                    ("CL", "Castile and León"), ("CM", "Castilla-La Mancha"), ("CN", "Canary Islands"),
                    ("CT", "Catalonia"), ("EX", "Extremadura"), ("GA", "Galicia"), ("IB", "Balearic Islands"),
                    ("MD", "Madrid"), ("MC", "Murcia"), ("NC", "Navarre"), ("PV", "Basque Country"),
                    ("RI", "La Rioja"), ("VC", "Valencia")
                 }),
                (Name: "Italy", ISO2: "IT", ISO3: "ITA",
                 Items: new[]
                 {
                    ("65", "Abruzzo"), ("77", "Basilicata"), ("78", "Calabria"), ("72", "Campania"),
                    ("45", "Emilia-Romagna"), ("36", "Friuli-Venezia Giulia"), ("62", "Lazio"),
                    ("42", "Liguria"), ("25", "Lombardy"), ("57", "Marche"), ("67", "Molise"),
                    ("21", "Piedmont"), ("75", "Apulia"), ("88", "Sardinia"), ("82", "Sicily"),
                    ("52", "Tuscany"), ("32", "Trentino-Alto Adige"), ("55", "Umbria"), ("23", "Aosta Valley"),
                    ("34", "Veneto")
                 }),
                (Name: "Netherlands", ISO2: "NL", ISO3: "NLD",
                 Items: new[]
                 {
                    ("DR", "Drenthe"), ("FL", "Flevoland"), ("FR", "Friesland"), ("GE", "Gelderland"),
                    ("GR", "Groningen"), ("LI", "Limburg"), ("NB", "North Brabant"),
                    ("NH", "North Holland"), ("OV", "Overijssel"), ("UT", "Utrecht"),
                    ("ZE", "Zeeland"), ("ZH", "South Holland")
                 }),
                (Name: "Pakistan", ISO2: "PK", ISO3: "PAK",
                 Items: new[]
                 {
                    ("PB", "Punjab"), ("SD", "Sindh"), ("KP", "Khyber Pakhtunkhwa"), ("BA", "Balochistan"),
                    ("IS", "Islamabad Capital Territory"), ("GB", "Gilgit-Baltistan"), ("JK", "Azad Jammu and Kashmir")
                 }),
                (Name: "Bangladesh", ISO2: "BD", ISO3: "BGD",
                 Items: new[]
                 {
                    ("BAR", "Barisal"), ("CTG", "Chittagong"), ("DHK", "Dhaka"), ("KHL", "Khulna"),
                    ("MYM", "Mymensingh"), ("RAJ", "Rajshahi"), ("RNG", "Rangpur"), ("SYL", "Sylhet")
                 }),
                (Name: "Sri Lanka", ISO2: "LK", ISO3: "LKA",
                 Items: new[]
                 {
                    ("CP", "Central"), ("EP", "Eastern"), ("NC", "North Central"), ("NP", "Northern"),
                    ("NW", "North Western"), ("SP", "Southern"), ("UV", "Uva"),
                    ("SG", "Sabaragamuwa"), ("WP", "Western")
                 }),
                (Name: "Nepal", ISO2: "NP", ISO3: "NPL",
                 Items: new[]
                 {
                    ("P1", "Province No. 1"), ("P2", "Madhesh"), ("P3", "Bagmati"), ("P4", "Gandaki"),
                    ("P5", "Lumbini"), ("P6", "Karnali"), ("P7", "Sudurpashchim")
                 }),
                (Name: "Singapore", ISO2: "SG", ISO3: "SGP",
                 Items: new[]
                 {
                    ("01", "Central Region"), ("02", "East Region"), ("03", "North Region"),
                    ("04", "North-East Region"), ("05", "West Region")
                 }),
                (Name: "Malaysia", ISO2: "MY", ISO3: "MYS",
                 Items: new[]
                 {
                    ("JHR", "Johor"), ("KDH", "Kedah"), ("KTN", "Kelantan"), ("MLK", "Malacca"),
                    ("NSN", "Negeri Sembilan"), ("PHG", "Pahang"), ("PRK", "Perak"), ("PLS", "Perlis"),
                    ("PNG", "Penang"), ("SBH", "Sabah"), ("SWK", "Sarawak"), ("SGR", "Selangor"),
                    ("TRG", "Terengganu"), ("KUL", "Kuala Lumpur"), ("LBN", "Labuan"), ("PJY", "Putrajaya")
                 }),
                (Name: "Bahrain", ISO2: "BH", ISO3: "BHR",
                 Items: new[]
                 {
                    ("13", "Capital"), ("14", "Southern"), ("15", "Muharraq"), ("17", "Northern")
                 }),
                (Name: "Oman", ISO2: "OM", ISO3: "OMN",
                 Items: new[]
                 {
                    ("DA", "Ad Dakhiliyah"), ("BU", "Al Buraymi"), ("WU", "Al Wusta"),
                    ("ZA", "Az Zahirah"), ("BJ", "Janub al Batinah"), ("BS", "Shamal al Batinah"),
                    ("SJ", "Janub ash Sharqiyah"), ("SS", "Shamal ash Sharqiyah"),
                    ("MA", "Masqat"), ("MU", "Musandam"), ("ZU", "Dhofar")
                 }),
                (Name: "Qatar", ISO2: "QA", ISO3: "QAT",
                 Items: new[]
                 {
                    ("DA", "Doha"), ("KH", "Al Khor"), ("WA", "Al Wakrah"), ("RA", "Al Rayyan"),
                    ("MS", "Umm Salal"), ("ZA", "Al Daayen"), ("US", "Al Shamal"), ("SH", "Al Shahaniya")
                 }),
                (Name: "Kuwait", ISO2: "KW", ISO3: "KWT",
                 Items: new[]
                 {
                    ("AH", "Al Ahmadi"), ("FA", "Al Farwaniyah"), ("JA", "Al Jahra"), ("KU", "Al Asimah"),
                    ("HA", "Hawalli"), ("MU", "Mubarak Al-Kabeer")
                 }),
                (Name: "Egypt", ISO2: "EG", ISO3: "EGY",
                 Items: new[]
                 {
                    ("ALX", "Alexandria"), ("ASN", "Aswan"), ("AST", "Asyut"), ("BA", "Red Sea"),
                    ("BH", "Beheira"), ("BNS", "Beni Suef"), ("C", "Cairo"), ("DK", "Dakahlia"),
                    ("DT", "Damietta"), ("FYM", "Faiyum"), ("GH", "Gharbia"), ("GZ", "Giza"),
                    ("IS", "Ismailia"), ("JS", "South Sinai"), ("KB", "Qalyubia"), ("KFS", "Kafr el-Sheikh"),
                    ("KN", "Qena"), ("LX", "Luxor"), ("MN", "Minya"), ("MNF", "Monufia"),
                    ("MT", "Matruh"), ("PTS", "Port Said"), ("SHG", "Sohag"), ("SHR", "Sharqia"),
                    ("SIN", "North Sinai"), ("SUZ", "Suez"), ("WAD", "New Valley")
                 }),
                (Name: "South Africa", ISO2: "ZA", ISO3: "ZAF",
                 Items: new[]
                 {
                    ("EC", "Eastern Cape"), ("FS", "Free State"), ("GT", "Gauteng"), ("KZN", "KwaZulu-Natal"),
                    ("LP", "Limpopo"), ("MP", "Mpumalanga"), ("NC", "Northern Cape"), ("NW", "North West"),
                    ("WC", "Western Cape")
                 }),
                (Name: "Nigeria", ISO2: "NG", ISO3: "NGA",
                 Items: new[]
                 {
                    ("AB", "Abia"), ("AD", "Adamawa"), ("AK", "Akwa Ibom"), ("AN", "Anambra"), ("BA", "Bauchi"),
                    ("BY", "Bayelsa"), ("BE", "Benue"), ("BO", "Borno"), ("CR", "Cross River"), ("DE", "Delta"),
                    ("EB", "Ebonyi"), ("ED", "Edo"), ("EK", "Ekiti"), ("EN", "Enugu"), ("FC", "Federal Capital Territory"),
                    ("GO", "Gombe"), ("IM", "Imo"), ("JI", "Jigawa"), ("KD", "Kaduna"), ("KN", "Kano"), ("KT", "Katsina"),
                    ("KE", "Kebbi"), ("KO", "Kogi"), ("KW", "Kwara"), ("LA", "Lagos"), ("NA", "Nasarawa"), ("NI", "Niger"),
                    ("OG", "Ogun"), ("ON", "Ondo"), ("OS", "Osun"), ("OY", "Oyo"), ("PL", "Plateau"), ("RI", "Rivers"),
                    ("SO", "Sokoto"), ("TA", "Taraba"), ("YO", "Yobe"), ("ZA", "Zamfara")
                 }),
                (Name: "Kenya", ISO2: "KE", ISO3: "KEN",
                 Items: new[]
                 {
                    ("01", "Baringo"), ("02", "Bomet"), ("03", "Bungoma"), ("04", "Busia"), ("05", "Elgeyo-Marakwet"),
                    ("06", "Embu"), ("07", "Garissa"), ("08", "Homa Bay"), ("09", "Isiolo"), ("10", "Kajiado"),
                    ("11", "Kakamega"), ("12", "Kericho"), ("13", "Kiambu"), ("14", "Kilifi"), ("15", "Kirinyaga"),
                    ("16", "Kisii"), ("17", "Kisumu"), ("18", "Kitui"), ("19", "Kwale"), ("20", "Laikipia"), ("21", "Lamu"),
                    ("22", "Machakos"), ("23", "Makueni"), ("24", "Mandera"), ("25", "Marsabit"), ("26", "Meru"),
                    ("27", "Migori"), ("28", "Mombasa"), ("29", "Murang'a"), ("30", "Nairobi"), ("31", "Nakuru"),
                    ("32", "Nandi"), ("33", "Narok"), ("34", "Nyamira"), ("35", "Nyandarua"), ("36", "Nyeri"),
                    ("37", "Samburu"), ("38", "Siaya"), ("39", "Taita-Taveta"), ("40", "Tana River"), ("41", "Tharaka-Nithi"),
                    ("42", "Trans-Nzoia"), ("43", "Turkana"), ("44", "Uasin Gishu"), ("45", "Vihiga"), ("46", "Wajir"),
                    ("47", "West Pokot")
                 }),
                (Name: "China", ISO2: "CN", ISO3: "CHN",
                 Items: new[]
                 {
                    ("AH", "Anhui"), ("BJ", "Beijing"), ("CQ", "Chongqing"), ("FJ", "Fujian"), ("GS", "Gansu"),
                    ("GD", "Guangdong"), ("GX", "Guangxi"), ("GZ", "Guizhou"), ("HI", "Hainan"), ("HE", "Hebei"),
                    ("HL", "Heilongjiang"), ("HA", "Henan"), ("HB", "Hubei"), ("HN", "Hunan"), ("JS", "Jiangsu"),
                    ("JX", "Jiangxi"), ("JL", "Jilin"), ("LN", "Liaoning"), ("NM", "Inner Mongolia"), ("NX", "Ningxia"),
                    ("QH", "Qinghai"), ("SN", "Shaanxi"), ("SD", "Shandong"), ("SH", "Shanghai"), ("SX", "Shanxi"),
                    ("SC", "Sichuan"), ("TJ", "Tianjin"), ("XJ", "Xinjiang"), ("XZ", "Tibet"), ("YN", "Yunnan"),
                    ("ZJ", "Zhejiang"), ("HK", "Hong Kong"), ("MO", "Macau"), ("TW", "Taiwan")
                 }),
                (Name: "Japan", ISO2: "JP", ISO3: "JPN",
                 Items: new[]
                 {
                    ("01", "Hokkaido"), ("02", "Aomori"), ("03", "Iwate"), ("04", "Miyagi"), ("05", "Akita"),
                    ("06", "Yamagata"), ("07", "Fukushima"), ("08", "Ibaraki"), ("09", "Tochigi"), ("10", "Gunma"),
                    ("11", "Saitama"), ("12", "Chiba"), ("13", "Tokyo"), ("14", "Kanagawa"), ("15", "Niigata"),
                    ("16", "Toyama"), ("17", "Ishikawa"), ("18", "Fukui"), ("19", "Yamanashi"), ("20", "Nagano"),
                    ("21", "Gifu"), ("22", "Shizuoka"), ("23", "Aichi"), ("24", "Mie"), ("25", "Shiga"), ("26", "Kyoto"),
                    ("27", "Osaka"), ("28", "Hyogo"), ("29", "Nara"), ("30", "Wakayama"), ("31", "Tottori"), ("32", "Shimane"),
                    ("33", "Okayama"), ("34", "Hiroshima"), ("35", "Yamaguchi"), ("36", "Tokushima"), ("37", "Kagawa"),
                    ("38", "Ehime"), ("39", "Kochi"), ("40", "Fukuoka"), ("41", "Saga"), ("42", "Nagasaki"), ("43", "Kumamoto"),
                    ("44", "Oita"), ("45", "Miyazaki"), ("46", "Kagoshima"), ("47", "Okinawa")
                 }),
                (Name: "New Zealand", ISO2: "NZ", ISO3: "NZL",
                 Items: new[]
                 {
                    ("AUK", "Auckland"), ("BOP", "Bay of Plenty"), ("CAN", "Canterbury"), ("GIS", "Gisborne"),
                    ("HKB", "Hawke's Bay"), ("MWT", "Manawatu-Whanganui"), ("MBH", "Marlborough"), ("NSN", "Nelson"),
                    ("NTL", "Northland"), ("OTA", "Otago"), ("STL", "Southland"), ("TKI", "Taranaki"), ("TAS", "Tasman"),
                    ("WKO", "Waikato"), ("WGN", "Wellington"), ("WTC", "West Coast")
                 }),
                (Name: "Indonesia", ISO2: "ID", ISO3: "IDN",
                 Items: new[]
                 {
                    ("AC", "Aceh"), ("BA", "Bali"), ("BT", "Banten"), ("BE", "Bengkulu"), ("YO", "Yogyakarta"),
                    ("JK", "Jakarta"), ("GO", "Gorontalo"), ("JA", "Jambi"), ("JB", "West Java"), ("JT", "Central Java"),
                    ("JI", "East Java"), ("KB", "West Kalimantan"), ("KS", "South Kalimantan"), ("KT", "Central Kalimantan"),
                    ("KI", "East Kalimantan"), ("KU", "North Kalimantan"), ("KR", "Riau Islands"),
                    ("LA", "Lampung"), ("MA", "Maluku"), ("MU", "North Maluku"), ("NB", "West Nusa Tenggara"),
                    ("NT", "East Nusa Tenggara"), ("PA", "Papua"), ("PB", "West Papua"), ("RI", "Riau"),
                    ("SR", "West Sulawesi"), ("SN", "South Sulawesi"), ("ST", "Central Sulawesi"),
                    ("SG", "Southeast Sulawesi"), ("SA", "North Sulawesi"), ("SB", "West Sumatra"),
                    ("SS", "South Sumatra"), ("SU", "North Sumatra"), ("BB", "Bangka Belitung Islands")
                 })
            };

            // Each tuple is deconstructed by position into name, ISO2, ISO3 and the region pairs,
            // so the element names written in the table (Name, ISO2, ISO3, Items) play no part in
            // which value goes where. Swapping two string fields in a table entry would still
            // compile and would store, for example, the ISO2 code as the country name. Countries
            // are appended in table order, and that order lasts only until the final sort.
            foreach (var (name, iso2, iso3, items) in countriesToAdd)
            {
                // A new collection is made for each country, so no two countries share a region
                // list. It is filled completely before it is attached to an entry, so nothing
                // outside this method can see a partly built list.
                var states = new ObservableCollection<StateCodes>();

                // Each pair is (code, display name), and regions keep the order they have in the
                // table; they are not sorted here or later. For Italy, ("65", "Abruzzo") becomes
                // an entry with code "65" and name "Abruzzo", and it stays first in Italy's list
                // even though its code is not the lowest.
                foreach (var (code, region) in items)
                {
                    states.Add(new StateCodes { code = code, name = region });
                }

                // These countries are added directly, with no ShallowCopy call. Each object is
                // created here and referenced only by countryList.
                countryList.Add(new CountrySingle()
                {
                    country = name,
                    ISO2 = iso2,
                    ISO3 = iso3,
                    list = states
                });
            }



            // The currency step is optional. Any exception inside this block is swallowed, and
            // entries it had already added before the failure stay in the list; if reading the
            // third currency threw, for example, the labels from the first two would remain. The
            // seen set is seeded with every country name already present, trimmed and lowercased,
            // and it also compares ignoring case, so a label "INDIA" matches "India". A null
            // country name adds an empty string to the set, which never matters because empty
            // labels are skipped.
            try
            {
               // Start with what we already have
                var seen = new HashSet<string>(
                    countryList.Select(c => (c.country ?? "").Trim().ToLowerInvariant()),
                    StringComparer.OrdinalIgnoreCase
                );

                // From all currencies in memory — add any displayed name we don't already have
                var all = PelbevanPref._runtime?._CurrencyList?.Currencies;
                // The ?. chain gives null when PelbevanPref._runtime, its _CurrencyList or
                // Currencies is null. In that case only the built-in countries are kept.
                if (all != null)
                {
                    // Currencies are scanned in the order the collection yields them. When two
                    // currencies carry the same label, only the first produces an entry.
                    foreach (var c in all)
                    {
                        // A null currency and a null label both become an empty string, and
                        // surrounding whitespace is removed, so " Dubai " and "Dubai" count as the
                        // same label. The label is compared with country names only, never with
                        // region names, so "Dubai", which is also a UAE region above, still gets
                        // its own top-level entry.
                        var label = c?.StateOrTerritory?.Trim() ?? "";
                        // Empty labels are skipped. The set check ignores case, so "texas" and
                        // "Texas" count as one label.
                        if (!string.IsNullOrEmpty(label) && !seen.Contains(label))
                        {
                            // Recording the label before the entry is created is what stops a
                            // label that occurs again, say "Texas" on two currencies, from
                            // producing a second entry.
                            seen.Add(label);
                            // The entry stores the trimmed label with its original casing, empty
                            // ISO2 and ISO3, and an empty region collection rather than null, so
                            // code that walks the region list sees zero items instead of failing.
                            countryList.Add(new CountrySingle
                            {
                                country = label,
                                ISO2 = "",
                                ISO3 = "",
                                list = new ObservableCollection<StateCodes>()
                            });
                        }
                    }
                }
            }
            catch { /* ignore if unavailable */ }

            // Final: sort by country A→Z (ignore case)
            var sorted = countryList
                .OrderBy(c => c.country, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The sort is ordinal with case ignored, not culture-aware. Names are compared by
            // character code after case folding, so a name starting with an accented letter such
            // as "Île" sorts after every name starting with "Z", and a null name sorts first.
            // OrderBy is stable, so entries with the same name, as a second LoadDefault call
            // produces, keep the order they were added in. ToList builds the sorted copy before
            // this Clear; without it, the query would read a list that Clear had already emptied.
            countryList.Clear();
            // Refilling the same List instance instead of assigning a new one keeps countryList
            // the same object for any code that already holds a reference to it. The result is one
            // list with built-in and currency-derived entries mixed together in name order.
            countryList.AddRange(sorted);

        }

    }
}
