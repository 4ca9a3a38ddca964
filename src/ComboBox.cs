/*
 * Shows a small modal dropdown dialog that lets the user pick a country code or a timezone value,
 * and maps country codes back to country names. Each public picker fills a list of small item
 * objects from a flat string array and binds it to the dialog's dropdown. It preselects the first
 * item whose code or value equals the given default, shows the dialog, and returns the chosen code
 * or value, or null if the user cancels. The static field type is set by each picker before its
 * dialog is built. The selection handler reads it to know which item class the list holds, so a
 * picker must set it before binding any items. The country table is read in name/code pairs;
 * timezone tables hold either single labels, or "*" group headers followed by value/label pairs.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Windows.Forms;
using System.Collections.Generic;

namespace HaloBatch {

/// <summary>
/// Inside this class the simple name ComboBox means this form, so the WinForms dropdown control is
/// always written as System.Windows.Forms.ComboBox.
/// </summary>
public class ComboBox : Form {

    // cache mapping country codes to country names

    private static Dictionary<String, String> CCtoCountryD;

    /// <summary>
    /// Holds "country" or "timezone" and is shared by every instance because it is static. The
    /// selection handler uses it to choose its cast and rule, so it reflects whichever picker ran
    /// last.
    /// </summary>
    public static string type;

    /// <summary>
    /// Builds the code-to-name dictionary on first use by walking Countries two entries at a time,
    /// then answers from it. For example, "DE" returns "Germany". Blank input and unknown codes
    /// return "". Lookup uses the dictionary's default ordinal, case-sensitive comparer, so "de"
    /// also returns "".
    /// </summary>
    public static String CCtoCountry(String CC) {
        if (CCtoCountryD == null) {
            CCtoCountryD = new Dictionary<string, string>();
            // Countries alternates name then code, so Countries[i + 1] is the key and Countries[i]
            // is the value. The array must keep an even length or Countries[i + 1] would run past
            // its end.
            for (int i = 0; i < Countries.Length; i += 2) {
                CCtoCountryD[Countries[i + 1]] = Countries[i];
            }
        }
        // This runs after the dictionary is built, so the first call fills the cache even when its
        // input is blank. It also keeps a null key away from TryGetValue, which throws on null.
        if (String.IsNullOrWhiteSpace(CC)) return "";
        String country = "";
        // On a miss TryGetValue sets country to null, so the explicit "" below is what callers get
        // for unknown codes.
        if (CCtoCountryD.TryGetValue(CC, out country)) return country;
        return "";
    }

    /// <summary>
    /// Lets the user choose a country and returns its two-letter code, or null on Cancel. dflt is
    /// matched against codes, not names, so passing "FR" preselects "France". The dialog is
    /// created, filled, shown modally and disposed within this one call.
    /// </summary>
    public static String GetCountry(String dflt) {
        // Set before the dialog and its list exist, because List_SelectedIndexChanged reads it as
        // soon as binding changes the selection.
        type = "country";
        ComboBox dlg = new ComboBox();
        G.Position(dlg);
        dlg.Text = Form1.DlgPrefix + "Select Country";
        // The private List field of the new dialog is reachable here because this static method
        // belongs to the same class.
        System.Windows.Forms.ComboBox c = dlg.List;
        // Only DisplayMember is set, so the dropdown shows ACountry.Name; the selected code is
        // read straight from the item after the dialog closes.
        c.DisplayMember = "Name";
        ArrayList AL = new ArrayList();
        ACountry SI = null;
        for (int i = 0; i < Countries.Length; i += 2) {
            ACountry A = new ACountry(Countries[i], Countries[i + 1]);
            AL.Add(A);
            // Keeps only the first match. The comparison is exact string equality, so a null or
            // lower-case dflt preselects nothing.
            if (A.code == dflt && SI == null) SI = A;
        }
        c.DataSource = AL;
        // Without a match the selection is left as binding made it, and OK stays enabled as long
        // as some item is selected.
        if (SI != null) c.SelectedItem = SI;
        String result = null;
        // The cast is valid because every item bound above is an ACountry. Any close other than
        // OK, including Esc mapped to Cancel, leaves result null.
        if (dlg.ShowDialog() == DialogResult.OK) result = ((ACountry)dlg.List.SelectedItem).code;
        // A form shown with ShowDialog is not disposed when it closes, so it is disposed here
        // after its selection has been read.
        dlg.Dispose();
        return result;
    }

    public ComboBox() {
        InitializeComponent();
    }

    /// <summary>
    /// Country table in display order, stored as alternating name and code. Both GetCountry and
    /// CCtoCountry step through it by two, so every name must be followed by its code.
    /// </summary>
    private static String[] Countries = new string[] {
      "Afghanistan", "AF",
      "Åland Islands", "AX",
      "Albania", "AL",
      "Algeria", "DZ",
      "American Samoa", "AS",
      "Andorra", "AD",
      "Angola", "AO",
      "Anguilla", "AI",
      "Antarctica", "AQ",
      "Antigua and Barbuda", "AG",
      "Argentina", "AR",
      "Armenia", "AM",
      "Aruba", "AW",
      "Australia", "AU",
      "Austria", "AT",
      "Azerbaijan", "AZ",
      "Bahamas", "BS",
      "Bahrain", "BH",
      "Bangladesh", "BD",
      "Barbados", "BB",
      "Belarus", "BY",
      "Belgium", "BE",
      "Belize", "BZ",
      "Benin", "BJ",
      "Bermuda", "BM",
      "Bhutan", "BT",
      "Bolivia (Plurinational State of)", "BO",
      "Bonaire, Sint Eustatius and Saba", "BQ",
      "Bosnia and Herzegovina", "BA",
      "Botswana", "BW",
      "Bouvet Island", "BV",
      "Brazil", "BR",
      "British Indian Ocean Territory", "IO",
      "Brunei Darussalam", "BN",
      "Bulgaria", "BG",
      "Burkina Faso", "BF",
      "Burundi", "BI",
      "Cabo Verde", "CV",
      "Cambodia", "KH",
      "Cameroon", "CM",
      "Canada", "CA",
      "Cayman Islands", "KY",
      "Central African Republic", "CF",
      "Chad", "TD",
      "Chile", "CL",
      "China", "CN",
      "Christmas Island", "CX",
      "Cocos (Keeling) Islands", "CC",
      "Colombia", "CO",
      "Comoros", "KM",
      "Congo", "CG",
      "Congo, Democratic Republic of the", "CD",
      "Cook Islands", "CK",
      "Costa Rica", "CR",
      "Côte d'Ivoire", "CI",
      "Croatia", "HR",
      "Cuba", "CU",
      "Curaçao", "CW",
      "Cyprus", "CY",
      "Czechia", "CZ",
      "Denmark", "DK",
      "Djibouti", "DJ",
      "Dominica", "DM",
      "Dominican Republic", "DO",
      "Ecuador", "EC",
      "Egypt", "EG",
      "El Salvador", "SV",
      "Equatorial Guinea", "GQ",
      "Eritrea", "ER",
      "Estonia", "EE",
      "Eswatini", "SZ",
      "Ethiopia", "ET",
      "Falkland Islands (Malvinas)", "FK",
      "Faroe Islands", "FO",
      "Fiji", "FJ",
      "Finland", "FI",
      "France", "FR",
      "French Guiana", "GF",
      "French Polynesia", "PF",
      "French Southern Territories", "TF",
      "Gabon", "GA",
      "Gambia", "GM",
      "Georgia", "GE",
      "Germany", "DE",
      "Ghana", "GH",
      "Gibraltar", "GI",
      "Greece", "GR",
      "Greenland", "GL",
      "Grenada", "GD",
      "Guadeloupe", "GP",
      "Guam", "GU",
      "Guatemala", "GT",
      "Guernsey", "GG",
      "Guinea", "GN",
      "Guinea-Bissau", "GW",
      "Guyana", "GY",
      "Haiti", "HT",
      "Heard Island and McDonald Islands", "HM",
      "Holy See", "VA",
      "Honduras", "HN",
      "Hong Kong", "HK",
      "Hungary", "HU",
      "Iceland", "IS",
      "India", "IN",
      "Indonesia", "ID",
      "Iran (Islamic Republic of)", "IR",
      "Iraq", "IQ",
      "Ireland", "IE",
      "Isle of Man", "IM",
      "Israel", "IL",
      "Italy", "IT",
      "Jamaica", "JM",
      "Japan", "JP",
      "Jersey", "JE",
      "Jordan", "JO",
      "Kazakhstan", "KZ",
      "Kenya", "KE",
      "Kiribati", "KI",
      "Korea (Democratic People's Republic of)", "KP",
      "Korea, Republic of", "KR",
      "Kuwait", "KW",
      "Kyrgyzstan", "KG",
      "Lao People's Democratic Republic", "LA",
      "Latvia", "LV",
      "Lebanon", "LB",
      "Lesotho", "LS",
      "Liberia", "LR",
      "Libya", "LY",
      "Liechtenstein", "LI",
      "Lithuania", "LT",
      "Luxembourg", "LU",
      "Macao", "MO",
      "Madagascar", "MG",
      "Malawi", "MW",
      "Malaysia", "MY",
      "Maldives", "MV",
      "Mali", "ML",
      "Malta", "MT",
      "Marshall Islands", "MH",
      "Martinique", "MQ",
      "Mauritania", "MR",
      "Mauritius", "MU",
      "Mayotte", "YT",
      "Mexico", "MX",
      "Micronesia (Federated States of)", "FM",
      "Moldova, Republic of", "MD",
      "Monaco", "MC",
      "Mongolia", "MN",
      "Montenegro", "ME",
      "Montserrat", "MS",
      "Morocco", "MA",
      "Mozambique", "MZ",
      "Myanmar", "MM",
      "Namibia", "NA",
      "Nauru", "NR",
      "Nepal", "NP",
      "Netherlands", "NL",
      "New Caledonia", "NC",
      "New Zealand", "NZ",
      "Nicaragua", "NI",
      "Niger", "NE",
      "Nigeria", "NG",
      "Niue", "NU",
      "Norfolk Island", "NF",
      "North Macedonia", "MK",
      "Northern Mariana Islands", "MP",
      "Norway", "NO",
      "Oman", "OM",
      "Pakistan", "PK",
      "Palau", "PW",
      "Palestine, State of", "PS",
      "Panama", "PA",
      "Papua New Guinea", "PG",
      "Paraguay", "PY",
      "Peru", "PE",
      "Philippines", "PH",
      "Pitcairn", "PN",
      "Poland", "PL",
      "Portugal", "PT",
      "Puerto Rico", "PR",
      "Qatar", "QA",
      "Réunion", "RE",
      "Romania", "RO",
      "Russian Federation", "RU",
      "Rwanda", "RW",
      "Saint Barthélemy", "BL",
      "Saint Helena, Ascension and Tristan da Cunha", "SH",
      "Saint Kitts and Nevis", "KN",
      "Saint Lucia", "LC",
      "Saint Martin (French part)", "MF",
      "Saint Pierre and Miquelon", "PM",
      "Saint Vincent and the Grenadines", "VC",
      "Samoa", "WS",
      "San Marino", "SM",
      "Sao Tome and Principe", "ST",
      "Saudi Arabia", "SA",
      "Senegal", "SN",
      "Serbia", "RS",
      "Seychelles", "SC",
      "Sierra Leone", "SL",
      "Singapore", "SG",
      "Sint Maarten (Dutch part)", "SX",
      "Slovakia", "SK",
      "Slovenia", "SI",
      "Solomon Islands", "SB",
      "Somalia", "SO",
      "South Africa", "ZA",
      "South Georgia and the South Sandwich Islands", "GS",
      "South Sudan", "SS",
      "Spain", "ES",
      "Sri Lanka", "LK",
      "Sudan", "SD",
      "Suriname", "SR",
      "Svalbard and Jan Mayen", "SJ",
      "Sweden", "SE",
      "Switzerland", "CH",
      "Syrian Arab Republic", "SY",
      "Taiwan, Province of China", "TW",
      "Tajikistan", "TJ",
      "Tanzania, United Republic of", "TZ",
      "Thailand", "TH",
      "Timor-Leste", "TL",
      "Togo", "TG",
      "Tokelau", "TK",
      "Tonga", "TO",
      "Trinidad and Tobago", "TT",
      "Tunisia", "TN",
      "Turkey", "TR",
      "Turkmenistan", "TM",
      "Turks and Caicos Islands", "TC",
      "Tuvalu", "TV",
      "Uganda", "UG",
      "Ukraine", "UA",
      "United Arab Emirates", "AE",
      "United Kingdom of Great Britain and Northern Ireland", "GB",
      "United States of America", "US",
      "United States Minor Outlying Islands", "UM",
      "Uruguay", "UY",
      "Uzbekistan", "UZ",
      "Vanuatu", "VU",
      "Venezuela (Bolivarian Republic of)", "VE",
      "Viet Nam", "VN",
      "Virgin Islands (British)", "VG",
      "Virgin Islands (U.S.)", "VI",
      "Wallis and Futuna", "WF",
      "Western Sahara", "EH",
      "Yemen", "YE",
      "Zambia", "ZM",
      "Zimbabwe", "ZW"
    };

    /// <summary>
    /// One country row for binding: name is shown in the dropdown and code is what GetCountry
    /// returns.
    /// </summary>
    public class ACountry {
        public string name;
        public string code;
        public ACountry(string _name, string _cd) { name = _name; code = _cd; }
        /// <summary>
        /// WinForms binding resolves DisplayMember through properties, not fields, so these getters
        /// expose the public fields to the dropdown.
        /// </summary>
        public string Name { get { return name; } }
        public string Value { get { return code; } }
    }

    /// <summary>
    /// Timezone list with one string per entry. GetH4Timezone uses each string as both the label
    /// and the returned value. It holds no "*" entries, so this list has no group headers.
    /// </summary>
    private static string[] H4TZs = new string[] {
      "(GMT-12:00) Eniwetok", "(GMT-11:00) Midway Isl., Samoa (SST)", "(GMT-10:00) Hawaii, Aleutian Isl. (HAST/HADT)",
      "(GMT-09:00) Alaska (AKST/AKDT)", "(GMT-08:00) Las Vegas, Vancouver (PST/PDT)", "(GMT-07:00) Calgary, Salt Lake City (MST/MDT)",
      "(GMT-06:00) Chicago, New Orleans (CST/CDT)", "(GMT-06:00) Mexico City (CST/CDT)", "(GMT-05:00) Cuba (CST/CDT)",
      "(GMT-05:00) Toronto, Washington DC (EST/EDT)", "(GMT-04:30) Bolivarian Republic of Venezuela (VET)", "(GMT-04:00) Paraguay (PYT/PYST)",
      "(GMT-04:00) Chile (CLT/CLST)", "(GMT-04:00) Charlottetown, Manaus (AST/ADT)", "(GMT-03:30) Newfoundland (NST/NDT)",
      "(GMT-03:00) Brazilia, Sao Paulo (BRT/BRST)", "(GMT-02:00) Noronha, Mid-Atlantic (FNT)", "(GMT-01:00) Azores, Cape Verde (AZOT/AZOST)",
      "(GMT) Dublin, London (GMT/BST)", "(UTC) Coordinated Universal Time", "(GMT+01:00) Berlin, Rome (CET/CEST)", "(GMT+02:00) Athens, Helsinki (EET/EEST)",
      "(GMT+02:00) Egypt (EET/EEST)", "(GMT+02:00) Israel (IST/IDT)", "(GMT+02:00) Johannesburg (SAST)",
      "(GMT+02:00) Lebanon (EET/EEST)", "(GMT+02:00) Syria (EET/EEST)", "(GMT+03:00) Moscow, Riyadh (MSK/MSD)", "(GMT+03:00) Iraq (AST/ADT)",
      "(GMT+03:30) Iran (IRST/IRDT)", "(GMT+04:00) Abu Dhabi, Baku (AZT/AZST)", "(GMT+04:30) Kabul (AFT)", "(GMT+05:00) Islamabad, Karachi (PKT)",
      "(GMT+05:30) Bombay, New Delhi (IST)", "(GMT+05:45) Kathmandu (NPT)", "(GMT+06:00) Novosibirsk, Omsk (OMST/OMSST)", "(GMT+06:30) Rangoon (MMT)",
      "(GMT+07:00) Bangkok, Jakarta (WIT)", "(GMT+08:00) Beijing, Shanghai (CST)", "(GMT+08:00) Hong Kong (HKT)", "(GMT+08:00) Perth (WST)",
      "(GMT+09:00) Tokyo, Seoul (JST)", "(GMT+09:30) Darwin (CST)", "(GMT+09:30) Adelaide (CST/CDT)", "(GMT+10:00) Melbourne, Sydney (EST/EDT)",
      "(GMT+11:00) Solomon Isl. (SBT)", "(GMT+11:30) Norfolk (NFT)", "(GMT+12:00) Auckland, Wellington (NZST/NZDT)", "(GMT+12:00) Fiji (FJT)",
      "(GMT+12:00) Kamchatka (PETT/PETST)", "(GMT+12:00) Marshall Isl. (MHT)", "(GMT+12:45) Chatham (CHAST/CHADT)", "(GMT+13:00) Tongatapu, Nuku'alofa (TOT)"
    };

    /// <summary>
    /// pair = 0 makes the loop in GetTimezone_ advance one entry at a time and read TZs[i] as both
    /// name and value. Passing "(GMT) Dublin, London (GMT/BST)" as dflt therefore preselects that
    /// row and returns the same full string.
    /// </summary>
    public static String GetH4Timezone(string dflt) { return GetTimezone_(dflt, H4TZs, 0); }

    /// <summary>
    /// Grouped timezone table. Each "*Name" entry opens a group, and the entries after it come in
    /// pairs of returned identifier then shown label, such as "Europe/Paris", "Paris". Every group
    /// must contain whole pairs, or identifiers and labels would swap for the rest of the array.
    /// </summary>
    private static string[] H23TZs = new string[] {
      "*US (Common)", "America/Puerto_Rico", "Puerto Rico (Atlantic)", "America/New_York", "New York (Eastern)", "America/Chicago", "Chicago (Central)", "America/Denver", "Denver (Mountain)", "America/Phoenix", "Phoenix (MST)", "America/Los_Angeles", "Los Angeles (Pacific)", "America/Anchorage", "Anchorage (Alaska)", "Pacific/Honolulu", "Honolulu (Hawaii)",
      "*System", "UTC", "UTC",
      "*America", "America/Adak", "Adak", "America/Anchorage", "Anchorage", "America/Anguilla", "Anguilla", "America/Antigua", "Antigua", "America/Araguaina", "Araguaina", "America/Argentina/Buenos_Aires", "Argentina - Buenos Aires", "America/Argentina/Catamarca", "Argentina - Catamarca", "America/Argentina/ComodRivadavia", "Argentina - ComodRivadavia", "America/Argentina/Cordoba", "Argentina - Cordoba", "America/Argentina/Jujuy", "Argentina - Jujuy", "America/Argentina/La_Rioja", "Argentina - La Rioja", "America/Argentina/Mendoza", "Argentina - Mendoza", "America/Argentina/Rio_Gallegos", "Argentina - Rio Gallegos", "America/Argentina/Salta", "Argentina - Salta", "America/Argentina/San_Juan", "Argentina - San Juan", "America/Argentina/San_Luis", "Argentina - San Luis", "America/Argentina/Tucuman", "Argentina - Tucuman", "America/Argentina/Ushuaia", "Argentina - Ushuaia", "America/Aruba", "Aruba", "America/Asuncion", "Asuncion", "America/Atikokan", "Atikokan", "America/Atka", "Atka", "America/Bahia", "Bahia", "America/Barbados", "Barbados", "America/Belem", "Belem", "America/Belize", "Belize", "America/Blanc-Sablon", "Blanc-Sablon", "America/Boa_Vista", "Boa Vista", "America/Bogota", "Bogota", "America/Boise", "Boise", "America/Buenos_Aires", "Buenos Aires", "America/Cambridge_Bay", "Cambridge Bay", "America/Campo_Grande", "Campo Grande", "America/Cancun", "Cancun", "America/Caracas", "Caracas", "America/Catamarca", "Catamarca", "America/Cayenne", "Cayenne", "America/Cayman", "Cayman", "America/Chicago", "Chicago", "America/Chihuahua", "Chihuahua", "America/Coral_Harbour", "Coral Harbour", "America/Cordoba", "Cordoba", "America/Costa_Rica", "Costa Rica", "America/Cuiaba", "Cuiaba", "America/Curacao", "Curacao", "America/Danmarkshavn", "Danmarkshavn", "America/Dawson", "Dawson", "America/Dawson_Creek", "Dawson Creek", "America/Denver", "Denver", "America/Detroit", "Detroit", "America/Dominica", "Dominica", "America/Edmonton", "Edmonton", "America/Eirunepe", "Eirunepe", "America/El_Salvador", "El Salvador", "America/Ensenada", "Ensenada", "America/Fortaleza", "Fortaleza", "America/Fort_Wayne", "Fort Wayne", "America/Glace_Bay", "Glace Bay", "America/Godthab", "Godthab", "America/Goose_Bay", "Goose Bay", "America/Grand_Turk", "Grand Turk", "America/Grenada", "Grenada", "America/Guadeloupe", "Guadeloupe", "America/Guatemala", "Guatemala", "America/Guayaquil", "Guayaquil", "America/Guyana", "Guyana", "America/Halifax", "Halifax", "America/Havana", "Havana", "America/Hermosillo", "Hermosillo", "America/Indiana/Indianapolis", "Indiana - Indianapolis", "America/Indiana/Knox", "Indiana - Knox", "America/Indiana/Marengo", "Indiana - Marengo", "America/Indiana/Petersburg", "Indiana - Petersburg", "America/Indiana/Tell_City", "Indiana - Tell City", "America/Indiana/Vevay", "Indiana - Vevay", "America/Indiana/Vincennes", "Indiana - Vincennes", "America/Indiana/Winamac", "Indiana - Winamac", "America/Indianapolis", "Indianapolis", "America/Inuvik", "Inuvik", "America/Iqaluit", "Iqaluit", "America/Jamaica", "Jamaica", "America/Jujuy", "Jujuy", "America/Juneau", "Juneau", "America/Kentucky/Louisville", "Kentucky - Louisville", "America/Kentucky/Monticello", "Kentucky - Monticello", "America/Knox_IN", "Knox IN", "America/La_Paz", "La Paz", "America/Lima", "Lima", "America/Los_Angeles", "Los Angeles", "America/Louisville", "Louisville", "America/Maceio", "Maceio", "America/Managua", "Managua", "America/Manaus", "Manaus", "America/Marigot", "Marigot", "America/Martinique", "Martinique", "America/Matamoros", "Matamoros", "America/Mazatlan", "Mazatlan", "America/Mendoza", "Mendoza", "America/Menominee", "Menominee", "America/Merida", "Merida", "America/Mexico_City", "Mexico City", "America/Miquelon", "Miquelon", "America/Moncton", "Moncton", "America/Monterrey", "Monterrey", "America/Montevideo", "Montevideo", "America/Montreal", "Montreal", "America/Montserrat", "Montserrat", "America/Nassau", "Nassau", "America/New_York", "New York", "America/Nipigon", "Nipigon", "America/Nome", "Nome", "America/Noronha", "Noronha", "America/North_Dakota/Center", "North Dakota - Center", "America/North_Dakota/New_Salem", "North Dakota - New Salem", "America/Ojinaga", "Ojinaga", "America/Panama", "Panama", "America/Pangnirtung", "Pangnirtung", "America/Paramaribo", "Paramaribo", "America/Phoenix", "Phoenix", "America/Port-au-Prince", "Port-au-Prince", "America/Porto_Acre", "Porto Acre", "America/Port_of_Spain", "Port of Spain", "America/Porto_Velho", "Porto Velho", "America/Puerto_Rico", "Puerto Rico", "America/Rainy_River", "Rainy River", "America/Rankin_Inlet", "Rankin Inlet", "America/Recife", "Recife", "America/Regina", "Regina", "America/Resolute", "Resolute", "America/Rio_Branco", "Rio Branco", "America/Rosario", "Rosario", "America/Santa_Isabel", "Santa Isabel", "America/Santarem", "Santarem", "America/Santiago", "Santiago", "America/Santo_Domingo", "Santo Domingo", "America/Sao_Paulo", "Sao Paulo", "America/Scoresbysund", "Scoresbysund", "America/Shiprock", "Shiprock", "America/St_Barthelemy", "St Barthelemy", "America/St_Johns", "St Johns", "America/St_Kitts", "St Kitts", "America/St_Lucia", "St Lucia", "America/St_Thomas", "St Thomas", "America/St_Vincent", "St Vincent", "America/Swift_Current", "Swift Current", "America/Tegucigalpa", "Tegucigalpa", "America/Thule", "Thule", "America/Thunder_Bay", "Thunder Bay", "America/Tijuana", "Tijuana", "America/Toronto", "Toronto", "America/Tortola", "Tortola", "America/Vancouver", "Vancouver", "America/Virgin", "Virgin", "America/Whitehorse", "Whitehorse", "America/Winnipeg", "Winnipeg", "America/Yakutat", "Yakutat", "America/Yellowknife", "Yellowknife",
      "*Europe", "Europe/Amsterdam", "Amsterdam", "Europe/Andorra", "Andorra", "Europe/Athens", "Athens", "Europe/Belfast", "Belfast", "Europe/Belgrade", "Belgrade", "Europe/Berlin", "Berlin", "Europe/Bratislava", "Bratislava", "Europe/Brussels", "Brussels", "Europe/Bucharest", "Bucharest", "Europe/Budapest", "Budapest", "Europe/Chisinau", "Chisinau", "Europe/Copenhagen", "Copenhagen", "Europe/Dublin", "Dublin", "Europe/Gibraltar", "Gibraltar", "Europe/Guernsey", "Guernsey", "Europe/Helsinki", "Helsinki", "Europe/Isle_of_Man", "Isle of Man", "Europe/Istanbul", "Istanbul", "Europe/Jersey", "Jersey", "Europe/Kaliningrad", "Kaliningrad", "Europe/Kiev", "Kiev", "Europe/Lisbon", "Lisbon", "Europe/Ljubljana", "Ljubljana", "Europe/London", "London", "Europe/Luxembourg", "Luxembourg", "Europe/Madrid", "Madrid", "Europe/Malta", "Malta", "Europe/Mariehamn", "Mariehamn", "Europe/Minsk", "Minsk", "Europe/Monaco", "Monaco", "Europe/Moscow", "Moscow", "Europe/Nicosia", "Nicosia", "Europe/Oslo", "Oslo", "Europe/Paris", "Paris", "Europe/Podgorica", "Podgorica", "Europe/Prague", "Prague", "Europe/Riga", "Riga", "Europe/Rome", "Rome", "Europe/Samara", "Samara", "Europe/San_Marino", "San Marino", "Europe/Sarajevo", "Sarajevo", "Europe/Simferopol", "Simferopol", "Europe/Skopje", "Skopje", "Europe/Sofia", "Sofia", "Europe/Stockholm", "Stockholm", "Europe/Tallinn", "Tallinn", "Europe/Tirane", "Tirane", "Europe/Tiraspol", "Tiraspol", "Europe/Uzhgorod", "Uzhgorod", "Europe/Vaduz", "Vaduz", "Europe/Vatican", "Vatican", "Europe/Vienna", "Vienna", "Europe/Vilnius", "Vilnius", "Europe/Volgograd", "Volgograd", "Europe/Warsaw", "Warsaw", "Europe/Zagreb", "Zagreb", "Europe/Zaporozhye", "Zaporozhye", "Europe/Zurich", "Zurich",
      "*Asia", "Asia/Aden", "Aden", "Asia/Almaty", "Almaty", "Asia/Amman", "Amman", "Asia/Anadyr", "Anadyr", "Asia/Aqtau", "Aqtau", "Asia/Aqtobe", "Aqtobe", "Asia/Ashgabat", "Ashgabat", "Asia/Ashkhabad", "Ashkhabad", "Asia/Baghdad", "Baghdad", "Asia/Bahrain", "Bahrain", "Asia/Baku", "Baku", "Asia/Bangkok", "Bangkok", "Asia/Beirut", "Beirut", "Asia/Bishkek", "Bishkek", "Asia/Brunei", "Brunei", "Asia/Calcutta", "Calcutta", "Asia/Choibalsan", "Choibalsan", "Asia/Chongqing", "Chongqing", "Asia/Chungking", "Chungking", "Asia/Colombo", "Colombo", "Asia/Dacca", "Dacca", "Asia/Damascus", "Damascus", "Asia/Dhaka", "Dhaka", "Asia/Dili", "Dili", "Asia/Dubai", "Dubai", "Asia/Dushanbe", "Dushanbe", "Asia/Gaza", "Gaza", "Asia/Harbin", "Harbin", "Asia/Ho_Chi_Minh", "Ho Chi Minh", "Asia/Hong_Kong", "Hong Kong", "Asia/Hovd", "Hovd", "Asia/Irkutsk", "Irkutsk", "Asia/Istanbul", "Istanbul", "Asia/Jakarta", "Jakarta", "Asia/Jayapura", "Jayapura", "Asia/Jerusalem", "Jerusalem", "Asia/Kabul", "Kabul", "Asia/Kamchatka", "Kamchatka", "Asia/Karachi", "Karachi", "Asia/Kashgar", "Kashgar", "Asia/Kathmandu", "Kathmandu", "Asia/Katmandu", "Katmandu", "Asia/Kolkata", "Kolkata", "Asia/Krasnoyarsk", "Krasnoyarsk", "Asia/Kuala_Lumpur", "Kuala Lumpur", "Asia/Kuching", "Kuching", "Asia/Kuwait", "Kuwait", "Asia/Macao", "Macao", "Asia/Macau", "Macau", "Asia/Magadan", "Magadan", "Asia/Makassar", "Makassar", "Asia/Manila", "Manila", "Asia/Muscat", "Muscat", "Asia/Nicosia", "Nicosia", "Asia/Novokuznetsk", "Novokuznetsk", "Asia/Novosibirsk", "Novosibirsk", "Asia/Omsk", "Omsk", "Asia/Oral", "Oral", "Asia/Phnom_Penh", "Phnom Penh", "Asia/Pontianak", "Pontianak", "Asia/Pyongyang", "Pyongyang", "Asia/Qatar", "Qatar", "Asia/Qyzylorda", "Qyzylorda", "Asia/Rangoon", "Rangoon", "Asia/Riyadh", "Riyadh", "Asia/Saigon", "Saigon", "Asia/Sakhalin", "Sakhalin", "Asia/Samarkand", "Samarkand", "Asia/Seoul", "Seoul", "Asia/Shanghai", "Shanghai", "Asia/Singapore", "Singapore", "Asia/Taipei", "Taipei", "Asia/Tashkent", "Tashkent", "Asia/Tbilisi", "Tbilisi", "Asia/Tehran", "Tehran", "Asia/Tel_Aviv", "Tel Aviv", "Asia/Thimbu", "Thimbu", "Asia/Thimphu", "Thimphu", "Asia/Tokyo", "Tokyo", "Asia/Ujung_Pandang", "Ujung Pandang", "Asia/Ulaanbaatar", "Ulaanbaatar", "Asia/Ulan_Bator", "Ulan Bator", "Asia/Urumqi", "Urumqi", "Asia/Vientiane", "Vientiane", "Asia/Vladivostok", "Vladivostok", "Asia/Yakutsk", "Yakutsk", "Asia/Yekaterinburg", "Yekaterinburg", "Asia/Yerevan", "Yerevan",
      "*Africa", "Africa/Abidjan", "Abidjan", "Africa/Accra", "Accra", "Africa/Addis_Ababa", "Addis Ababa", "Africa/Algiers", "Algiers", "Africa/Asmara", "Asmara", "Africa/Asmera", "Asmera", "Africa/Bamako", "Bamako", "Africa/Bangui", "Bangui", "Africa/Banjul", "Banjul", "Africa/Bissau", "Bissau", "Africa/Blantyre", "Blantyre", "Africa/Brazzaville", "Brazzaville", "Africa/Bujumbura", "Bujumbura", "Africa/Cairo", "Cairo", "Africa/Casablanca", "Casablanca", "Africa/Ceuta", "Ceuta", "Africa/Conakry", "Conakry", "Africa/Dakar", "Dakar", "Africa/Dar_es_Salaam", "Dar es Salaam", "Africa/Djibouti", "Djibouti", "Africa/Douala", "Douala", "Africa/El_Aaiun", "El Aaiun", "Africa/Freetown", "Freetown", "Africa/Gaborone", "Gaborone", "Africa/Harare", "Harare", "Africa/Johannesburg", "Johannesburg", "Africa/Kampala", "Kampala", "Africa/Khartoum", "Khartoum", "Africa/Kigali", "Kigali", "Africa/Kinshasa", "Kinshasa", "Africa/Lagos", "Lagos", "Africa/Libreville", "Libreville", "Africa/Lome", "Lome", "Africa/Luanda", "Luanda", "Africa/Lubumbashi", "Lubumbashi", "Africa/Lusaka", "Lusaka", "Africa/Malabo", "Malabo", "Africa/Maputo", "Maputo", "Africa/Maseru", "Maseru", "Africa/Mbabane", "Mbabane", "Africa/Mogadishu", "Mogadishu", "Africa/Monrovia", "Monrovia", "Africa/Nairobi", "Nairobi", "Africa/Ndjamena", "Ndjamena", "Africa/Niamey", "Niamey", "Africa/Nouakchott", "Nouakchott", "Africa/Ouagadougou", "Ouagadougou", "Africa/Porto-Novo", "Porto-Novo", "Africa/Sao_Tome", "Sao Tome", "Africa/Timbuktu", "Timbuktu", "Africa/Tripoli", "Tripoli", "Africa/Tunis", "Tunis", "Africa/Windhoek", "Windhoek",
      "*Australia", "Australia/ACT", "ACT", "Australia/Adelaide", "Adelaide", "Australia/Brisbane", "Brisbane", "Australia/Broken_Hill", "Broken Hill", "Australia/Canberra", "Canberra", "Australia/Currie", "Currie", "Australia/Darwin", "Darwin", "Australia/Eucla", "Eucla", "Australia/Hobart", "Hobart", "Australia/LHI", "LHI", "Australia/Lindeman", "Lindeman", "Australia/Lord_Howe", "Lord Howe", "Australia/Melbourne", "Melbourne", "Australia/North", "North", "Australia/NSW", "NSW", "Australia/Perth", "Perth", "Australia/Queensland", "Queensland", "Australia/South", "South", "Australia/Sydney", "Sydney", "Australia/Tasmania", "Tasmania", "Australia/Victoria", "Victoria", "Australia/West", "West", "Australia/Yancowinna", "Yancowinna",
      "*Indian", "Indian/Antananarivo", "Antananarivo", "Indian/Chagos", "Chagos", "Indian/Christmas", "Christmas", "Indian/Cocos", "Cocos", "Indian/Comoro", "Comoro", "Indian/Kerguelen", "Kerguelen", "Indian/Mahe", "Mahe", "Indian/Maldives", "Maldives", "Indian/Mauritius", "Mauritius", "Indian/Mayotte", "Mayotte", "Indian/Reunion", "Reunion",
      "*Atlantic", "Atlantic/Azores", "Azores", "Atlantic/Bermuda", "Bermuda", "Atlantic/Canary", "Canary", "Atlantic/Cape_Verde", "Cape Verde", "Atlantic/Faeroe", "Faeroe", "Atlantic/Faroe", "Faroe", "Atlantic/Jan_Mayen", "Jan Mayen", "Atlantic/Madeira", "Madeira", "Atlantic/Reykjavik", "Reykjavik", "Atlantic/South_Georgia", "South Georgia", "Atlantic/Stanley", "Stanley", "Atlantic/St_Helena", "St Helena",
      "*Pacific", "Pacific/Apia", "Apia", "Pacific/Auckland", "Auckland", "Pacific/Chatham", "Chatham", "Pacific/Easter", "Easter", "Pacific/Efate", "Efate", "Pacific/Enderbury", "Enderbury", "Pacific/Fakaofo", "Fakaofo", "Pacific/Fiji", "Fiji", "Pacific/Funafuti", "Funafuti", "Pacific/Galapagos", "Galapagos", "Pacific/Gambier", "Gambier", "Pacific/Guadalcanal", "Guadalcanal", "Pacific/Guam", "Guam", "Pacific/Honolulu", "Honolulu", "Pacific/Johnston", "Johnston", "Pacific/Kiritimati", "Kiritimati", "Pacific/Kosrae", "Kosrae", "Pacific/Kwajalein", "Kwajalein", "Pacific/Majuro", "Majuro", "Pacific/Marquesas", "Marquesas", "Pacific/Midway", "Midway", "Pacific/Nauru", "Nauru", "Pacific/Niue", "Niue", "Pacific/Norfolk", "Norfolk", "Pacific/Noumea", "Noumea", "Pacific/Pago_Pago", "Pago Pago", "Pacific/Palau", "Palau", "Pacific/Pitcairn", "Pitcairn", "Pacific/Ponape", "Ponape", "Pacific/Port_Moresby", "Port Moresby", "Pacific/Rarotonga", "Rarotonga", "Pacific/Saipan", "Saipan", "Pacific/Samoa", "Samoa", "Pacific/Tahiti", "Tahiti", "Pacific/Tarawa", "Tarawa", "Pacific/Tongatapu", "Tongatapu", "Pacific/Truk", "Truk", "Pacific/Wake", "Wake", "Pacific/Wallis", "Wallis", "Pacific/Yap", "Yap",
      "*Antarctica", "Antarctica/Casey", "Casey", "Antarctica/Davis", "Davis", "Antarctica/DumontDUrville", "DumontDUrville", "Antarctica/Macquarie", "Macquarie", "Antarctica/Mawson", "Mawson", "Antarctica/McMurdo", "McMurdo", "Antarctica/Palmer", "Palmer", "Antarctica/Rothera", "Rothera", "Antarctica/South_Pole", "South Pole", "Antarctica/Syowa", "Syowa", "Antarctica/Vostok", "Vostok",
      "*Arctic", "Arctic/Longyearbyen", "Longyearbyen"
    };

    /// <summary>
    /// pair = 1 makes GetTimezone_ read identifier/label pairs, so the returned value is an
    /// identifier such as "America/Chicago" and dflt must be given in that form.
    /// </summary>
    public static String GetTimezone(string dflt) { return GetTimezone_(dflt, H23TZs, 1); }

    /// <summary>
    /// Shared timezone picker. TZs is the table and pair is 0 for single-string entries or 1 for
    /// value/label pairs. It returns the chosen Item.Value, or null on Cancel. Group headers become
    /// unselectable-looking rows whose empty value keeps OK disabled.
    /// </summary>
    public static String GetTimezone_(string dflt, string[] TZs, int pair) {
        type = "timezone";
        ComboBox dlg = new ComboBox();
        G.Position(dlg);
        dlg.Text = Form1.DlgPrefix + "Timezone";
        System.Windows.Forms.ComboBox c = dlg.List;
        // Both members name properties of Item, because binding reads properties and Item's fields
        // are private.
        c.ValueMember = "Value";
        c.DisplayMember = "Name";
        String group = "";
        ArrayList AL = new ArrayList();
        Item SI = null;
        // The step is 1 + pair, one entry for single strings and two for value/label pairs.
        for (int i = 0; i < TZs.Length; i += 1 + pair) {
            if (TZs[i].StartsWith("*")) {
                // A header is a single entry, so i is stepped back by one before the loop's += 2.
                // With pair = 1 and the header at 0, i becomes -1, then 1, where
                // "America/Puerto_Rico" is read as the value and TZs[2] as its label.
                group = TZs[i--].Substring(1);
                // The header row carries an empty value; the selection handler treats any value of
                // length one or less as not selectable.
                AL.Add(new Item("--- " + group + " ---", "", group));
                continue;
            }
            // With pair = 1 the label is the entry after the value; with pair = 0 both arguments
            // are the same string.
            Item I = new Item(TZs[i + pair], TZs[i], group);
            AL.Add(I);
            // First match wins, so a value listed under two groups, like "America/Chicago" under
            // both US (Common) and America, preselects the earlier row.
            if (I.Value == dflt && SI == null) SI = I;
        }
        c.DataSource = AL;
        // Like GetCountry, a default that matches nothing leaves the selection as binding set it.
        if (SI != null) c.SelectedItem = SI;
        String result = null;
        // The cast relies on every bound element being an Item, headers included. OK can only
        // close the dialog while a non-header row is selected, because the handler disables it
        // otherwise.
        if (dlg.ShowDialog() == DialogResult.OK) result = ((Item)dlg.List.SelectedItem).Value;
        dlg.Dispose();
        return result;
    }

    /// <summary>
    /// One timezone row: Name is shown and Value is returned. Group is stored for every row, but
    /// none of the shown code reads it.
    /// </summary>
    private class Item {
        public string Name { get { return name; } }
        public string Value { get { return value; } }
        public string Group { get { return group; } }
        public Item(string _name, string _value, string _group) { value = _value; name = _name; group = _group; }
        private string value;
        private string name;
        private string group;
    }

    /// <summary>
    /// Enables OK according to the current picker. For timezones, a value must be longer than one
    /// character, which rules out header rows with "" while allowing "UTC". For countries, any
    /// selected item is accepted.
    /// </summary>
    private void List_SelectedIndexChanged(object sender, EventArgs e) {
        // The cast to Item matches only the timezone lists, which is why type must be set
        // correctly before the list is bound.
        if (type == "timezone") OK.Enabled = (((Item)List.SelectedItem).Value.Length > 1);
        else OK.Enabled = List.SelectedItem != null;
    }

    /// <summary>
    /// Standard form disposal: the components container, when present, is disposed before the base
    /// form releases its controls.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer container for non-control components; it stays null unless something assigns it.
    /// </summary>
    private IContainer components;
    /// <summary>
    /// The dropdown that both pickers bind their item lists to.
    /// </summary>
    private System.Windows.Forms.ComboBox List;
    private System.Windows.Forms.Button Cancel;
    /// <summary>
    /// Returns DialogResult.OK; its Enabled state is driven by List_SelectedIndexChanged.
    /// </summary>
    private System.Windows.Forms.Button OK;

    /// <summary>
    /// Builds the fixed layout: the dropdown on top, with Cancel and OK below. DropDownList style
    /// prevents typing, so the selection is always one of the bound items. The buttons'
    /// DialogResult values end ShowDialog with Cancel or OK, and AcceptButton and CancelButton map
    /// Enter and Esc to them. With ControlBox off there is no title-bar close button, so the
    /// buttons and those keys are the ways to close the dialog. The "Select Timezone" caption set
    /// here is replaced by each picker.
    /// </summary>
    private void InitializeComponent() {
            this.List = new System.Windows.Forms.ComboBox();
            this.Cancel = new System.Windows.Forms.Button();
            this.OK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // List
            // 
            this.List.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.List.FormattingEnabled = true;
            this.List.Location = new System.Drawing.Point(12, 12);
            this.List.Name = "List";
            this.List.Size = new System.Drawing.Size(257, 21);
            this.List.TabIndex = 0;
            this.List.SelectedIndexChanged += new System.EventHandler(this.List_SelectedIndexChanged);
            // 
            // Cancel
            // 
            this.Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Cancel.Location = new System.Drawing.Point(36, 39);
            this.Cancel.Name = "Cancel";
            this.Cancel.Size = new System.Drawing.Size(75, 23);
            this.Cancel.TabIndex = 1;
            this.Cancel.Text = "Cancel";
            this.Cancel.UseVisualStyleBackColor = true;
            // 
            // OK
            // 
            this.OK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OK.Location = new System.Drawing.Point(154, 39);
            this.OK.Name = "OK";
            this.OK.Size = new System.Drawing.Size(75, 23);
            this.OK.TabIndex = 2;
            this.OK.Text = "OK";
            this.OK.UseVisualStyleBackColor = true;
            // 
            // ComboBox
            // 
            this.AcceptButton = this.OK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.Cancel;
            this.ClientSize = new System.Drawing.Size(281, 66);
            this.ControlBox = false;
            this.Controls.Add(this.OK);
            this.Controls.Add(this.Cancel);
            this.Controls.Add(this.List);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ComboBox";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Select Timezone";
            this.ResumeLayout(false);

    }
}

} // namespace
