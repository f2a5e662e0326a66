/*
 * Loads an XML file, recognizes it by root element name and namespace as UBL (Invoice or
 * CreditNote) or CII, and fills an Invoice through the matching reader. ReadUbl and ReadCii each
 * pull header fields, parties, allowances and charges, the tax breakdown and the lines with
 * prefixed XPath, relative to the root or to a section node. Both readers end in the shared
 * helpers AllowanceCharge, Property, Text and JoinedText. Text turns a missing context node or a
 * missing match into "", so the readers can pass nodes that may be null without checking them. The
 * namespace manager built in ParseFile must bind every prefix the paths use.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace XReViewer
{
    /// <summary>
    /// Reads a UBL 2.1 Invoice or CreditNote or a CII CrossIndustryInvoice into the model, mapped
    /// by EN 16931 business term. Values stay the strings of the XML; what is absent stays "".
    /// </summary>
    public static class InvoiceParser
    {
        /// <summary>
        /// FormatOf compares the root namespace to these strings exactly, so any other namespace
        /// makes the file Unknown.
        /// </summary>
        private const string NS_UBL_INVOICE = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        private const string NS_UBL_CREDITNOTE = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";
        /// <summary>
        /// cac and cbc are UBL aggregate and basic elements, and rsm, ram and udt are the CII ones.
        /// ParseFile binds all five whatever the format.
        /// </summary>
        private const string NS_CAC = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        private const string NS_CBC = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        private const string NS_RSM = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        private const string NS_RAM = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        private const string NS_UDT = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";

        /// <summary>
        /// Tells a recognized invoice from other well-formed XML without reading its content. The
        /// document must already be loaded.
        /// </summary>
        public static bool IsRecognizedInvoiceXml(XmlDocument oDoc)
        {
            return FormatOf(oDoc) != InvoiceSourceFormat.Unknown;
        }

        /// <summary>
        /// Only the root element is inspected, and both its local name and its namespace must
        /// match. An Invoice root in the CreditNote namespace is Unknown.
        /// </summary>
        private static InvoiceSourceFormat FormatOf(XmlDocument oDoc)
        {
            XmlElement oRoot = oDoc.DocumentElement;
            // DocumentElement is null for a document without a root element, such as an empty
            // XmlDocument.
            if (oRoot == null) return InvoiceSourceFormat.Unknown;
            if ((oRoot.LocalName == "Invoice" && oRoot.NamespaceURI == NS_UBL_INVOICE)
                || (oRoot.LocalName == "CreditNote" && oRoot.NamespaceURI == NS_UBL_CREDITNOTE))
                return InvoiceSourceFormat.UBL;
            if (oRoot.LocalName == "CrossIndustryInvoice" && oRoot.NamespaceURI == NS_RSM)
                return InvoiceSourceFormat.CII;
            return InvoiceSourceFormat.Unknown;
        }

        /// <summary>
        /// Returns null when the file is well-formed XML but no recognized invoice. A file that
        /// cannot be read or parsed throws.
        /// </summary>
        public static Invoice ParseFile(string cPath)
        {
            XmlDocument loDoc = new XmlDocument();
            // Invoices may come out of untrusted PDFs: no external entity or DTD is fetched.
            loDoc.XmlResolver = null;
            // Load throws on a missing or unreadable file and on malformed XML, and those
            // exceptions reach the caller unchanged.
            loDoc.Load(cPath);
            InvoiceSourceFormat eFormat = FormatOf(loDoc);
            // Well-formed XML that is no invoice stops here, before any model is built.
            if (eFormat == InvoiceSourceFormat.Unknown) return null;

            // The manager uses the document's NameTable. Its prefixes need only match those in the
            // XPath strings below, not the prefixes used inside the file.
            XmlNamespaceManager loNs = new XmlNamespaceManager(loDoc.NameTable);
            loNs.AddNamespace("cac", NS_CAC);
            loNs.AddNamespace("cbc", NS_CBC);
            loNs.AddNamespace("rsm", NS_RSM);
            loNs.AddNamespace("ram", NS_RAM);
            loNs.AddNamespace("udt", NS_UDT);

            Invoice loInv = new Invoice();
            loInv.SourceFormat = eFormat;
            if (eFormat == InvoiceSourceFormat.UBL)
                ReadUbl(loInv, loDoc.DocumentElement, loNs);
            else
                ReadCii(loInv, loDoc.DocumentElement, loNs);
            // ShipTo counts as present when any of name, street, city, postal code or country is
            // non-empty, and concatenating the five strings tests all of them at once. Contact and
            // id fields do not count.
            loInv.HasShipTo = !string.IsNullOrEmpty(loInv.ShipTo.CompanyName + loInv.ShipTo.StreetLine
                + loInv.ShipTo.City + loInv.ShipTo.PostalCode + loInv.ShipTo.CountryCode);
            return loInv;
        }

        // ---------------------------------------------------------------- UBL

        private static void ReadUbl(Invoice oInv, XmlElement oRoot, XmlNamespaceManager oNs)
        {
            // Paths are relative to the root, so only header-level elements match; the same names
            // under a line are not reached.
            oInv.InvoiceNumber = Text(oRoot, "cbc:ID", oNs);
            oInv.IssueDate = Text(oRoot, "cbc:IssueDate", oNs);
            // The union matches whichever type-code element the document has. If both are present,
            // the first in document order wins.
            oInv.TypeCode = Text(oRoot, "cbc:InvoiceTypeCode|cbc:CreditNoteTypeCode", oNs);
            oInv.Currency = Text(oRoot, "cbc:DocumentCurrencyCode", oNs);
            // A union returns the first match in document order, not the first alternative.
            // Whichever of the two due-date elements comes first in the file is used.
            oInv.DueDate = Text(oRoot, "cbc:DueDate|cac:PaymentMeans/cbc:PaymentDueDate", oNs);
            oInv.BuyerReference = Text(oRoot, "cbc:BuyerReference", oNs);
            oInv.OrderReferenceNote = Text(oRoot, "cac:OrderReference/cbc:ID", oNs);
            oInv.OrderId = Text(oRoot, "cac:OrderReference/cbc:SalesOrderID", oNs);
            oInv.PaymentTermsNote = Text(oRoot, "cac:PaymentTerms/cbc:Note", oNs);
            // Every top-level cbc:Note is kept, joined by line breaks, while the other header
            // fields take only their first match.
            oInv.Note = JoinedText(oRoot, "cbc:Note", oNs);
            oInv.ProcessId = Text(oRoot, "cbc:ProfileID", oNs);
            oInv.SpecificationId = Text(oRoot, "cbc:CustomizationID", oNs);
            oInv.DeliveryDate = Text(oRoot, "cac:Delivery/cbc:ActualDeliveryDate", oNs);
            // Only the first cac:PaymentMeans is read: code, payment id and account details of any
            // further one are ignored.
            oInv.PaymentMeansCode = Text(oRoot, "cac:PaymentMeans/cbc:PaymentMeansCode", oNs);
            oInv.PaymentId = Text(oRoot, "cac:PaymentMeans/cbc:PaymentID", oNs);
            oInv.Iban = Text(oRoot, "cac:PaymentMeans/cac:PayeeFinancialAccount/cbc:ID", oNs);
            oInv.AccountName = Text(oRoot, "cac:PaymentMeans/cac:PayeeFinancialAccount/cbc:Name", oNs);
            oInv.Bic = Text(oRoot, "cac:PaymentMeans/cac:PayeeFinancialAccount/cac:FinancialInstitutionBranch/cbc:ID", oNs);
            oInv.LineTotalAmount = Text(oRoot, "cac:LegalMonetaryTotal/cbc:LineExtensionAmount", oNs);
            oInv.TaxExclusiveAmount = Text(oRoot, "cac:LegalMonetaryTotal/cbc:TaxExclusiveAmount", oNs);
            // The tax total comes from the first cac:TaxTotal, while the breakdown below collects
            // subtotals from all of them.
            oInv.TaxAmount = Text(oRoot, "cac:TaxTotal/cbc:TaxAmount", oNs);
            oInv.TaxInclusiveAmount = Text(oRoot, "cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount", oNs);
            oInv.PrepaidAmount = Text(oRoot, "cac:LegalMonetaryTotal/cbc:PrepaidAmount", oNs);
            oInv.RoundingAmount = Text(oRoot, "cac:LegalMonetaryTotal/cbc:PayableRoundingAmount", oNs);
            oInv.PayableAmount = Text(oRoot, "cac:LegalMonetaryTotal/cbc:PayableAmount", oNs);

            // SelectSingleNode returns null for an absent party, and UblParty then yields a party
            // of empty strings.
            oInv.Seller = UblParty(oRoot.SelectSingleNode("cac:AccountingSupplierParty/cac:Party", oNs), oNs);
            oInv.Buyer = UblParty(oRoot.SelectSingleNode("cac:AccountingCustomerParty/cac:Party", oNs), oNs);
            // The UBL ship-to party is built from the delivery party name and the delivery
            // location address only. Its contact and id fields are not set here.
            oInv.ShipTo = new PartyInfo();
            oInv.ShipTo.CompanyName = Text(oRoot, "cac:Delivery/cac:DeliveryParty/cac:PartyName/cbc:Name", oNs);
            UblAddress(oInv.ShipTo, oRoot.SelectSingleNode("cac:Delivery/cac:DeliveryLocation/cac:Address", oNs), oNs);

            // Only direct cac:AllowanceCharge children of the root are read here; the allowances
            // and charges of each line are read in the line loop.
            oInv.AllowanceCharges = UblAllowanceCharges(oRoot, oNs);
            // Yields one row per cac:TaxSubtotal under any cac:TaxTotal, in document order.
            foreach (XmlNode loSub in oRoot.SelectNodes("cac:TaxTotal/cac:TaxSubtotal", oNs))
            {
                TaxBreakdownRow loTax = new TaxBreakdownRow();
                loTax.BasisAmount = Text(loSub, "cbc:TaxableAmount", oNs);
                loTax.TaxAmount = Text(loSub, "cbc:TaxAmount", oNs);
                loTax.CategoryCode = Text(loSub, "cac:TaxCategory/cbc:ID", oNs);
                loTax.RatePercent = Text(loSub, "cac:TaxCategory/cbc:Percent", oNs);
                loTax.ExemptionReason = Text(loSub, "cac:TaxCategory/cbc:TaxExemptionReason", oNs);
                oInv.TaxBreakdown.Add(loTax);
            }

            // Both line kinds are read in document order, so invoices and credit notes fill the
            // same Lines list.
            foreach (XmlNode loNode in oRoot.SelectNodes("cac:InvoiceLine|cac:CreditNoteLine", oNs))
            {
                InvoiceLineItem loLine = new InvoiceLineItem();
                loLine.LineId = Text(loNode, "cbc:ID", oNs);
                loLine.LineNote = Text(loNode, "cbc:Note", oNs);
                loLine.BilledQuantity = Text(loNode, "cbc:InvoicedQuantity|cbc:CreditedQuantity", oNs);
                // An attribute step selects the attribute node, whose InnerText is its value:
                // unitCode="HUR" gives "HUR".
                loLine.BilledUnitCode = Text(loNode, "cbc:InvoicedQuantity/@unitCode|cbc:CreditedQuantity/@unitCode", oNs);
                loLine.LineTotalAmount = Text(loNode, "cbc:LineExtensionAmount", oNs);
                loLine.UnitPriceAmount = Text(loNode, "cac:Price/cbc:PriceAmount", oNs);
                // The base quantity stays "" when absent; nothing here defaults it to one.
                loLine.BaseQuantity = Text(loNode, "cac:Price/cbc:BaseQuantity", oNs);
                loLine.BaseUnitCode = Text(loNode, "cac:Price/cbc:BaseQuantity/@unitCode", oNs);
                loLine.TaxCategoryCode = Text(loNode, "cac:Item/cac:ClassifiedTaxCategory/cbc:ID", oNs);
                loLine.TaxPercent = Text(loNode, "cac:Item/cac:ClassifiedTaxCategory/cbc:Percent", oNs);
                loLine.ItemName = Text(loNode, "cac:Item/cbc:Name", oNs);
                loLine.ItemDescription = Text(loNode, "cac:Item/cbc:Description", oNs);
                loLine.ItemNumber = Text(loNode, "cac:Item/cac:SellersItemIdentification/cbc:ID", oNs);
                loLine.CommodityCode = Text(loNode, "cac:Item/cac:CommodityClassification/cbc:ItemClassificationCode", oNs);
                loLine.CommodityListId = Text(loNode, "cac:Item/cac:CommodityClassification/cbc:ItemClassificationCode/@listID", oNs);
                loLine.OriginCountryCode = Text(loNode, "cac:Item/cac:OriginCountry/cbc:IdentificationCode", oNs);
                // Each additional item property becomes a name/value pair in document order, and
                // duplicates are kept.
                foreach (XmlNode loProp in loNode.SelectNodes("cac:Item/cac:AdditionalItemProperty", oNs))
                    loLine.Properties.Add(Property(Text(loProp, "cbc:Name", oNs), Text(loProp, "cbc:Value", oNs)));
                // The line node is the parent, so only the line's own allowances and charges are
                // read, not those under cac:Price.
                loLine.AllowanceCharges = UblAllowanceCharges(loNode, oNs);
                oInv.Lines.Add(loLine);
            }
        }

        /// <summary>
        /// oParty may be null. Every Text call then returns "", and the result is an empty party
        /// rather than null.
        /// </summary>
        private static PartyInfo UblParty(XmlNode oParty, XmlNamespaceManager oNs)
        {
            PartyInfo loParty = new PartyInfo();
            loParty.CompanyName = Text(oParty, "cac:PartyLegalEntity/cbc:RegistrationName", oNs);
            loParty.TradeName = Text(oParty, "cac:PartyName/cbc:Name", oNs);
            loParty.CustomerId = Text(oParty, "cac:PartyIdentification/cbc:ID", oNs);
            loParty.RegistrationId = Text(oParty, "cac:PartyLegalEntity/cbc:CompanyID", oNs);
            // Only a tax scheme whose ID is exactly VAT supplies the VAT id. A registration under
            // any other scheme leaves VatId empty.
            loParty.VatId = Text(oParty, "cac:PartyTaxScheme[cac:TaxScheme/cbc:ID='VAT']/cbc:CompanyID", oNs);
            loParty.LegalInfo = Text(oParty, "cac:PartyLegalEntity/cbc:CompanyLegalForm", oNs);
            loParty.EndpointId = Text(oParty, "cbc:EndpointID", oNs);
            loParty.EndpointScheme = Text(oParty, "cbc:EndpointID/@schemeID", oNs);
            loParty.ContactName = Text(oParty, "cac:Contact/cbc:Name", oNs);
            loParty.ContactPhone = Text(oParty, "cac:Contact/cbc:Telephone", oNs);
            loParty.ContactEmail = Text(oParty, "cac:Contact/cbc:ElectronicMail", oNs);
            // This null test is needed because SelectSingleNode is called on oParty directly here,
            // unlike in the Text calls.
            UblAddress(loParty, oParty == null ? null : oParty.SelectSingleNode("cac:PostalAddress", oNs), oNs);
            return loParty;
        }

        /// <summary>
        /// Fills the address fields of an existing PartyInfo in place. A null oAddress sets all
        /// four to "".
        /// </summary>
        private static void UblAddress(PartyInfo oParty, XmlNode oAddress, XmlNamespaceManager oNs)
        {
            // Only the first cbc:StreetName is taken.
            oParty.StreetLine = Text(oAddress, "cbc:StreetName", oNs);
            oParty.City = Text(oAddress, "cbc:CityName", oNs);
            oParty.PostalCode = Text(oAddress, "cbc:PostalZone", oNs);
            oParty.CountryCode = Text(oAddress, "cac:Country/cbc:IdentificationCode", oNs);
        }

        /// <summary>
        /// oParent is not tested for null; both callers pass a node that exists.
        /// </summary>
        private static List<AllowanceChargeItem> UblAllowanceCharges(XmlNode oParent, XmlNamespaceManager oNs)
        {
            List<AllowanceChargeItem> loList = new List<AllowanceChargeItem>();
            foreach (XmlNode loNode in oParent.SelectNodes("cac:AllowanceCharge", oNs))
            {
                // Text supplies "" for any missing child, so AllowanceCharge always receives six
                // strings.
                loList.Add(AllowanceCharge(Text(loNode, "cbc:ChargeIndicator", oNs),
                    Text(loNode, "cbc:Amount", oNs),
                    Text(loNode, "cbc:BaseAmount", oNs),
                    Text(loNode, "cbc:MultiplierFactorNumeric", oNs),
                    Text(loNode, "cbc:AllowanceChargeReason", oNs),
                    Text(loNode, "cbc:AllowanceChargeReasonCode", oNs)));
            }
            return loList;
        }

        // ---------------------------------------------------------------- CII

        private static void ReadCii(Invoice oInv, XmlElement oRoot, XmlNamespaceManager oNs)
        {
            // The section nodes are looked up once and may be null. The Text calls accept null,
            // and each direct SelectSingleNode or SelectNodes call on them below is guarded by a
            // null test.
            XmlNode loDoc = oRoot.SelectSingleNode("rsm:ExchangedDocument", oNs);
            XmlNode loAgreement = oRoot.SelectSingleNode("rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement", oNs);
            XmlNode loDelivery = oRoot.SelectSingleNode("rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeDelivery", oNs);
            XmlNode loSettlement = oRoot.SelectSingleNode("rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement", oNs);

            oInv.ProcessId = Text(oRoot, "rsm:ExchangedDocumentContext/ram:BusinessProcessSpecifiedDocumentContextParameter/ram:ID", oNs);
            oInv.SpecificationId = Text(oRoot, "rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID", oNs);
            oInv.InvoiceNumber = Text(loDoc, "ram:ID", oNs);
            oInv.TypeCode = Text(loDoc, "ram:TypeCode", oNs);
            // Dates stay the raw DateTimeString text; its format attribute is not read.
            oInv.IssueDate = Text(loDoc, "ram:IssueDateTime/udt:DateTimeString", oNs);
            oInv.Note = JoinedText(loDoc, "ram:IncludedNote/ram:Content", oNs);
            oInv.BuyerReference = Text(loAgreement, "ram:BuyerReference", oNs);
            // The buyer's order number goes to OrderReferenceNote and the seller's to OrderId, the
            // same fields UBL fills from OrderReference ID and SalesOrderID.
            oInv.OrderReferenceNote = Text(loAgreement, "ram:BuyerOrderReferencedDocument/ram:IssuerAssignedID", oNs);
            oInv.OrderId = Text(loAgreement, "ram:SellerOrderReferencedDocument/ram:IssuerAssignedID", oNs);
            oInv.DeliveryDate = Text(loDelivery, "ram:ActualDeliverySupplyChainEvent/ram:OccurrenceDateTime/udt:DateTimeString", oNs);
            oInv.Currency = Text(loSettlement, "ram:InvoiceCurrencyCode", oNs);
            oInv.PaymentId = Text(loSettlement, "ram:PaymentReference", oNs);
            // As in UBL, only the first payment means supplies code, IBAN, account name and BIC.
            oInv.PaymentMeansCode = Text(loSettlement, "ram:SpecifiedTradeSettlementPaymentMeans/ram:TypeCode", oNs);
            oInv.Iban = Text(loSettlement, "ram:SpecifiedTradeSettlementPaymentMeans/ram:PayeePartyCreditorFinancialAccount/ram:IBANID", oNs);
            oInv.AccountName = Text(loSettlement, "ram:SpecifiedTradeSettlementPaymentMeans/ram:PayeePartyCreditorFinancialAccount/ram:AccountName", oNs);
            oInv.Bic = Text(loSettlement, "ram:SpecifiedTradeSettlementPaymentMeans/ram:PayeeSpecifiedCreditorFinancialInstitution/ram:BICID", oNs);
            oInv.PaymentTermsNote = Text(loSettlement, "ram:SpecifiedTradePaymentTerms/ram:Description", oNs);
            oInv.DueDate = Text(loSettlement, "ram:SpecifiedTradePaymentTerms/ram:DueDateDateTime/udt:DateTimeString", oNs);
            // The summation node is fetched once so that the seven totals below all read from it.
            XmlNode loSum = loSettlement == null ? null : loSettlement.SelectSingleNode("ram:SpecifiedTradeSettlementHeaderMonetarySummation", oNs);
            oInv.LineTotalAmount = Text(loSum, "ram:LineTotalAmount", oNs);
            oInv.TaxExclusiveAmount = Text(loSum, "ram:TaxBasisTotalAmount", oNs);
            oInv.TaxAmount = Text(loSum, "ram:TaxTotalAmount", oNs);
            // GrandTotalAmount fills TaxInclusiveAmount, which the validator checks against basis
            // plus tax.
            oInv.TaxInclusiveAmount = Text(loSum, "ram:GrandTotalAmount", oNs);
            oInv.PrepaidAmount = Text(loSum, "ram:TotalPrepaidAmount", oNs);
            oInv.RoundingAmount = Text(loSum, "ram:RoundingAmount", oNs);
            oInv.PayableAmount = Text(loSum, "ram:DuePayableAmount", oNs);

            oInv.Seller = CiiParty(loAgreement == null ? null : loAgreement.SelectSingleNode("ram:SellerTradeParty", oNs), oNs);
            oInv.Buyer = CiiParty(loAgreement == null ? null : loAgreement.SelectSingleNode("ram:BuyerTradeParty", oNs), oNs);
            // Unlike UBL, the CII ship-to party is read with the full party reader, so all its
            // fields can be filled.
            oInv.ShipTo = CiiParty(loDelivery == null ? null : loDelivery.SelectSingleNode("ram:ShipToTradeParty", oNs), oNs);

            // Document-level allowances and charges sit directly under the header settlement. A
            // null settlement gives an empty list.
            oInv.AllowanceCharges = CiiAllowanceCharges(loSettlement, oNs);
            if (loSettlement != null)
            {
                foreach (XmlNode loTaxNode in loSettlement.SelectNodes("ram:ApplicableTradeTax", oNs))
                {
                    TaxBreakdownRow loTax = new TaxBreakdownRow();
                    loTax.BasisAmount = Text(loTaxNode, "ram:BasisAmount", oNs);
                    loTax.TaxAmount = Text(loTaxNode, "ram:CalculatedAmount", oNs);
                    loTax.CategoryCode = Text(loTaxNode, "ram:CategoryCode", oNs);
                    loTax.RatePercent = Text(loTaxNode, "ram:RateApplicablePercent", oNs);
                    loTax.ExemptionReason = Text(loTaxNode, "ram:ExemptionReason", oNs);
                    oInv.TaxBreakdown.Add(loTax);
                }
            }

            // Lines are selected from the root, not from a section node, so they are found even
            // when the header sections are missing.
            foreach (XmlNode loNode in oRoot.SelectNodes("rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem", oNs))
            {
                InvoiceLineItem loLine = new InvoiceLineItem();
                // This node is kept because the line total, tax and allowance paths all start from
                // it. It may be null, which Text and CiiAllowanceCharges both accept.
                XmlNode loLineSettlement = loNode.SelectSingleNode("ram:SpecifiedLineTradeSettlement", oNs);
                loLine.LineId = Text(loNode, "ram:AssociatedDocumentLineDocument/ram:LineID", oNs);
                loLine.LineNote = Text(loNode, "ram:AssociatedDocumentLineDocument/ram:IncludedNote/ram:Content", oNs);
                loLine.BilledQuantity = Text(loNode, "ram:SpecifiedLineTradeDelivery/ram:BilledQuantity", oNs);
                loLine.BilledUnitCode = Text(loNode, "ram:SpecifiedLineTradeDelivery/ram:BilledQuantity/@unitCode", oNs);
                loLine.LineTotalAmount = Text(loLineSettlement, "ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount", oNs);
                // The net price's ChargeAmount becomes the unit price; no gross price is read.
                loLine.UnitPriceAmount = Text(loNode, "ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:ChargeAmount", oNs);
                loLine.BaseQuantity = Text(loNode, "ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:BasisQuantity", oNs);
                loLine.BaseUnitCode = Text(loNode, "ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:BasisQuantity/@unitCode", oNs);
                // Only the first ApplicableTradeTax of the line supplies category and rate.
                loLine.TaxCategoryCode = Text(loLineSettlement, "ram:ApplicableTradeTax/ram:CategoryCode", oNs);
                loLine.TaxPercent = Text(loLineSettlement, "ram:ApplicableTradeTax/ram:RateApplicablePercent", oNs);
                loLine.ItemName = Text(loNode, "ram:SpecifiedTradeProduct/ram:Name", oNs);
                loLine.ItemDescription = Text(loNode, "ram:SpecifiedTradeProduct/ram:Description", oNs);
                loLine.ItemNumber = Text(loNode, "ram:SpecifiedTradeProduct/ram:SellerAssignedID", oNs);
                loLine.CommodityCode = Text(loNode, "ram:SpecifiedTradeProduct/ram:DesignatedProductClassification/ram:ClassCode", oNs);
                loLine.CommodityListId = Text(loNode, "ram:SpecifiedTradeProduct/ram:DesignatedProductClassification/ram:ClassCode/@listID", oNs);
                loLine.OriginCountryCode = Text(loNode, "ram:SpecifiedTradeProduct/ram:OriginTradeCountry/ram:ID", oNs);
                // The characteristic's description becomes the property name.
                foreach (XmlNode loProp in loNode.SelectNodes("ram:SpecifiedTradeProduct/ram:ApplicableProductCharacteristic", oNs))
                    loLine.Properties.Add(Property(Text(loProp, "ram:Description", oNs), Text(loProp, "ram:Value", oNs)));
                loLine.AllowanceCharges = CiiAllowanceCharges(loLineSettlement, oNs);
                oInv.Lines.Add(loLine);
            }
        }

        /// <summary>
        /// Null handling is the same as in UblParty: a null node gives a party of empty strings.
        /// Here ram:Name is the company name and the legal organization's trading name is the trade
        /// name.
        /// </summary>
        private static PartyInfo CiiParty(XmlNode oParty, XmlNamespaceManager oNs)
        {
            PartyInfo loParty = new PartyInfo();
            loParty.CompanyName = Text(oParty, "ram:Name", oNs);
            loParty.TradeName = Text(oParty, "ram:SpecifiedLegalOrganization/ram:TradingBusinessName", oNs);
            loParty.CustomerId = Text(oParty, "ram:ID", oNs);
            loParty.RegistrationId = Text(oParty, "ram:SpecifiedLegalOrganization/ram:ID", oNs);
            // The VAT id is the tax registration whose schemeID is exactly VA; a registration
            // under any other scheme is skipped.
            loParty.VatId = Text(oParty, "ram:SpecifiedTaxRegistration/ram:ID[@schemeID='VA']", oNs);
            loParty.LegalInfo = Text(oParty, "ram:Description", oNs);
            loParty.EndpointId = Text(oParty, "ram:URIUniversalCommunication/ram:URIID", oNs);
            loParty.EndpointScheme = Text(oParty, "ram:URIUniversalCommunication/ram:URIID/@schemeID", oNs);
            // Only LineOne supplies the street.
            loParty.StreetLine = Text(oParty, "ram:PostalTradeAddress/ram:LineOne", oNs);
            loParty.City = Text(oParty, "ram:PostalTradeAddress/ram:CityName", oNs);
            loParty.PostalCode = Text(oParty, "ram:PostalTradeAddress/ram:PostcodeCode", oNs);
            loParty.CountryCode = Text(oParty, "ram:PostalTradeAddress/ram:CountryID", oNs);
            loParty.ContactName = Text(oParty, "ram:DefinedTradeContact/ram:PersonName", oNs);
            loParty.ContactPhone = Text(oParty, "ram:DefinedTradeContact/ram:TelephoneUniversalCommunication/ram:CompleteNumber", oNs);
            loParty.ContactEmail = Text(oParty, "ram:DefinedTradeContact/ram:EmailURIUniversalCommunication/ram:URIID", oNs);
            return loParty;
        }

        private static List<AllowanceChargeItem> CiiAllowanceCharges(XmlNode oParent, XmlNamespaceManager oNs)
        {
            List<AllowanceChargeItem> loList = new List<AllowanceChargeItem>();
            // An empty list, never null, comes back for an absent parent, so callers can always
            // iterate.
            if (oParent == null) return loList;
            foreach (XmlNode loNode in oParent.SelectNodes("ram:SpecifiedTradeAllowanceCharge", oNs))
            {
                // The charge indicator sits one level deeper in udt:Indicator, unlike UBL's plain
                // cbc:ChargeIndicator.
                loList.Add(AllowanceCharge(Text(loNode, "ram:ChargeIndicator/udt:Indicator", oNs),
                    Text(loNode, "ram:ActualAmount", oNs),
                    Text(loNode, "ram:BasisAmount", oNs),
                    Text(loNode, "ram:CalculationPercent", oNs),
                    Text(loNode, "ram:Reason", oNs),
                    Text(loNode, "ram:ReasonCode", oNs)));
            }
            return loList;
        }

        // ---------------------------------------------------------------- helpers

        private static AllowanceChargeItem AllowanceCharge(string cIndicator, string cAmount, string cBase, string cPercent, string cReason, string cReasonCode)
        {
            AllowanceChargeItem loItem = new AllowanceChargeItem();
            // Only the text true, in any letter case, marks a charge. Any other text, including ""
            // from a missing indicator, makes an allowance. cIndicator is never null because both
            // callers get it from Text.
            loItem.IsCharge = cIndicator.ToLowerInvariant() == "true";
            loItem.Amount = cAmount;
            loItem.BaseAmount = cBase;
            loItem.Percent = cPercent;
            loItem.Reason = cReason;
            loItem.ReasonCode = cReasonCode;
            return loItem;
        }

        private static NameValue Property(string cName, string cValue)
        {
            NameValue loProp = new NameValue();
            loProp.Name = cName;
            loProp.Value = cValue;
            return loProp;
        }

        /// <summary>
        /// The trimmed text of the first node the path selects, or "" when there is none.
        /// </summary>
        private static string Text(XmlNode oContext, string cXPath, XmlNamespaceManager oNs)
        {
            // A null context, such as an absent section node, gives "" instead of throwing.
            if (oContext == null) return "";
            XmlNode loNode = oContext.SelectSingleNode(cXPath, oNs);
            // InnerText joins all descendant text, so an element with children yields their
            // combined text.
            return loNode == null ? "" : loNode.InnerText.Trim();
        }

        /// <summary>
        /// Every node the path selects, joined by line breaks.
        /// </summary>
        private static string JoinedText(XmlNode oContext, string cXPath, XmlNamespaceManager oNs)
        {
            List<string> loParts = new List<string>();
            if (oContext != null)
            {
                // Each match is trimmed but empty ones are kept, so an empty note still adds a
                // line break. No match at all gives "".
                foreach (XmlNode loNode in oContext.SelectNodes(cXPath, oNs))
                    loParts.Add(loNode.InnerText.Trim());
            }
            // Environment.NewLine depends on the platform, so the separator is CR LF on Windows.
            return string.Join(Environment.NewLine, loParts.ToArray());
        }
    }
}
