/*
 * Checks the German formatting helpers and code-list lookups. Amounts get dot grouping, comma
 * decimals and a currency sign or code; quantities and percents lose trailing zeros; code texts
 * show the meaning with the code in brackets.
 */
using Xunit;
using XReViewer;

namespace XReViewer.Tests
{
    public class CodeListsTests
    {
        [Theory]
        [InlineData("1.234,50 €", "1234.5", "EUR")]
        [InlineData("-5,00 €", "-5", "EUR")]
        [InlineData("10,00 USD", "10", "USD")]
        [InlineData("n/a", "n/a", "EUR")]
        [InlineData("", "", "EUR")]
        public void FormatMoney_GermanWithCurrency(string cExpected, string cAmount, string cCurrency)
        {
            // Input is in the XML form, with a dot as the decimal point. 1234.5 becomes 1.234,50 €
            // with two decimals, other currencies keep their code, and text that is no number
            // comes back unchanged.
            Assert.Equal(cExpected, CodeLists.FormatMoney(cAmount, cCurrency));
        }

        [Fact]
        public void FormatQuantityAndPercent_DropTrailingZeros()
        {
            // A dot in the input is always the decimal point, so 2.000 is two, while 1000 gains a
            // grouping dot in the output.
            Assert.Equal("2", CodeLists.FormatQuantity("2.000"));
            Assert.Equal("1,5", CodeLists.FormatQuantity("1.5"));
            Assert.Equal("1.000", CodeLists.FormatQuantity("1000"));
            Assert.Equal("19 %", CodeLists.FormatPercent("19.00"));
            Assert.Equal("7,5 %", CodeLists.FormatPercent("7.5"));
            Assert.Equal("abc", CodeLists.FormatPercent("abc"));
            Assert.Equal("", CodeLists.FormatPercent(null));
        }

        [Fact]
        public void CodeTexts_NameTheMeaningAndTheCode()
        {
            Invoice loInv = new Invoice();
            loInv.TypeCode = "384";
            loInv.Currency = "CHF";
            loInv.PaymentMeansCode = "59";
            Assert.Equal("Korrekturrechnung (384)", loInv.TypeCodeText);
            Assert.Equal("Schweizer Franken (CHF)", loInv.CurrencyText);
            Assert.Equal("SEPA-Lastschrift (59)", loInv.PaymentMeansText);
            Assert.Equal("Umkehrung der Steuerschuldnerschaft (AE)", CodeLists.TaxCategoryText("AE"));
            Assert.Equal("Frankreich (FR)", CodeLists.CountryText("FR"));
            Assert.Equal("Kilowattstunde (KWH)", CodeLists.UnitText("KWH"));
            // An unknown unit code comes back as is, without brackets, and an empty country code
            // gives an empty string.
            Assert.Equal("XYZ", CodeLists.UnitText("XYZ"));
            Assert.Equal("", CodeLists.CountryText(""));
            Assert.Equal("44201901 (STI)", CodeLists.FormatCommodityCode("44201901", "STI"));
            Assert.Equal("Zuschlag", new AllowanceChargeItem { IsCharge = true }.KindText);
        }
    }
}
