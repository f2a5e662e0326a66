/*
 * Turns a parsed Invoice into a flat, ordered list of Row records that describe a page layout:
 * titles, sections, label/value fields, five-column tables, notes, spacers and validation status.
 * Build gives a detailed view with a section per topic and per line item, while BuildCompact gives
 * a letter-style view with a letterhead, a two-column address block and a single table of
 * positions. Both call AddValidationBlock and share the helpers for totals, VAT breakdown, header
 * note and closing note, so those parts look alike in both views. Each Add helper appends to the
 * list it is given, so the order of calls is the order of the output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace XReViewer
{
    /// <summary>
    /// Every method is static and works only on the list and invoice passed in, so building rows
    /// for one invoice does not affect another.
    /// </summary>
    public static class InvoiceLayoutBuilder
    {
        /// <summary>
        /// Picks the document noun that prefixes many labels: type code "381" or "261" yields
        /// "Gutschrift", and any other value, null included, yields "Rechnung".
        /// </summary>
        public static string KindLabel(Invoice inv)
        {
            if (inv.TypeCode == "381" || inv.TypeCode == "261") return "Gutschrift";
            return "Rechnung";
        }

        /// <summary>
        /// Sections come in a fixed order: title, validation, seller, buyer, optional ship-to,
        /// general, payment, totals, VAT table, header note, one section per line item, and the
        /// closing note. Because AddField skips empty values, a section can end up with only its
        /// heading.
        /// </summary>
        public static List<Row> Build(Invoice inv)
        {
            List<Row> rows = new List<Row>();
            string typeLabel = KindLabel(inv);

            // Title
            AddMainTitle(rows, "Übersicht zur " + typeLabel + " " + inv.InvoiceNumber);

            // Validation runs right after the title, so its status sits at the top of the view;
            // InvoiceValidator is called again on every Build.
            AddValidationBlock(rows, inv);

            // Seller
            AddSection(rows, "Informationen zum Verkäufer");
            AddField(rows, "Firmenname",            inv.Seller.CompanyName);
            AddField(rows, "Verkäufername",         inv.Seller.TradeName);
            AddField(rows, "Adresszeile 1",         inv.Seller.StreetLine);
            AddField(rows, "PLZ",                   inv.Seller.PostalCode);
            AddField(rows, "Ort",                   inv.Seller.City);
            AddField(rows, "Land",                  CodeLists.CountryText(inv.Seller.CountryCode));
            AddField(rows, "USt-IdNr.",             inv.Seller.VatId);
            AddField(rows, "Registernummer",        inv.Seller.RegistrationId);
            AddField(rows, "Rechtliche Informationen", inv.Seller.LegalInfo);
            // NetAddressText returns "" when there is no endpoint id, and AddField then drops this
            // row.
            AddField(rows, "Netzwerkadresse",       NetAddressText(inv.Seller));
            AddField(rows, "Kontaktperson",         inv.Seller.ContactName);
            AddField(rows, "Telefon (Kontakt)",     inv.Seller.ContactPhone);
            AddField(rows, "E-Mail (Kontakt)",      inv.Seller.ContactEmail);

            // Buyer
            AddSection(rows, "Informationen zum Käufer");
            AddField(rows, "Kundenkennung",         inv.Buyer.CustomerId);
            AddField(rows, "Firmenname",            inv.Buyer.CompanyName);
            AddField(rows, "Käufername",            inv.Buyer.TradeName);
            AddField(rows, "Adresszeile 1",         inv.Buyer.StreetLine);
            AddField(rows, "PLZ",                   inv.Buyer.PostalCode);
            AddField(rows, "Ort",                   inv.Buyer.City);
            AddField(rows, "Land",                  CodeLists.CountryText(inv.Buyer.CountryCode));
            AddField(rows, "Netzwerkadresse",       NetAddressText(inv.Buyer));

            // Ship-To
            if (inv.HasShipTo)
            {
                // The ship-to section is added only when HasShipTo is set; otherwise no heading
                // appears at all.
                AddSection(rows, "Lieferanschrift");
                AddField(rows, "Firmenname",         inv.ShipTo.CompanyName);
                AddField(rows, "Adresszeile 1",      inv.ShipTo.StreetLine);
                AddField(rows, "PLZ",                inv.ShipTo.PostalCode);
                AddField(rows, "Ort",                inv.ShipTo.City);
                AddField(rows, "Land",               CodeLists.CountryText(inv.ShipTo.CountryCode));
            }

            // General
            AddSection(rows, "Allgemeine Angaben");
            AddField(rows, "Prozesskennung",        inv.ProcessId);
            AddField(rows, "Spezifikationskennung", inv.SpecificationId);
            // Labels are composed from the noun, e.g. "Rechnung" + "sart" gives "Rechnungsart" and
            // "Gutschrift" + "sart" gives "Gutschriftsart".
            AddField(rows, typeLabel + "sart",       inv.TypeCodeText);
            AddField(rows, typeLabel + "sdatum",     inv.IssueDate);
            AddField(rows, typeLabel + "snummer",    inv.InvoiceNumber);
            AddField(rows, typeLabel + "swährung",   inv.CurrencyText);
            AddField(rows, "Fälligkeitsdatum",      inv.DueDate);
            AddField(rows, "Lieferdatum",           inv.DeliveryDate);
            AddField(rows, "Auftragsnummer",        inv.OrderId);
            AddField(rows, "Bestellreferenz",       inv.OrderReferenceNote);
            AddField(rows, "Käuferreferenz",        inv.BuyerReference);

            // Payment
            AddSection(rows, "Zahlungsinformationen");
            AddField(rows, "Fälligkeitsdatum",      inv.DueDate);
            AddField(rows, "Zahlungsmethode",       inv.PaymentMeansText);
            AddField(rows, "Verwendungszweck",      inv.PaymentId);
            AddField(rows, "Zahlungsbedingungen",   inv.PaymentTermsNote);
            // The transfer block opens when either IBAN or account holder is present; a BIC alone
            // does not open it, and inside the block empty fields are still skipped.
            if (!string.IsNullOrEmpty(inv.Iban) || !string.IsNullOrEmpty(inv.AccountName))
            {
                AddSubTitle(rows, "Überweisung");
                AddField(rows, "Kontoinhaber",       inv.AccountName);
                AddField(rows, "IBAN",               inv.Iban);
                AddField(rows, "BIC",                inv.Bic);
            }

            // Totals & VAT breakdown
            AddSection(rows, "Gesamtbeträge");
            // AddVatBreakdownTable opens its own section, so the VAT table follows the totals
            // instead of sitting inside them.
            AddTotalsFields(rows, inv);
            AddVatBreakdownTable(rows, inv);

            // Header note
            AddHeaderNote(rows, inv, typeLabel);

            // Line items
            int posCounter = 0;
            // Lines are numbered by LineId when present, otherwise by a 1-based counter; the
            // counter is incremented before use, so a first line without an id gets "1", and it
            // counts every line, so the fallback matches the position.
            foreach (InvoiceLineItem line in inv.Lines)
            {
                posCounter++;
                AddSection(rows, typeLabel + "sposition " + FirstNonEmptyLocal(line.LineId, posCounter.ToString()));

                AddSubTitle(rows, "Artikeldetails");
                AddField(rows, "Artikelnummer",     line.ItemNumber);
                AddField(rows, "Bezeichnung",       line.ItemName);
                AddField(rows, "Beschreibung",      line.ItemDescription);
                AddField(rows, "Notiz zur Position", line.LineNote);
                AddField(rows, "Umsatzsteuercode",  CodeLists.TaxCategoryText(line.TaxCategoryCode));
                AddField(rows, "Umsatzsteuersatz",  CodeLists.FormatPercent(line.TaxPercent));
                AddField(rows, "Ursprungsland",     CodeLists.CountryText(line.OriginCountryCode));
                AddField(rows, "Warenklassifikationscode",
                    CodeLists.FormatCommodityCode(line.CommodityCode, line.CommodityListId));

                // Property labels come from the invoice data itself rather than fixed text.
                if (line.Properties.Count > 0)
                {
                    AddSubTitle(rows, "Artikeleigenschaften");
                    foreach (NameValue p in line.Properties)
                        AddField(rows, p.Name, p.Value);
                }

                AddSubTitle(rows, "Preiseinzelheiten");
                AddField(rows, "Preiseinheit je", CodeLists.FormatQuantity(line.BaseQuantity));
                AddField(rows, "Mengeneinheit",   CodeLists.UnitText(line.BaseUnitCode));
                AddField(rows, "Einzelpreis (netto)",
                    CodeLists.FormatMoney(line.UnitPriceAmount, inv.Currency));
                AddField(rows, "Artikelmenge",      CodeLists.FormatQuantity(line.BilledQuantity));
                AddField(rows, "Artikelmengeneinheit", CodeLists.UnitText(line.BilledUnitCode));
                AddField(rows, "Gesamtpreis (netto)",
                    CodeLists.FormatMoney(line.LineTotalAmount, inv.Currency));

                // Line-level allowances and charges use the same five-column layout and column
                // order as the document-level table in AddTotalsFields.
                if (line.AllowanceCharges.Count > 0)
                {
                    AddSubTitle(rows, "Rabatte / Zuschl" + Ux.AE_LO + "ge zur Position");
                    AddTableHeader(rows, "Art", "Grund", "Grundbetrag", "Prozent", "Betrag");
                    foreach (AllowanceChargeItem ac in line.AllowanceCharges)
                    {
                        AddTableRow(rows,
                            ac.KindText,
                            AllowanceChargeReasonText(ac),
                            CodeLists.FormatMoney(ac.BaseAmount, inv.Currency),
                            CodeLists.FormatPercent(ac.Percent),
                            CodeLists.FormatMoney(ac.Amount, inv.Currency));
                    }
                }
            }

            // The closing note always ends the list, after the last line item.
            AddClosingNote(rows, inv);
            return rows;
        }

        /// <summary>
        /// Letter-style layout: letterhead, validation, buyer and delivery address side by side,
        /// key references, payment, totals, VAT table, note, one position table and the closing
        /// note. Unlike Build it has no seller or buyer detail sections and no main title row.
        /// </summary>
        public static List<Row> BuildCompact(Invoice inv)
        {
            List<Row> rows = new List<Row>();
            string typeLabel = KindLabel(inv);

            // The letterhead is a single PlainLines row holding newline-joined text; it is left
            // out when every seller line is empty.
            AddPlainLines(rows, SellerLetterheadText(inv.Seller));
            AddValidationBlock(rows, inv);
            AddSpacer(rows, 8);

            // The left column is the buyer address; the right is the ship-to address or, without
            // one, a fixed placeholder text.
            AddTwoColumnAddress(rows,
                "Rechnungsadresse",
                AddressLinesText(inv.Buyer),
                "Lieferanschrift",
                DeliveryLinesText(inv));

            AddSpacer(rows, 10);
            AddField(rows, typeLabel + "snummer", inv.InvoiceNumber);
            AddField(rows, typeLabel + "sdatum",   inv.IssueDate);
            AddField(rows, "Auftragsnummer",       inv.OrderId);
            AddField(rows, "Bestellreferenz",      inv.OrderReferenceNote);
            AddField(rows, "Lieferdatum",          inv.DeliveryDate);

            AddSection(rows, "Zahlungsinformationen");
            AddField(rows, "F" + Ux.AE_LO + "lligkeitsdatum", inv.DueDate);
            AddField(rows, "Verwendungszweck",      inv.PaymentId);
            AddField(rows, "Zahlungsbedingungen",   inv.PaymentTermsNote);
            // Same trigger as in Build, but without a subtitle, so the bank rows follow the
            // payment fields directly.
            if (!string.IsNullOrEmpty(inv.Iban) || !string.IsNullOrEmpty(inv.AccountName))
            {
                AddField(rows, "Kontoinhaber",       inv.AccountName);
                AddField(rows, "IBAN",               inv.Iban);
                AddField(rows, "BIC",                inv.Bic);
            }
            AddSection(rows, typeLabel + "ssummen");
            AddTotalsFields(rows, inv);
            AddVatBreakdownTable(rows, inv);

            AddHeaderNote(rows, inv, typeLabel);

            // The section and header are added only when lines exist, so an invoice without lines
            // gets no empty table.
            if (inv.Lines.Count > 0)
            {
                AddSection(rows, typeLabel + "spositionen");
                AddCompactPosHeader(rows);
                // lineNo is shown as the position number only when a line has no LineId.
                int lineNo = 0;
                foreach (InvoiceLineItem line in inv.Lines)
                {
                    lineNo++;
                    AddCompactPosRow(rows, line, inv.Currency, lineNo);
                    // A line's properties become field rows placed right after its position row,
                    // between it and the next position row; the header is not repeated.
                    if (line.Properties.Count > 0)
                    {
                        foreach (NameValue p in line.Properties)
                            AddField(rows, p.Name, p.Value);
                    }
                }
            }

            AddClosingNote(rows, inv);
            return rows;
        }

        /// <summary>
        /// Totals come in this order: line sum, document allowance/charge table, net, VAT, gross,
        /// prepaid, rounding and payable. Each amount goes through CodeLists.FormatMoney with the
        /// invoice currency, and empty results are dropped by AddField.
        /// </summary>
        private static void AddTotalsFields(List<Row> rows, Invoice inv)
        {
            AddField(rows, "Summe Positionen",
                CodeLists.FormatMoney(inv.LineTotalAmount, inv.Currency));
            if (inv.AllowanceCharges.Count > 0)
            {
                AddSubTitle(rows, "Rabatte / Zuschl" + Ux.AE_LO + "ge");
                AddTableHeader(rows, "Art", "Grund", "Grundbetrag", "Prozent", "Betrag");
                foreach (AllowanceChargeItem ac in inv.AllowanceCharges)
                    AddTableRow(rows,
                        ac.KindText,
                        AllowanceChargeReasonText(ac),
                        CodeLists.FormatMoney(ac.BaseAmount, inv.Currency),
                        CodeLists.FormatPercent(ac.Percent),
                        CodeLists.FormatMoney(ac.Amount, inv.Currency));
                // The gap separates the allowance table from the net total that follows; without
                // allowances no spacer is added.
                AddSpacer(rows, 6);
            }
            AddField(rows, "Gesamtbetrag (netto)",
                CodeLists.FormatMoney(inv.TaxExclusiveAmount, inv.Currency));
            AddField(rows, "Umsatzsteuer",
                CodeLists.FormatMoney(inv.TaxAmount, inv.Currency));
            AddField(rows, "Gesamtbetrag (brutto)",
                CodeLists.FormatMoney(inv.TaxInclusiveAmount, inv.Currency));
            AddField(rows, "Gezahlter Betrag",
                CodeLists.FormatMoney(inv.PrepaidAmount, inv.Currency));
            AddField(rows, "Rundungskorrektur",
                CodeLists.FormatMoney(inv.RoundingAmount, inv.Currency));
            AddField(rows, "Fälliger Betrag",
                CodeLists.FormatMoney(inv.PayableAmount, inv.Currency));
        }

        /// <summary>
        /// Adds a section only when the invoice note is non-empty; the subtitle reuses the noun,
        /// e.g. "Notiz zur Rechnung".
        /// </summary>
        private static void AddHeaderNote(List<Row> rows, Invoice inv, string typeLabel)
        {
            if (!string.IsNullOrEmpty(inv.Note))
            {
                AddSection(rows, "Weitere Informationen");
                AddSubTitle(rows, "Notiz zur " + typeLabel);
                AddNote(rows, inv.Note);
            }
        }

        /// <summary>
        /// The table appears only with at least one breakdown row; category code and exemption
        /// reason are passed through unchanged, while rate and amounts are formatted.
        /// </summary>
        private static void AddVatBreakdownTable(List<Row> rows, Invoice inv)
        {
            if (inv.TaxBreakdown.Count > 0)
            {
                AddSection(rows, "Aufschlüsselung Umsatzsteuer");
                AddTableHeader(rows, "USt.-Satz", "USt.-Code", "Grundwert", "Steuer", "Ausnahmegrund");
                foreach (TaxBreakdownRow tx in inv.TaxBreakdown)
                {
                    AddTableRow(rows,
                        CodeLists.FormatPercent(tx.RatePercent),
                        tx.CategoryCode,
                        CodeLists.FormatMoney(tx.BasisAmount, inv.Currency),
                        CodeLists.FormatMoney(tx.TaxAmount, inv.Currency),
                        tx.ExemptionReason);
                }
            }
        }

        /// <summary>
        /// Spacer and divider precede the note, and the note names the source format, so a format
        /// that is neither UBL nor CII shows as "unbekannt".
        /// </summary>
        private static void AddClosingNote(List<Row> rows, Invoice inv)
        {
            AddSpacer(rows, 10);
            AddDivider(rows);
            AddNote(rows,
                "Hinweis zur Verarbeitung: Dieses Dokument wurde automatisch aus der XML-Datei " +
                "der XRechnung erzeugt und stellt lediglich eine vereinfachte visuelle Darstellung " +
                "der enthaltenen Angaben dar. Maßgebend ist ausschließlich die zugrundeliegende XML-Datei (" + FormatText(inv.SourceFormat) + ").");
        }

        /// <summary>
        /// Collects name (company, else trade name), street, postal code with city, country, phone
        /// with a "Tel. " prefix and e-mail, skipping empty parts, and joins them with newlines.
        /// </summary>
        private static string SellerLetterheadText(PartyInfo seller)
        {
            List<string> lines = new List<string>();
            AddLineIfNotEmpty(lines, FirstNonEmptyLocal(seller.CompanyName, seller.TradeName));
            AddLineIfNotEmpty(lines, seller.StreetLine);
            // Null parts concatenate to " ", which Trim turns into "" and AddLineIfNotEmpty drops;
            // a city alone such as " Berlin" becomes "Berlin" without a leading space.
            AddLineIfNotEmpty(lines, (seller.PostalCode + " " + seller.City).Trim());
            // The code is upper-cased before comparing, so both "de" and "DE" suppress the country
            // line, while any other code adds its text.
            if (!string.IsNullOrEmpty(seller.CountryCode) && seller.CountryCode.ToUpperInvariant() != "DE")
                AddLineIfNotEmpty(lines, CodeLists.CountryText(seller.CountryCode));
            if (!string.IsNullOrEmpty(seller.ContactPhone))
                AddLineIfNotEmpty(lines, "Tel. " + seller.ContactPhone);
            AddLineIfNotEmpty(lines, seller.ContactEmail);
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Same address rules as the letterhead but without contact lines; used for both the buyer
        /// and the ship-to column.
        /// </summary>
        private static string AddressLinesText(PartyInfo party)
        {
            List<string> lines = new List<string>();
            AddLineIfNotEmpty(lines, FirstNonEmptyLocal(party.CompanyName, party.TradeName));
            AddLineIfNotEmpty(lines, party.StreetLine);
            AddLineIfNotEmpty(lines, (party.PostalCode + " " + party.City).Trim());
            if (!string.IsNullOrEmpty(party.CountryCode) && party.CountryCode.ToUpperInvariant() != "DE")
                AddLineIfNotEmpty(lines, CodeLists.CountryText(party.CountryCode));
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Returns placeholder text instead of an empty string, so the right address column is
        /// never blank.
        /// </summary>
        private static string DeliveryLinesText(Invoice inv)
        {
            if (!inv.HasShipTo)
                return "(entspricht Rechnungsadresse)";
            return AddressLinesText(inv.ShipTo);
        }

        private static void AddLineIfNotEmpty(List<string> lines, string text)
        {
            if (!string.IsNullOrEmpty(text))
                lines.Add(text);
        }

        /// <summary>
        /// Returns b whenever a is null or empty; b is not checked, so the result can still be
        /// empty or null.
        /// </summary>
        private static string FirstNonEmptyLocal(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return b;
            return a;
        }

        /// <summary>
        /// Any enum value other than UBL or CII gives "unbekannt".
        /// </summary>
        private static string FormatText(InvoiceSourceFormat fmt)
        {
            if (fmt == InvoiceSourceFormat.UBL) return "UBL";
            if (fmt == InvoiceSourceFormat.CII) return "CII";
            return "unbekannt";
        }

        /// <summary>
        /// With id "X" and scheme "EM" the result is "X", a newline, then "Schema: EM (Electronic
        /// mail)"; without a scheme only the id is returned.
        /// </summary>
        private static string NetAddressText(PartyInfo party)
        {
            if (string.IsNullOrEmpty(party.EndpointId)) return "";
            if (string.IsNullOrEmpty(party.EndpointScheme)) return party.EndpointId;
            return party.EndpointId + Environment.NewLine + "Schema: " + SchemeText(party.EndpointScheme);
        }

        /// <summary>
        /// Only an exact, case-sensitive "EM" gets the longer text; every other scheme is shown as
        /// given.
        /// </summary>
        private static string SchemeText(string scheme)
        {
            if (scheme == "EM") return "EM (Electronic mail)";
            return scheme;
        }

        /// <summary>
        /// Combines free text and code: reason "Skonto" with code "A" gives "Skonto (A)", one
        /// missing gives the other, and both missing returns ReasonCode as it is, which may be null
        /// or empty.
        /// </summary>
        private static string AllowanceChargeReasonText(AllowanceChargeItem ac)
        {
            if (string.IsNullOrEmpty(ac.Reason)) return ac.ReasonCode;
            if (string.IsNullOrEmpty(ac.ReasonCode)) return ac.Reason;
            return ac.Reason + " (" + ac.ReasonCode + ")";
        }

        // ---------------- helpers for building rows ----------------

        private static void AddMainTitle(List<Row> rows, string text)
        {
            // Only Build adds a main title; the compact view starts with the letterhead instead.
            Row r = new Row(); r.Kind = RowKind.MainTitle; r.Caption = text; rows.Add(r);
        }

        /// <summary>
        /// Issues with Error severity count as errors and every other severity as hints. Status
        /// severity is 2 with any error, 1 with hints only and 0 with none; e.g. 2 errors and 1
        /// hint give "- EN16931-Prüfung: 2 Fehler und 1 Hinweis(e) gefunden (Kernregelsatz, siehe
        /// Details unten)."
        /// </summary>
        private static void AddValidationBlock(List<Row> rows, Invoice inv)
        {
            List<ValidationIssue> issues = InvoiceValidator.Validate(inv);
            int errCount = 0;
            int warnCount = 0;
            foreach (ValidationIssue iss in issues)
            {
                if (iss.Severity == ValidationSeverity.Error) errCount++;
                else warnCount++;
            }
            string statusText;
            int sev;
            if (errCount > 0)
            {
                sev = 2;
                statusText = "- EN16931-Prüfung: " + errCount.ToString() + " Fehler";
                if (warnCount > 0)
                    statusText = statusText + " und " + warnCount.ToString() + " Hinweis(e)";
                statusText += " gefunden (Kernregelsatz, siehe Details unten).";
            }
            else if (warnCount > 0)
            {
                sev = 1;
                statusText = "- EN16931-Prüfung: " + warnCount.ToString() + " Hinweis(e) gefunden (Kernregelsatz, siehe Details unten).";
            }
            else
            {
                sev = 0;
                statusText = "- EN16931-Prüfung: keine Beanstandungen im geprüften Kernregelsatz gefunden.";
            }
            AddSpacer(rows, 4);
            AddStatusRow(rows, statusText, sev);
            // Each issue becomes a field row labelled with its rule id and carrying 2 or 1, in the
            // order the validator returned them.
            if (issues.Count > 0)
            {
                AddSpacer(rows, 4);
                foreach (ValidationIssue iss in issues)
                {
                    int sv = iss.Severity == ValidationSeverity.Error ? 2 : 1;
                    AddIssueField(rows, iss.RuleId, iss.Message, sv);
                }
            }
        }

        /// <summary>
        /// Stores the 0 to 2 severity from AddValidationBlock next to the caption.
        /// </summary>
        private static void AddStatusRow(List<Row> rows, string text, int severity)
        {
            Row r = new Row();
            r.Kind = RowKind.ValidationStatus;
            r.Caption = text;
            r.IssueSeverity = severity;
            rows.Add(r);
        }

        /// <summary>
        /// Unlike AddField this keeps empty labels and values, and it sets IssueSeverity so issue
        /// rows differ from plain fields.
        /// </summary>
        private static void AddIssueField(List<Row> rows, string label, string value, int severity)
        {
            Row r = new Row();
            r.Kind = RowKind.FieldRow;
            r.Label = label;
            r.Value = value;
            r.IssueSeverity = severity;
            rows.Add(r);
        }

        /// <summary>
        /// Every section gets a gap of 14 before it unless the list is still empty, so a list never
        /// starts with that gap.
        /// </summary>
        private static void AddSection(List<Row> rows, string text)
        {
            if (rows.Count > 0) AddSpacer(rows, 14);
            Row r = new Row(); r.Kind = RowKind.SectionTitle; r.Caption = text; rows.Add(r);
        }

        /// <summary>
        /// Subtitles always get a gap of 6, even directly after a section title.
        /// </summary>
        private static void AddSubTitle(List<Row> rows, string text)
        {
            AddSpacer(rows, 6);
            Row r = new Row(); r.Kind = RowKind.SubTitle; r.Caption = text; rows.Add(r);
        }

        /// <summary>
        /// A null or empty value drops the whole row, label included, which is how optional data is
        /// kept out of the view.
        /// </summary>
        private static void AddField(List<Row> rows, string label, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            Row r = new Row(); r.Kind = RowKind.FieldRow;
            r.Label = label; r.Value = value; rows.Add(r);
        }

        /// <summary>
        /// Empty notes add no row.
        /// </summary>
        private static void AddNote(List<Row> rows, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Row r = new Row(); r.Kind = RowKind.NoteText; r.Caption = text; rows.Add(r);
        }

        private static void AddDivider(List<Row> rows)
        {
            Row r = new Row(); r.Kind = RowKind.Divider; rows.Add(r);
        }

        /// <summary>
        /// GapSize holds the height; callers here pass 4, 6, 8, 10 or 14.
        /// </summary>
        private static void AddSpacer(List<Row> rows, float height)
        {
            Row r = new Row(); r.Kind = RowKind.Spacer; r.GapSize = height; rows.Add(r);
        }

        /// <summary>
        /// Always exactly five cells; a table's header and its rows must keep the same five-column
        /// order.
        /// </summary>
        private static void AddTableHeader(List<Row> rows,
            string c1, string c2, string c3, string c4, string c5)
        {
            Row r = new Row();
            r.Kind = RowKind.TableHeader;
            r.Cells = new List<string>();
            r.Cells.Add(c1); r.Cells.Add(c2); r.Cells.Add(c3); r.Cells.Add(c4); r.Cells.Add(c5);
            rows.Add(r);
        }

        /// <summary>
        /// Cells are stored as given, so null or empty values stay as empty cells instead of being
        /// dropped.
        /// </summary>
        private static void AddTableRow(List<Row> rows,
            string c1, string c2, string c3, string c4, string c5)
        {
            Row r = new Row();
            r.Kind = RowKind.TableRow;
            r.Cells = new List<string>();
            r.Cells.Add(c1); r.Cells.Add(c2); r.Cells.Add(c3); r.Cells.Add(c4); r.Cells.Add(c5);
            rows.Add(r);
        }

        /// <summary>
        /// One row carries the whole multi-line text; empty text adds nothing.
        /// </summary>
        private static void AddPlainLines(List<Row> rows, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Row r = new Row(); r.Kind = RowKind.PlainLines; r.Caption = text; rows.Add(r);
        }

        /// <summary>
        /// The cell order head, lines, head, lines is what a reader of this row kind relies on.
        /// </summary>
        private static void AddTwoColumnAddress(List<Row> rows,
            string leftHead, string leftLines,
            string rightHead, string rightLines)
        {
            Row r = new Row();
            r.Kind = RowKind.TwoColumnAddress;
            r.Cells = new List<string>();
            r.Cells.Add(leftHead);
            r.Cells.Add(leftLines);
            r.Cells.Add(rightHead);
            r.Cells.Add(rightLines);
            rows.Add(r);
        }

        /// <summary>
        /// Seven captions whose order must match the cells added in AddCompactPosRow.
        /// </summary>
        private static void AddCompactPosHeader(List<Row> rows)
        {
            Row r = new Row();
            r.Kind = RowKind.CompactPosHeader;
            r.Cells = new List<string>();
            r.Cells.Add("Pos.");
            r.Cells.Add("Artikel-Nr.");
            r.Cells.Add("Bezeichnung");
            r.Cells.Add("Menge");
            r.Cells.Add("Einzelpreis");
            r.Cells.Add("Nachlass");
            r.Cells.Add("Nettosumme");
            rows.Add(r);
        }

        /// <summary>
        /// The description cell holds the item name plus, when present, the description on a new
        /// line; the position cell uses LineId, else lineNo.
        /// </summary>
        private static void AddCompactPosRow(List<Row> rows,
            InvoiceLineItem line, string currency, int lineNo)
        {
            Row r = new Row();
            r.Kind = RowKind.CompactPosRow;
            r.Cells = new List<string>();
            string desc = line.ItemName;
            if (!string.IsNullOrEmpty(line.ItemDescription))
                desc = desc + Environment.NewLine + line.ItemDescription;
            r.Cells.Add(FirstNonEmptyLocal(line.LineId, lineNo.ToString()));
            r.Cells.Add(line.ItemNumber);
            r.Cells.Add(desc);
            r.Cells.Add(CodeLists.FormatQuantity(line.BilledQuantity));
            r.Cells.Add(CodeLists.FormatMoney(line.UnitPriceAmount, currency));
            r.Cells.Add(CompactDiscountText(line, currency));
            r.Cells.Add(CodeLists.FormatMoney(line.LineTotalAmount, currency));
            rows.Add(r);
        }

        /// <summary>
        /// Sums only allowances (IsCharge false) whose amounts parse as decimals; charges and
        /// unparsable amounts are skipped. Allowances "5.00" and "2.50" give 7.50; none, or a sum
        /// of zero, gives an empty cell.
        /// </summary>
        private static string CompactDiscountText(InvoiceLineItem line, string currency)
        {
            decimal totDiscount = 0m;
            foreach (AllowanceChargeItem ac in line.AllowanceCharges)
            {
                if (!ac.IsCharge)
                {
                    decimal amount;
                    // NumberStyles.Any with the invariant culture reads "." as decimal point and
                    // "," as group separator, so "1,000.50" parses as 1000.50.
                    if (decimal.TryParse(ac.Amount, NumberStyles.Any,
                            CultureInfo.InvariantCulture, out amount))
                        totDiscount += amount;
                }
            }
            if (totDiscount == 0m) return "";
            // The sum goes back to an invariant string because FormatMoney takes amounts as
            // strings, like the other amounts in this file.
            return CodeLists.FormatMoney(totDiscount.ToString(CultureInfo.InvariantCulture), currency);
        }
    }
}
