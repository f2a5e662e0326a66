/*
 * Checks InvoiceValidator directly and through the status banner of the layout. Each test starts
 * from the UBL sample, which has no findings, and changes one or two values. Rules returns the
 * rule codes found in the order Validate reports them, so each assertion also fixes that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using XReViewer;

namespace XReViewer.Tests
{
    public class ValidatorTests
    {
        private static Invoice Good()
        {
            return InvoiceParser.ParseFile(TestSupport.DataFile("ubl-invoice.xml"));
        }

        private static Row Status(List<Row> oRows)
        {
            // Single throws unless the layout holds exactly one status row.
            return oRows.Single(r => r.Kind == RowKind.ValidationStatus);
        }

        [Fact]
        public void Layout_CorrectInvoice_GreenBanner()
        {
            List<Row> loRows = InvoiceLayoutBuilder.Build(Good());
            Assert.Equal(0, Status(loRows).IssueSeverity);
            Assert.Contains("keine Beanstandungen", Status(loRows).Caption);
            Assert.DoesNotContain(loRows, r => r.IssueSeverity > 0 && r.Kind == RowKind.FieldRow);
        }

        [Fact]
        public void Layout_WrongTotalAndNoBuyerName_RedBannerWithBothErrors()
        {
            Invoice loInv = Good();
            // Two errors: the payable amount no longer fits 368.90 - 50 + 0.10 = 319, and the
            // buyer has no name. The compact layout also shows both as error field rows labelled
            // with their rule codes.
            loInv.PayableAmount = "320.00";
            loInv.Buyer.CompanyName = "";
            List<Row> loRows = InvoiceLayoutBuilder.BuildCompact(loInv);
            Assert.Equal(2, Status(loRows).IssueSeverity);
            Assert.StartsWith("- EN16931-Prüfung: 2 Fehler gefunden", Status(loRows).Caption);
            Assert.Equal(new[] { "BR-07", "BR-CO-16" }, loRows.Where(r => r.IssueSeverity == 2 && r.Kind == RowKind.FieldRow).Select(r => r.Label));
        }

        [Fact]
        public void Layout_NoBuyerReference_AmberBannerWithOneHint()
        {
            Invoice loInv = Good();
            // A missing buyer reference is a hint, level 1, not an error, so the banner turns
            // amber.
            loInv.BuyerReference = "";
            List<Row> loRows = InvoiceLayoutBuilder.Build(loInv);
            Assert.Equal(1, Status(loRows).IssueSeverity);
            Assert.Contains("1 Hinweis(e)", Status(loRows).Caption);
            Assert.Equal("BR-DE-15", loRows.Single(r => r.IssueSeverity == 1 && r.Kind == RowKind.FieldRow).Label);
        }

        private static string Rules(Action<Invoice> oChange)
        {
            Invoice loInv = Good();
            oChange(loInv);
            return string.Join(" ", InvoiceValidator.Validate(loInv).Select(i => i.RuleId));
        }

        [Fact]
        public void SumRules_AllowancesChargesPrepaidRoundingAndUnparseableAmounts()
        {
            // With the second line at 199.99 the lines sum to 319.99, not the stated 320.
            Assert.Equal("BR-CO-10", Rules(i => i.Lines[1].LineTotalAmount = "199.99"));
            // Allowances are subtracted and charges added: swapping them breaks BR-CO-13.
            Assert.Equal("BR-CO-13", Rules(i => { i.AllowanceCharges[0].IsCharge = true; i.AllowanceCharges[1].IsCharge = false; }));
            // The tax breakdown amounts must add up to the total tax of 58.90.
            Assert.Equal("BR-CO-14", Rules(i => i.TaxBreakdown[0].TaxAmount = "58.80"));
            // 58.91 breaks both the tax sum and net plus tax, since 310 + 58.91 is not 368.90.
            Assert.Equal("BR-CO-14 BR-CO-15", Rules(i => i.TaxAmount = "58.91"));
            // An absent prepaid or rounding amount counts as zero.
            Assert.Equal("BR-CO-16", Rules(i => i.PrepaidAmount = ""));
            // Without the 0.10 rounding, 368.90 - 50 = 318.90 fits.
            Assert.Equal("", Rules(i => { i.RoundingAmount = ""; i.PayableAmount = "318.90"; }));
            // Half a cent rounds to the cent before comparing.
            Assert.Equal("", Rules(i => i.PayableAmount = "319.004"));
            // A rule whose amounts do not parse is skipped.
            Assert.Equal("", Rules(i => { i.TaxAmount = "n/a"; i.Lines[0].LineTotalAmount = "x"; i.AllowanceCharges[0].Amount = "?"; }));
            // With a positive payable amount, a due date or a payment terms text is required.
            Assert.Equal("BR-CO-25", Rules(i => { i.DueDate = ""; i.PaymentTermsNote = ""; }));
            // A rounding of -318.90 brings the payable amount to zero, and then neither is
            // required.
            Assert.Equal("", Rules(i => { i.DueDate = ""; i.PaymentTermsNote = ""; i.PayableAmount = "0.00"; i.RoundingAmount = "-318.90"; }));
        }

        [Fact]
        public void MandatoryRules_NameTheMissingTermsAndLines()
        {
            // A blank invoice trips each mandatory-field rule once; only the closing BR-DE-2 is a
            // warning.
            List<ValidationIssue> loIssues = InvoiceValidator.Validate(new Invoice());
            Assert.Equal("BR-01 BR-02 BR-03 BR-04 BR-05 BR-06 BR-07 BR-09 BR-11 BR-16 BR-DE-15 BR-DE-2", string.Join(" ", loIssues.Select(i => i.RuleId)));
            Assert.Equal(ValidationSeverity.Warning, loIssues.Last().Severity);

            Invoice loInv = Good();
            // The added line is the third, so its messages start with its 1-based position, and it
            // breaks the six line rules.
            loInv.Lines.Add(new InvoiceLineItem());
            loIssues = InvoiceValidator.Validate(loInv);
            Assert.Equal("BR-21 BR-22 BR-23 BR-24 BR-25 BR-26", string.Join(" ", loIssues.Select(i => i.RuleId)));
            Assert.StartsWith("Position 3: ", loIssues[0].Message);
        }
    }
}
