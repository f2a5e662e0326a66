/*
 * Holds the data types shared by parsing, validation, layout and painting: an Invoice with its
 * parties, lines, allowances and tax rows, all kept as raw strings; the Row list that a layout is
 * made of; page geometry and drawing colors; and the result types of local and online validation.
 * The text properties of Invoice and AllowanceChargeItem work out their display text on every
 * read, by handing the stored code to CodeLists, so changing a code changes the text at once.
 * Nothing here parses or checks values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace XReViewer
{
    /// <summary>
    /// One entry of the flat layout list that InvoiceLayoutBuilder produces and DocumentPainter
    /// measures and draws. Which members matter depends on Kind.
    /// </summary>
    public class Row
    {
        /// <summary>
        /// Kind decides how the row is read: a FieldRow shows Label and Value as one pair, a
        /// ValidationStatus row carries its banner text in Caption and its level in IssueSeverity,
        /// and Cells holds table cells when set.
        /// </summary>
        public RowKind Kind { get; set; }
        public string Caption { get; set; }
        public string Label { get; set; }
        public string Value { get; set; }
        public List<string> Cells { get; set; }
        public float GapSize { get; set; }
        // 0 none, 1 hint, 2 error.
        public int IssueSeverity { get; set; }
    }

    /// <summary>
    /// One A4 portrait page in hundredths of an inch, the unit a PrintDocument draws in. The
    /// header band starts at MarginTop, the footer band ends at PageHeight - MarginBottom, and the
    /// content area is what is left between them.
    /// </summary>
    public class PageMetrics
    {
        public float PageWidth { get; set; }
        public float PageHeight { get; set; }
        public float MarginLeft { get; set; }
        public float MarginTop { get; set; }
        public float MarginRight { get; set; }
        public float MarginBottom { get; set; }
        public float HeaderHeight { get; set; }
        public float FooterHeight { get; set; }

        /// <summary>
        /// 827 by 1169 hundredths is 8.27 by 11.69 inches. The derived properties below are
        /// computed on each read, so changing a margin or band moves them at once.
        /// </summary>
        public PageMetrics()
        {
            PageWidth = 827f;
            PageHeight = 1169f;
            MarginLeft = 60f;
            MarginTop = 45f;
            MarginRight = 60f;
            MarginBottom = 40f;
            HeaderHeight = 45f;
            FooterHeight = 25f;
        }

        public float ContentTop
        {
            // The header band sits right below the top margin, so content starts where it ends: 45
            // + 45 = 90 with the defaults.
            get { return MarginTop + HeaderHeight; }
        }

        public float ContentWidth
        {
            // With the defaults 827 - 60 - 60 = 707.
            get { return PageWidth - MarginLeft - MarginRight; }
        }

        public float ContentHeight
        {
            // Both bands and both margins are taken off: 1169 - 45 - 45 - 25 - 40 = 1014 by
            // default. The result is not clamped, so oversized bands give zero or less.
            get { return PageHeight - MarginTop - HeaderHeight - FooterHeight - MarginBottom; }
        }
    }

    /// <summary>
    /// Font and colors used when drawing. They are public static fields, not constants, so a change
    /// is seen by every later draw in the process. Every color has full alpha and is opaque.
    /// </summary>
    public static class Theme
    {
        public static string FontFamilyName = "Arial";
        public static Color ColorBrand = Color.FromArgb(255, 0, 84, 147);
        public static Color ColorText = Color.FromArgb(255, 33, 33, 33);
        public static Color ColorMuted = Color.FromArgb(255, 110, 110, 110);
        public static Color ColorFieldBack = Color.FromArgb(255, 243, 246, 250);
        public static Color ColorTableHead = Color.FromArgb(255, 226, 233, 242);
        public static Color ColorLine = Color.FromArgb(255, 190, 198, 210);
    }

    /// <summary>
    /// The invoice as read from UBL or CII. Amounts, quantities, percents and dates stay the
    /// strings found in the XML; CodeLists formats them. Lists are never null.
    /// </summary>
    public class Invoice
    {
        /// <summary>
        /// Records whether UBL or CII was read; the viewer tests expect a page text ending in
        /// "(UBL)." or "(CII).".
        /// </summary>
        public InvoiceSourceFormat SourceFormat { get; set; }
        public string InvoiceNumber { get; set; }
        public string IssueDate { get; set; }
        public string TypeCode { get; set; }
        public string Currency { get; set; }
        public string DueDate { get; set; }
        public string BuyerReference { get; set; }
        public string OrderReferenceNote { get; set; }
        public string OrderId { get; set; }
        public string PaymentTermsNote { get; set; }
        public string Note { get; set; }
        public string ProcessId { get; set; }
        public string SpecificationId { get; set; }
        public string DeliveryDate { get; set; }
        public string PaymentMeansCode { get; set; }
        public string PaymentId { get; set; }
        public string Iban { get; set; }
        public string AccountName { get; set; }
        public string Bic { get; set; }
        /// <summary>
        /// Document totals, kept apart from the per-line totals so the sum rules can compare them.
        /// In the sample invoices: 320 line sum, 310 net, 58.90 tax, 368.90 gross, 50 prepaid, 0.10
        /// rounding and 319 payable.
        /// </summary>
        public string LineTotalAmount { get; set; }
        public string TaxExclusiveAmount { get; set; }
        public string TaxAmount { get; set; }
        public string TaxInclusiveAmount { get; set; }
        public string PrepaidAmount { get; set; }
        public string RoundingAmount { get; set; }
        public string PayableAmount { get; set; }
        /// <summary>
        /// Parties start as empty objects, so code can write Buyer.CompanyName without creating the
        /// party first. ShipTo exists even when the XML has no delivery party; HasShipTo tells the
        /// two cases apart.
        /// </summary>
        public PartyInfo Seller { get; set; } = new PartyInfo();
        public PartyInfo Buyer { get; set; } = new PartyInfo();
        public PartyInfo ShipTo { get; set; } = new PartyInfo();
        public bool HasShipTo { get; set; }
        public List<InvoiceLineItem> Lines { get; set; } = new List<InvoiceLineItem>();
        public List<AllowanceChargeItem> AllowanceCharges { get; set; } = new List<AllowanceChargeItem>();
        public List<TaxBreakdownRow> TaxBreakdown { get; set; } = new List<TaxBreakdownRow>();

        public string TypeCodeText
        {
            // CodeLists gives the meaning followed by the code in brackets, such as
            // "Korrekturrechnung (384)".
            get { return CodeLists.TypeCodeText(TypeCode); }
        }

        public string CurrencyText
        {
            get { return CodeLists.CurrencyText(Currency); }
        }

        public string PaymentMeansText
        {
            get { return CodeLists.PaymentMeansText(PaymentMeansCode); }
        }
    }

    public class PartyInfo
    {
        public string CompanyName { get; set; }
        public string TradeName { get; set; }
        public string CustomerId { get; set; }
        public string RegistrationId { get; set; }
        public string VatId { get; set; }
        public string LegalInfo { get; set; }
        public string EndpointId { get; set; }
        public string EndpointScheme { get; set; }
        public string StreetLine { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
        public string ContactName { get; set; }
        public string ContactPhone { get; set; }
        public string ContactEmail { get; set; }
    }

    /// <summary>
    /// One invoice line. Properties holds extra name/value pairs that the layout shows as "name:
    /// value" fields, and AllowanceCharges applies to this line only, separate from the
    /// document-level list.
    /// </summary>
    public class InvoiceLineItem
    {
        public string LineId { get; set; }
        public string LineNote { get; set; }
        public string BilledQuantity { get; set; }
        public string BilledUnitCode { get; set; }
        public string LineTotalAmount { get; set; }
        public string UnitPriceAmount { get; set; }
        public string BaseQuantity { get; set; }
        public string BaseUnitCode { get; set; }
        public string TaxCategoryCode { get; set; }
        public string TaxPercent { get; set; }
        public string ItemName { get; set; }
        public string ItemDescription { get; set; }
        public string ItemNumber { get; set; }
        public string CommodityCode { get; set; }
        public string CommodityListId { get; set; }
        public string OriginCountryCode { get; set; }
        public List<NameValue> Properties { get; set; } = new List<NameValue>();
        public List<AllowanceChargeItem> AllowanceCharges { get; set; } = new List<AllowanceChargeItem>();
    }

    public class NameValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class AllowanceChargeItem
    {
        public bool IsCharge { get; set; }
        public string Amount { get; set; }
        public string BaseAmount { get; set; }
        public string Percent { get; set; }
        public string Reason { get; set; }
        public string ReasonCode { get; set; }

        public string KindText
        {
            // The German word the layout shows as the caption of an allowance or charge block.
            get { return IsCharge ? "Zuschlag" : "Rabatt"; }
        }
    }

    public class TaxBreakdownRow
    {
        public string BasisAmount { get; set; }
        public string TaxAmount { get; set; }
        public string CategoryCode { get; set; }
        public string RatePercent { get; set; }
        public string ExemptionReason { get; set; }
    }

    /// <summary>
    /// RuleId holds a rule code such as BR-07 or BR-DE-15, which the layout uses as the label of an
    /// issue row.
    /// </summary>
    public class ValidationIssue
    {
        public string RuleId { get; set; }
        public string Message { get; set; }
        public ValidationSeverity Severity { get; set; }
    }

    /// <summary>
    /// Success says whether the service call itself completed. Valid and Acceptable only carry the
    /// service's verdict when it did, and ErrorMessage explains a failed call, such as no listener
    /// on the port.
    /// </summary>
    public class OnlineRunResult
    {
        public bool Success { get; set; }
        public bool Valid { get; set; }
        public bool Acceptable { get; set; }
        public string ValidityExplanation { get; set; }
        public string AcceptabilityExplanation { get; set; }
        public string ReportHtml { get; set; }
        public string ErrorMessage { get; set; }
    }
}
