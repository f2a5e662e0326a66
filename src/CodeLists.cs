/*
 * Turns invoice code values and invariant number strings into German display text. The six public
 * lookups each pass one fixed dictionary to CodeText, which returns "meaning (code)" or the code
 * unchanged. The Format methods parse with TryParse under the invariant culture and print with the
 * de-DE culture. Input that does not parse is handed back untouched. All state is static read-only
 * tables, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace XReViewer
{
    /// <summary>
    /// German texts for the EN 16931 code lists an invoice commonly carries, and the German
    /// formatting of the invariant amounts, quantities and percents found in the XML. Empty input
    /// gives "", so InvoiceLayoutBuilder.AddField leaves the row out.
    /// </summary>
    public static class CodeLists
    {
        // Grouped, without trailing zeros.
        private const string QUANTITY_FORMAT = "#,##0.##########";
        /// <summary>
        /// de-DE prints a comma as the decimal mark and a dot as the group separator, so 1234.5
        /// becomes 1.234,5. The '#' places of QUANTITY_FORMAT keep up to ten decimals, and anything
        /// finer is rounded to ten.
        /// </summary>
        private static readonly CultureInfo oGerman = new CultureInfo("de-DE");

        // UNTDID 1001
        private static readonly Dictionary<string, string> oTypeCodes = new Dictionary<string, string>
        {
            { "326", "Teilrechnung" },
            { "380", "Handelsrechnung" },
            { "381", "Gutschrift" },
            { "384", "Korrekturrechnung" },
            { "389", "Selbst ausgestellte Rechnung" },
            { "875", "Teilrechnung für Bauleistungen" },
            { "876", "Teilschlussrechnung für Bauleistungen" },
            { "877", "Schlussrechnung für Bauleistungen" }
        };

        // ISO 4217
        private static readonly Dictionary<string, string> oCurrencies = new Dictionary<string, string>
        {
            { "EUR", "Euro" },
            { "USD", "US-Dollar" },
            { "GBP", "Pfund Sterling" },
            { "CHF", "Schweizer Franken" },
            { "DKK", "Dänische Krone" },
            { "SEK", "Schwedische Krone" },
            { "NOK", "Norwegische Krone" },
            { "PLN", "Polnischer Złoty" },
            { "CZK", "Tschechische Krone" },
            { "HUF", "Ungarischer Forint" },
            { "JPY", "Japanischer Yen" },
            { "CNY", "Renminbi Yuan" }
        };

        // UNTDID 4461
        private static readonly Dictionary<string, string> oPaymentMeans = new Dictionary<string, string>
        {
            { "10", "Barzahlung" },
            { "30", "Überweisung" },
            { "31", "Belastungsübertragung" },
            { "42", "Zahlung auf ein Bankkonto" },
            { "48", "Bankkarte" },
            { "49", "Lastschrift" },
            { "57", "Dauerauftrag" },
            { "58", "SEPA-Überweisung" },
            { "59", "SEPA-Lastschrift" },
            { "97", "Verrechnung zwischen Partnern" }
        };

        // UNTDID 5305
        private static readonly Dictionary<string, string> oTaxCategories = new Dictionary<string, string>
        {
            { "S", "Umsatzsteuer zum Normalsatz" },
            { "Z", "Nullsatz" },
            { "E", "Steuerbefreit" },
            { "AE", "Umkehrung der Steuerschuldnerschaft" },
            { "K", "Innergemeinschaftliche Lieferung" },
            { "G", "Ausfuhr außerhalb der EU, steuerfrei" },
            { "O", "Außerhalb des Steueranwendungsbereichs" },
            { "L", "IGIC (Kanarische Inseln)" },
            { "M", "IPSI (Ceuta und Melilla)" }
        };

        // ISO 3166-1: the EU countries and the neighbours an invoice from Germany commonly names
        private static readonly Dictionary<string, string> oCountries = new Dictionary<string, string>
        {
            { "DE", "Deutschland" }, { "AT", "Österreich" }, { "CH", "Schweiz" },
            { "FR", "Frankreich" }, { "NL", "Niederlande" }, { "BE", "Belgien" },
            { "LU", "Luxemburg" }, { "DK", "Dänemark" }, { "PL", "Polen" },
            { "CZ", "Tschechien" }, { "IT", "Italien" }, { "ES", "Spanien" },
            { "PT", "Portugal" }, { "SE", "Schweden" }, { "FI", "Finnland" },
            { "IE", "Irland" }, { "GR", "Griechenland" }, { "HU", "Ungarn" },
            { "SK", "Slowakei" }, { "SI", "Slowenien" }, { "HR", "Kroatien" },
            { "RO", "Rumänien" }, { "BG", "Bulgarien" }, { "EE", "Estland" },
            { "LV", "Lettland" }, { "LT", "Litauen" }, { "MT", "Malta" },
            { "CY", "Zypern" }, { "GB", "Vereinigtes Königreich" }, { "NO", "Norwegen" },
            { "LI", "Liechtenstein" }, { "US", "Vereinigte Staaten" }
        };

        // UN/ECE Recommendation 20 / 21
        private static readonly Dictionary<string, string> oUnits = new Dictionary<string, string>
        {
            { "C62", "Stück" },
            { "H87", "Stück" },
            { "XPP", "Stück (verpackt)" },
            { "HUR", "Stunde" },
            { "DAY", "Tag" },
            { "WEE", "Woche" },
            { "MON", "Monat" },
            { "ANN", "Jahr" },
            { "MIN", "Minute" },
            { "KGM", "Kilogramm" },
            { "TNE", "Tonne" },
            { "MTR", "Meter" },
            { "MTK", "Quadratmeter" },
            { "MTQ", "Kubikmeter" },
            { "LTR", "Liter" },
            { "KWH", "Kilowattstunde" },
            { "SET", "Satz" },
            { "LS", "Pauschale" }
        };

        /// <summary>
        /// The lookups differ only in the table they pass, e.g. TaxCategoryText("AE") gives
        /// "Umkehrung der Steuerschuldnerschaft (AE)".
        /// </summary>
        public static string TypeCodeText(string cCode) { return CodeText(oTypeCodes, cCode); }
        public static string CurrencyText(string cCode) { return CodeText(oCurrencies, cCode); }
        public static string PaymentMeansText(string cCode) { return CodeText(oPaymentMeans, cCode); }
        public static string TaxCategoryText(string cCode) { return CodeText(oTaxCategories, cCode); }
        public static string CountryText(string cCode) { return CodeText(oCountries, cCode); }
        /// <summary>
        /// C62 and H87 map to the same text, so only the code in brackets tells them apart in the
        /// output.
        /// </summary>
        public static string UnitText(string cCode) { return CodeText(oUnits, cCode); }

        /// <summary>
        /// "Meaning (code)" for a known code, the code itself for an unknown one.
        /// </summary>
        private static string CodeText(Dictionary<string, string> oList, string cCode)
        {
            // Null and empty both give "". Whitespace-only input passes this test, finds no key
            // after trimming and comes back unchanged.
            if (string.IsNullOrEmpty(cCode)) return "";
            string cText;
            // The key is trimmed and upper-cased, so " ae " finds "AE". The bracketed code keeps
            // the input's letter case but drops its spaces, giving "Umkehrung der
            // Steuerschuldnerschaft (ae)".
            if (oList.TryGetValue(cCode.Trim().ToUpperInvariant(), out cText))
                return cText + " (" + cCode.Trim() + ")";
            // An unknown code is returned as given, untrimmed, so it still shows rather than
            // vanishing.
            return cCode;
        }

        /// <summary>
        /// Example: "1234.5" and "EUR" give "1.234,50 €"; "10" and "USD" give "10,00 USD".
        /// </summary>
        public static string FormatMoney(string cAmount, string cCurrency)
        {
            if (string.IsNullOrEmpty(cAmount)) return "";
            decimal nValue;
            if (!TryParse(cAmount, out nValue)) return cAmount;
            // Only the exact upper-case "EUR" gets Ux.EURO. Any other code, including "eur", is
            // printed as the code itself, and a null currency becomes empty.
            string cSymbol = cCurrency == "EUR" ? Ux.EURO : (cCurrency ?? "");
            // The two-decimal format rounds, so "1234.567" with "USD" gives "1.234,57 USD". Trim
            // removes the space left by an empty currency, giving "10,00" for a null currency.
            return (nValue.ToString("#,##0.00", oGerman) + " " + cSymbol).Trim();
        }

        /// <summary>
        /// Example: "2.000" gives "2", "1.5" gives "1,5".
        /// </summary>
        public static string FormatQuantity(string cQuantity)
        {
            if (string.IsNullOrEmpty(cQuantity)) return "";
            decimal nValue;
            if (!TryParse(cQuantity, out nValue)) return cQuantity;
            // Grouping applies here too: "12500" gives "12.500" and "-0.250" gives "-0,25".
            return nValue.ToString(QUANTITY_FORMAT, oGerman);
        }

        /// <summary>
        /// Example: "19.00" gives "19 %".
        /// </summary>
        public static string FormatPercent(string cPercent)
        {
            if (string.IsNullOrEmpty(cPercent)) return "";
            decimal nValue;
            if (!TryParse(cPercent, out nValue)) return cPercent;
            // This uses the quantity format, so "7.5" gives "7,5 %" and a fractional rate keeps
            // its decimals.
            return nValue.ToString(QUANTITY_FORMAT, oGerman) + " %";
        }

        public static string FormatCommodityCode(string cCode, string cListId)
        {
            if (string.IsNullOrEmpty(cCode)) return "";
            if (string.IsNullOrEmpty(cListId)) return cCode;
            // A list id, when present, follows the code in brackets; "123" with list "XY" gives
            // "123 (XY)".
            return cCode + " (" + cListId + ")";
        }

        private static bool TryParse(string cValue, out decimal nValue)
        {
            // Under the invariant culture a comma is read only as a group separator, never as the
            // decimal mark, so German-style "1,5" does not give 1.5. Callers check for null first,
            // because Trim on null would throw.
            return decimal.TryParse(cValue.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out nValue);
        }
    }
}
