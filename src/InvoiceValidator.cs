/*
 * Runs a fixed sequence of checks over an Invoice and returns the findings in the order found.
 * Required header fields come first, then per-line required fields, then the cross-field sums,
 * then two German warnings. Required checks go through Require and every finding through Add. The
 * sum rules parse amounts with TryAmount, which rounds to the cent, and each rule runs only when
 * all its inputs parse. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace XReViewer
{
    /// <summary>
    /// Checks a core set of EN 16931 rules on the model, plus the two German national rules an
    /// XRechnung needs beyond it (as hints). Amounts are compared as invariant decimals to the
    /// cent; a sum rule whose amounts are missing or do not parse is skipped.
    /// </summary>
    public static class InvoiceValidator
    {
        /// <summary>
        /// An empty list means no rule fired. The invoice is only read, never changed.
        /// </summary>
        public static List<ValidationIssue> Validate(Invoice oInv)
        {
            List<ValidationIssue> loIssues = new List<ValidationIssue>();

            Require(loIssues, oInv.SpecificationId, "BR-01", "Die Spezifikationskennung (BT-24) fehlt.");
            Require(loIssues, oInv.InvoiceNumber, "BR-02", "Die Rechnungsnummer (BT-1) fehlt.");
            Require(loIssues, oInv.IssueDate, "BR-03", "Das Rechnungsdatum (BT-2) fehlt.");
            Require(loIssues, oInv.TypeCode, "BR-04", "Der Code für den Rechnungstyp (BT-3) fehlt.");
            Require(loIssues, oInv.Currency, "BR-05", "Der Code für die Rechnungswährung (BT-5) fehlt.");
            Require(loIssues, oInv.Seller.CompanyName, "BR-06", "Der Name des Verkäufers (BT-27) fehlt.");
            Require(loIssues, oInv.Buyer.CompanyName, "BR-07", "Der Name des Käufers (BT-44) fehlt.");
            Require(loIssues, oInv.Seller.CountryCode, "BR-09", "Der Ländercode des Verkäufers (BT-40) fehlt.");
            Require(loIssues, oInv.Buyer.CountryCode, "BR-11", "Der Ländercode des Käufers (BT-55) fehlt.");
            // With no lines, BR-16 fires and the line loop below adds nothing.
            if (oInv.Lines.Count == 0)
                Add(loIssues, "BR-16", "Die Rechnung enthält keine Rechnungsposition (BG-25).", ValidationSeverity.Error);

            decimal nLineSum = 0m;
            bool lbLinesParse = true;
            int nPos = 0;
            foreach (InvoiceLineItem loLine in oInv.Lines)
            {
                nPos++;
                // A line is named by its LineId, or by its 1-based position when the id is empty,
                // so the third line without an id reads "Position 3: ".
                string cPos = "Position " + (string.IsNullOrEmpty(loLine.LineId) ? nPos.ToString() : loLine.LineId) + ": ";
                Require(loIssues, loLine.LineId, "BR-21", cPos + "Die Positionskennung (BT-126) fehlt.");
                Require(loIssues, loLine.BilledQuantity, "BR-22", cPos + "Die Menge (BT-129) fehlt.");
                Require(loIssues, loLine.BilledUnitCode, "BR-23", cPos + "Die Mengeneinheit (BT-130) fehlt.");
                Require(loIssues, loLine.LineTotalAmount, "BR-24", cPos + "Der Nettobetrag der Position (BT-131) fehlt.");
                Require(loIssues, loLine.ItemName, "BR-25", cPos + "Der Artikelname (BT-153) fehlt.");
                Require(loIssues, loLine.UnitPriceAmount, "BR-26", cPos + "Der Nettopreis des Artikels (BT-146) fehlt.");
                decimal nLine;
                // Each line total is rounded to the cent before it is added. A single missing or
                // unparseable total disables BR-CO-10 entirely.
                if (TryAmount(loLine.LineTotalAmount, out nLine)) nLineSum += nLine;
                else lbLinesParse = false;
            }

            decimal nLineTotal, nTaxExclusive, nTaxAmount, nTaxInclusive, nPayable;
            bool lbLineTotal = TryAmount(oInv.LineTotalAmount, out nLineTotal);
            bool lbTaxExclusive = TryAmount(oInv.TaxExclusiveAmount, out nTaxExclusive);
            bool lbTaxAmount = TryAmount(oInv.TaxAmount, out nTaxAmount);
            bool lbTaxInclusive = TryAmount(oInv.TaxInclusiveAmount, out nTaxInclusive);
            bool lbPayable = TryAmount(oInv.PayableAmount, out nPayable);

            // Example: lines of 100.00 and 50.50 against a BT-106 of 150.50 pass, while 150.49
            // fails. The Count test keeps a lineless invoice, whose sum is zero, out of this
            // check.
            if (lbLineTotal && lbLinesParse && oInv.Lines.Count > 0 && nLineSum != nLineTotal)
                Add(loIssues, "BR-CO-10", "Die Summe der Nettobeträge der Positionen (BT-131) weicht von der Summe der Positionen (BT-106) ab.", ValidationSeverity.Error);

            decimal nAllowances, nCharges;
            // Example: BT-106 150.50, an allowance of 10.00 and a charge of 5.00 require a BT-109
            // of 145.50. Short-circuiting means the sums are computed only when both totals parse,
            // and one unparseable allowance or charge amount skips the rule.
            if (lbLineTotal && lbTaxExclusive && SumAllowanceCharges(oInv.AllowanceCharges, out nAllowances, out nCharges)
                && nTaxExclusive != nLineTotal - nAllowances + nCharges)
                Add(loIssues, "BR-CO-13", "Der Gesamtbetrag ohne Umsatzsteuer (BT-109) entspricht nicht BT-106 abzüglich Nachlässen zuzüglich Zuschlägen.", ValidationSeverity.Error);

            decimal nBreakdownTax = 0m;
            bool lbBreakdownParse = true;
            // An empty breakdown sums to zero, so a nonzero BT-110 with no breakdown rows is
            // flagged.
            foreach (TaxBreakdownRow loTax in oInv.TaxBreakdown)
            {
                decimal nTax;
                if (TryAmount(loTax.TaxAmount, out nTax)) nBreakdownTax += nTax;
                else lbBreakdownParse = false;
            }
            if (lbTaxAmount && lbBreakdownParse && nTaxAmount != nBreakdownTax)
                Add(loIssues, "BR-CO-14", "Die Umsatzsteuer (BT-110) entspricht nicht der Summe der Steuerbeträge der Aufschlüsselung (BT-117).", ValidationSeverity.Error);

            // Example: 145.50 plus 27.65 requires a BT-112 of 173.15.
            if (lbTaxExclusive && lbTaxAmount && lbTaxInclusive && nTaxInclusive != nTaxExclusive + nTaxAmount)
                Add(loIssues, "BR-CO-15", "Der Gesamtbetrag einschließlich Umsatzsteuer (BT-112) entspricht nicht BT-109 zuzüglich BT-110.", ValidationSeverity.Error);

            decimal nPrepaid, nRounding;
            // Prepaid and rounding count as zero when absent but skip the rule when present and
            // unparseable. Example: 173.15 minus 50.00 prepaid plus no rounding requires a payable
            // of 123.15.
            if (lbTaxInclusive && lbPayable && TryOptionalAmount(oInv.PrepaidAmount, out nPrepaid)
                && TryOptionalAmount(oInv.RoundingAmount, out nRounding)
                && nPayable != nTaxInclusive - nPrepaid + nRounding)
                Add(loIssues, "BR-CO-16", "Der fällige Betrag (BT-115) entspricht nicht BT-112 abzüglich BT-113 zuzüglich BT-114.", ValidationSeverity.Error);

            // Only a positive payable amount fires this; zero or a negative amount needs neither a
            // due date nor terms.
            if (lbPayable && nPayable > 0m && string.IsNullOrEmpty(oInv.DueDate) && string.IsNullOrEmpty(oInv.PaymentTermsNote))
                Add(loIssues, "BR-CO-25", "Bei einem positiven fälligen Betrag (BT-115) muss ein Fälligkeitsdatum (BT-9) oder eine Zahlungsbedingung (BT-20) angegeben sein.", ValidationSeverity.Error);

            // The two German rules are raised as warnings, not errors.
            if (string.IsNullOrEmpty(oInv.BuyerReference))
                Add(loIssues, "BR-DE-15", "Die Käuferreferenz / Leitweg-ID (BT-10) fehlt.", ValidationSeverity.Warning);
            if (string.IsNullOrEmpty(oInv.Seller.ContactName) && string.IsNullOrEmpty(oInv.Seller.ContactPhone)
                && string.IsNullOrEmpty(oInv.Seller.ContactEmail))
                Add(loIssues, "BR-DE-2", "Die Kontaktangaben des Verkäufers (BG-6) fehlen.", ValidationSeverity.Warning);

            return loIssues;
        }

        /// <summary>
        /// Null and "" count alike. Whitespace-only is not caught here, but InvoiceParser trims
        /// every value it reads.
        /// </summary>
        private static void Require(List<ValidationIssue> oIssues, string cValue, string cRuleId, string cMessage)
        {
            if (string.IsNullOrEmpty(cValue))
                Add(oIssues, cRuleId, cMessage, ValidationSeverity.Error);
        }

        private static void Add(List<ValidationIssue> oIssues, string cRuleId, string cMessage, ValidationSeverity eSeverity)
        {
            ValidationIssue loIssue = new ValidationIssue();
            loIssue.RuleId = cRuleId;
            loIssue.Message = cMessage;
            loIssue.Severity = eSeverity;
            oIssues.Add(loIssue);
        }

        /// <summary>
        /// False when the allowance or charge amounts do not all parse.
        /// </summary>
        private static bool SumAllowanceCharges(List<AllowanceChargeItem> oItems, out decimal nAllowances, out decimal nCharges)
        {
            // Both sums start at zero, so an empty list counts as no allowances and no charges and
            // returns true.
            nAllowances = 0m;
            nCharges = 0m;
            foreach (AllowanceChargeItem loItem in oItems)
            {
                decimal nAmount;
                // Returns at the first unparseable amount, and the partial sums are then not used.
                if (!TryAmount(loItem.Amount, out nAmount)) return false;
                if (loItem.IsCharge) nCharges += nAmount;
                else nAllowances += nAmount;
            }
            return true;
        }

        /// <summary>
        /// Parses an invariant amount rounded to the cent.
        /// </summary>
        private static bool TryAmount(string cValue, out decimal nValue)
        {
            nValue = 0m;
            if (string.IsNullOrEmpty(cValue)) return false;
            if (!decimal.TryParse(cValue.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out nValue)) return false;
            // Rounding is half away from zero: 10.005 becomes 10.01 and -10.005 becomes -10.01, so
            // all comparisons are made on cent values.
            nValue = Math.Round(nValue, 2, MidpointRounding.AwayFromZero);
            return true;
        }

        /// <summary>
        /// An absent optional amount (prepaid, rounding) counts as zero; a present one must parse.
        /// </summary>
        private static bool TryOptionalAmount(string cValue, out decimal nValue)
        {
            nValue = 0m;
            // An empty value short-circuits to true with zero; otherwise TryAmount's result
            // applies.
            return string.IsNullOrEmpty(cValue) || TryAmount(cValue, out nValue);
        }
    }
}
