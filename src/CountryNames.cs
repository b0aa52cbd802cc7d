/*
 * Maps two-letter country codes to display names. The static constructor fills one dictionary
 * before GetName is first used, and GetName only reads it. Codes that are not in the table get a
 * fixed placeholder text. No other code in the class writes to the table after it is built.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace LogViewLib
{
    public static class CountryNames
    {
        /// <summary>
        /// Uses the default string comparison, which is ordinal and case-sensitive, so "de" does
        /// not find the "DE" entry.
        /// </summary>
        static Dictionary<string, string> names;

        /// <summary>
        /// Looks the key up twice, once to test it and once to read it. A null isoCode throws
        /// ArgumentNullException from ContainsKey and does not return the placeholder.
        /// </summary>
        public static String GetName(string isoCode)
        {
            if (names.ContainsKey(isoCode))
            {
                return names[isoCode];
            }

            // Returned for any key not in the table, for example lowercase or three-letter codes.
            return "(unknown)";
        }

        /// <summary>
        /// Runs once, before the class is first used. Dictionary.Add throws on a duplicate key. An
        /// exception here becomes a TypeInitializationException on every later use of CountryNames,
        /// so each added code must be new to the table.
        /// </summary>
        static CountryNames()
        {
            names = new Dictionary<string, string>();

            // Source: http://unstats.un.org/unsd/methods/m49/m49alpha.htm
            // with a few additions for internal use

            names.Add("AF", "Afghanistan");
            // Several names contain non-ASCII letters, here and in other entries below. The source
            // file's encoding must keep those letters intact for the names to display correctly.
            names.Add("AX", "Åland Islands");
            // Entries are ordered by country name, not by code. Where a new line goes has no
            // effect on lookup, but a code that is already listed makes the constructor fail.
            names.Add("AL", "Albania");
            names.Add("DZ", "Algeria");
            names.Add("AS", "American Samoa");
            names.Add("AD", "Andorra");
            names.Add("AO", "Angola");
            names.Add("AI", "Anguilla");
            names.Add("AQ", "Antarctica");
            names.Add("AG", "Antigua and Barbuda");
            names.Add("AR", "Argentina");
            names.Add("AM", "Armenia");
            names.Add("AW", "Aruba");
            names.Add("AU", "Australia");
            names.Add("AT", "Austria");
            names.Add("AZ", "Azerbaijan");
            names.Add("BS", "Bahamas");
            names.Add("BH", "Bahrain");
            names.Add("BD", "Bangladesh");
            names.Add("BB", "Barbados");
            names.Add("BY", "Belarus");
            names.Add("BE", "Belgium");
            names.Add("BZ", "Belize");
            names.Add("BJ", "Benin");
            names.Add("BM", "Bermuda");
            names.Add("BT", "Bhutan");
            // Some names use the "short name, qualifier" form and so contain commas. Any
            // comma-separated output built from these names must quote them.
            names.Add("BO", "Bolivia, Plurinational State of");
            names.Add("BQ", "Bonaire, Sint Eustatius and Saba");
            names.Add("BA", "Bosnia and Herzegovina");
            names.Add("BW", "Botswana");
            names.Add("BV", "Bouvet Island");
            names.Add("BR", "Brazil");
            names.Add("IO", "British Indian Ocean Territory");
            names.Add("BN", "Brunei Darussalam");
            names.Add("BG", "Bulgaria");
            names.Add("BF", "Burkina Faso");
            names.Add("BI", "Burundi");
            names.Add("KH", "Cambodia");
            names.Add("CM", "Cameroon");
            names.Add("CA", "Canada");
            names.Add("CV", "Cape Verde");
            names.Add("KY", "Cayman Islands");
            names.Add("CF", "Central African Republic");
            names.Add("TD", "Chad");
            names.Add("CL", "Chile");
            names.Add("CN", "China");
            names.Add("CX", "Christmas Island");
            names.Add("CC", "Cocos (Keeling) Islands");
            names.Add("CO", "Colombia");
            names.Add("KM", "Comoros");
            // CG and CD are separate keys with different names. Both are needed to tell the two
            // countries apart.
            names.Add("CG", "Congo");
            names.Add("CD", "Congo, the Democratic Republic of the");
            names.Add("CK", "Cook Islands");
            names.Add("CR", "Costa Rica");
            names.Add("CI", "Côte d'Ivoire");
            names.Add("HR", "Croatia");
            names.Add("CU", "Cuba");
            names.Add("CW", "Curaçao");
            names.Add("CY", "Cyprus");
            names.Add("CZ", "Czech Republic");
            names.Add("DK", "Denmark");
            names.Add("DJ", "Djibouti");
            names.Add("DM", "Dominica");
            names.Add("DO", "Dominican Republic");
            names.Add("EC", "Ecuador");
            names.Add("EG", "Egypt");
            names.Add("SV", "El Salvador");
            names.Add("GQ", "Equatorial Guinea");
            names.Add("ER", "Eritrea");
            names.Add("EE", "Estonia");
            names.Add("ET", "Ethiopia");
            names.Add("FK", "Falkland Islands (Malvinas)");
            names.Add("FO", "Faroe Islands");
            names.Add("FJ", "Fiji");
            names.Add("FI", "Finland");
            names.Add("FR", "France");
            names.Add("GF", "French Guiana");
            names.Add("PF", "French Polynesia");
            names.Add("TF", "French Southern Territories");
            names.Add("GA", "Gabon");
            names.Add("GM", "Gambia");
            names.Add("GE", "Georgia");
            names.Add("DE", "Germany");
            names.Add("GH", "Ghana");
            names.Add("GI", "Gibraltar");
            names.Add("GR", "Greece");
            names.Add("GL", "Greenland");
            names.Add("GD", "Grenada");
            names.Add("GP", "Guadeloupe");
            names.Add("GU", "Guam");
            names.Add("GT", "Guatemala");
            names.Add("GG", "Guernsey");
            names.Add("GN", "Guinea");
            names.Add("GW", "Guinea-Bissau");
            names.Add("GY", "Guyana");
            names.Add("HT", "Haiti");
            names.Add("HM", "Heard Island and McDonald Islands");
            names.Add("VA", "Holy See (Vatican City State)");
            names.Add("HN", "Honduras");
            // Some entries are territories rather than countries. Each still has its own
            // two-letter key and is looked up like any other entry.
            names.Add("HK", "Hong Kong");
            names.Add("HU", "Hungary");
            names.Add("IS", "Iceland");
            names.Add("IN", "India");
            names.Add("ID", "Indonesia");
            names.Add("IR", "Iran, Islamic Republic of");
            names.Add("IQ", "Iraq");
            names.Add("IE", "Ireland");
            names.Add("IM", "Isle of Man");
            names.Add("IL", "Israel");
            names.Add("IT", "Italy");
            names.Add("JM", "Jamaica");
            names.Add("JP", "Japan");
            names.Add("JE", "Jersey");
            names.Add("JO", "Jordan");
            names.Add("KZ", "Kazakhstan");
            names.Add("KE", "Kenya");
            names.Add("KI", "Kiribati");
            names.Add("KP", "Korea, Democratic People's Republic of");
            names.Add("KR", "Korea, Republic of");
            names.Add("KW", "Kuwait");
            names.Add("KG", "Kyrgyzstan");
            names.Add("LA", "Lao People's Democratic Republic");
            names.Add("LV", "Latvia");
            names.Add("LB", "Lebanon");
            names.Add("LS", "Lesotho");
            names.Add("LR", "Liberia");
            names.Add("LY", "Libya");
            names.Add("LI", "Liechtenstein");
            names.Add("LT", "Lithuania");
            names.Add("LU", "Luxembourg");
            names.Add("MO", "Macao");
            names.Add("MK", "Macedonia, the Former Yugoslav Republic of");
            names.Add("MG", "Madagascar");
            names.Add("MW", "Malawi");
            names.Add("MY", "Malaysia");
            names.Add("MV", "Maldives");
            names.Add("ML", "Mali");
            names.Add("MT", "Malta");
            names.Add("MH", "Marshall Islands");
            names.Add("MQ", "Martinique");
            names.Add("MR", "Mauritania");
            names.Add("MU", "Mauritius");
            names.Add("YT", "Mayotte");
            names.Add("MX", "Mexico");
            names.Add("FM", "Micronesia, Federated States of");
            names.Add("MD", "Moldova, Republic of");
            names.Add("MC", "Monaco");
            names.Add("MN", "Mongolia");
            names.Add("ME", "Montenegro");
            names.Add("MS", "Montserrat");
            names.Add("MA", "Morocco");
            names.Add("MZ", "Mozambique");
            names.Add("MM", "Myanmar");
            names.Add("NA", "Namibia");
            names.Add("NR", "Nauru");
            names.Add("NP", "Nepal");
            names.Add("NL", "Netherlands");
            names.Add("NC", "New Caledonia");
            names.Add("NZ", "New Zealand");
            names.Add("NI", "Nicaragua");
            names.Add("NE", "Niger");
            names.Add("NG", "Nigeria");
            names.Add("NU", "Niue");
            names.Add("NF", "Norfolk Island");
            names.Add("MP", "Northern Mariana Islands");
            names.Add("NO", "Norway");
            names.Add("OM", "Oman");
            names.Add("PK", "Pakistan");
            names.Add("PW", "Palau");
            names.Add("PS", "Palestine, State of");
            names.Add("PA", "Panama");
            names.Add("PG", "Papua New Guinea");
            names.Add("PY", "Paraguay");
            names.Add("PE", "Peru");
            names.Add("PH", "Philippines");
            names.Add("PN", "Pitcairn");
            names.Add("PL", "Poland");
            names.Add("PT", "Portugal");
            names.Add("PR", "Puerto Rico");
            names.Add("QA", "Qatar");
            names.Add("RE", "Réunion");
            names.Add("RO", "Romania");
            names.Add("RU", "Russian Federation");
            names.Add("RW", "Rwanda");
            names.Add("BL", "Saint Barthélemy");
            names.Add("SH", "Saint Helena, Ascension and Tristan da Cunha");
            names.Add("KN", "Saint Kitts and Nevis");
            names.Add("LC", "Saint Lucia");
            names.Add("MF", "Saint Martin (French part)");
            names.Add("PM", "Saint Pierre and Miquelon");
            names.Add("VC", "Saint Vincent and the Grenadines");
            names.Add("WS", "Samoa");
            names.Add("SM", "San Marino");
            names.Add("ST", "Sao Tome and Principe");
            names.Add("SA", "Saudi Arabia");
            names.Add("SN", "Senegal");
            names.Add("RS", "Serbia");
            names.Add("SC", "Seychelles");
            names.Add("SL", "Sierra Leone");
            names.Add("SG", "Singapore");
            names.Add("SX", "Sint Maarten (Dutch part)");
            names.Add("SK", "Slovakia");
            names.Add("SI", "Slovenia");
            names.Add("SB", "Solomon Islands");
            names.Add("SO", "Somalia");
            names.Add("ZA", "South Africa");
            names.Add("GS", "South Georgia and the South Sandwich Islands");
            names.Add("SS", "South Sudan");
            names.Add("ES", "Spain");
            names.Add("LK", "Sri Lanka");
            names.Add("SD", "Sudan");
            names.Add("SR", "Suriname");
            names.Add("SJ", "Svalbard and Jan Mayen");
            names.Add("SZ", "Swaziland");
            names.Add("SE", "Sweden");
            names.Add("CH", "Switzerland");
            names.Add("SY", "Syrian Arab Republic");
            names.Add("TW", "Taiwan, Province of China");
            names.Add("TJ", "Tajikistan");
            names.Add("TZ", "Tanzania, United Republic of");
            names.Add("TH", "Thailand");
            names.Add("TL", "Timor-Leste");
            names.Add("TG", "Togo");
            names.Add("TK", "Tokelau");
            names.Add("TO", "Tonga");
            names.Add("TT", "Trinidad and Tobago");
            names.Add("TN", "Tunisia");
            names.Add("TR", "Turkey");
            names.Add("TM", "Turkmenistan");
            names.Add("TC", "Turks and Caicos Islands");
            names.Add("TV", "Tuvalu");
            names.Add("UG", "Uganda");
            names.Add("UA", "Ukraine");
            names.Add("AE", "United Arab Emirates");
            names.Add("GB", "United Kingdom");
            names.Add("US", "United States");
            names.Add("UM", "United States Minor Outlying Islands");
            names.Add("UY", "Uruguay");
            names.Add("UZ", "Uzbekistan");
            names.Add("VU", "Vanuatu");
            names.Add("VE", "Venezuela, Bolivarian Republic of");
            names.Add("VN", "Viet Nam");
            names.Add("VG", "Virgin Islands, British");
            names.Add("VI", "Virgin Islands, U.S.");
            names.Add("WF", "Wallis and Futuna");
            names.Add("EH", "Western Sahara");
            names.Add("YE", "Yemen");
            names.Add("ZM", "Zambia");
            names.Add("ZW", "Zimbabwe");
            // These last two entries break the alphabetical order by name. Lookup does not depend
            // on order, so they work like the rest.
            names.Add("XK", "Kosovo");
            names.Add("ZZ", "Private");
        }
    }
}
