/*
 * Drives MainForm end to end: opening UBL, CII and credit-note XML, a PDF with an embedded invoice
 * and a dropped file list, switching to the compact layout, printing to a PDF printer, and
 * refusing files that hold no invoice. Page contents are checked as text taken from a separate
 * layout of the same file. The form itself is only checked for its title and its number of page
 * images. Temporary files get a random name in the temp folder so runs do not collide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using XReViewer;

namespace XReViewer.Tests
{
    public class ViewerTests
    {
        // Fields shared by the UBL and the CII invoice, as the detailed pages show them.
        private static readonly string[] aInvoiceFields = new string[]
        {
            "Firmenname: Muster GmbH", "Verkäufername: Muster Bürotechnik", "Adresszeile 1: Hauptstraße 12",
            "PLZ: 76131", "Ort: Karlsruhe", "Land: Deutschland (DE)", "USt-IdNr.: DE123456789",
            "Registernummer: HRB 12345", "Rechtliche Informationen: Amtsgericht Mannheim",
            "Netzwerkadresse: rechnung@muster-gmbh.de" + Environment.NewLine + "Schema: EM (Electronic mail)",
            "Kontaktperson: Erika Muster", "Telefon (Kontakt): 0721 123456", "E-Mail (Kontakt): erika@muster-gmbh.de",
            "Kundenkennung: KD-9001", "Firmenname: Stadt Beispiel", "Käufername: Stadtverwaltung",
            "Adresszeile 1: Rathausplatz 1", "PLZ: 1010", "Ort: Wien", "Land: Österreich (AT)",
            "Netzwerkadresse: einkauf@stadt-beispiel.de" + Environment.NewLine + "Schema: EM (Electronic mail)",
            "Lieferanschrift", "Firmenname: Bauhof Linz", "Adresszeile 1: Lagerweg 5", "PLZ: 4020", "Ort: Linz",
            "Prozesskennung: urn:fdc:peppol.eu:2017:poacc:billing:01:1.0",
            "Spezifikationskennung: urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0",
            "Rechnungsart: Handelsrechnung (380)", "Rechnungswährung: Euro (EUR)",
            "Auftragsnummer: AUF-0042", "Bestellreferenz: BEST-4711", "Käuferreferenz: 04011000-12345-67",
            "Zahlungsmethode: SEPA-Überweisung (58)", "Zahlungsbedingungen: Zahlbar innerhalb 30 Tagen ohne Abzug.",
            "Kontoinhaber: Muster GmbH", "IBAN: DE02120300000000202051", "BIC: BYLADEM1001",
            "Summe Positionen: 320,00 €", "Rabatt", "Treuerabatt (95)", "320,00 €", "6,25 %", "20,00 €",
            "Zuschlag", "Fracht (FC)", "10,00 €",
            "Gesamtbetrag (netto): 310,00 €", "Umsatzsteuer: 58,90 €", "Gesamtbetrag (brutto): 368,90 €",
            "Gezahlter Betrag: 50,00 €", "Rundungskorrektur: 0,10 €", "Fälliger Betrag: 319,00 €",
            "19 %", "S", "310,00 €", "58,90 €",
            "Artikelnummer: ART-100", "Bezeichnung: Ordner blau", "Beschreibung: Ordner A4, 8 cm Rücken",
            "Umsatzsteuercode: Umsatzsteuer zum Normalsatz (S)", "Umsatzsteuersatz: 19 %",
            "Ursprungsland: Tschechien (CZ)", "Warenklassifikationscode: 44201901 (STI)", "Farbe: Blau",
            "Preiseinheit je: 1", "Mengeneinheit: Stück (C62)", "Einzelpreis (netto): 12,50 €",
            "Artikelmenge: 10", "Artikelmengeneinheit: Stück (C62)", "Gesamtpreis (netto): 120,00 €",
            "Mengenrabatt (95)", "125,00 €", "4 %", "5,00 €",
            "Artikelnummer: DL-7", "Bezeichnung: Montage", "Techniker: Team Süd", "Artikelmenge: 2,5",
            "Artikelmengeneinheit: Stunde (HUR)", "Einzelpreis (netto): 80,00 €", "Gesamtpreis (netto): 200,00 €"
        };

        /// <summary>
        /// Each sample adds its own fields. UBL keeps dates with dashes and CII as eight digits,
        /// since dates are shown as read, and each sample has its own line numbers and note text.
        /// </summary>
        [Theory]
        [InlineData("ubl-invoice.xml", "UBL", "Rechnungsnummer: RE-2026-0815", "Rechnungsdatum: 2026-11-30",
            "Fälligkeitsdatum: 2026-12-30", "Lieferdatum: 2026-11-28", "Verwendungszweck: RE-2026-0815 KD-9001",
            "Rechnungsposition 1", "Notiz zur Position: Farbe nach Muster", "Material: Recyclingpappe",
            "Rechnungsposition 2", "Vielen Dank für Ihren Auftrag.\nLieferung gemäß Rahmenvertrag 7.")]
        [InlineData("cii-invoice.xml", "CII", "Rechnungsnummer: CII-2026-123", "Rechnungsdatum: 20261130",
            "Fälligkeitsdatum: 20261230", "Lieferdatum: 20261128", "Verwendungszweck: CII-2026-123 KD-9001",
            "Rechnungsposition 10", "Notiz zur Position: Eilauftrag", "Rechnungsposition 20",
            "Erste Notiz\nZweite Notiz")]
        public void OpenXml_ShowsEveryFieldOfTheInvoice(string cFile, string cFormat, params string[] aOwnFields)
        {
            List<string> loTexts = OpenAndRead(cFile);
            foreach (string cField in aInvoiceFields) Assert.Contains(cField, loTexts);
            // Notes are written here with a plain newline and compared with the platform line
            // break.
            foreach (string cField in aOwnFields) Assert.Contains(cField.Replace("\n", Environment.NewLine), loTexts);
            // Some page text ends by naming the source format in brackets.
            Assert.Contains(loTexts, cText => cText.EndsWith("(" + cFormat + ")."));
        }

        [Fact]
        public void OpenXml_UblCreditNote()
        {
            List<string> loTexts = OpenAndRead("ubl-creditnote.xml");
            // A credit note uses credit-note wording in captions and labels, and its own type and
            // payment codes.
            foreach (string cField in new string[] { "Übersicht zur Gutschrift GS-2026-0007", "Gutschriftsart: Gutschrift (381)",
                "Fälligkeitsdatum: 2026-12-16", "Zahlungsmethode: Überweisung (30)", "Ort: Linz", "Kulanz",
                "Gutschriftsposition 2", "Artikelmenge: 2", "Zustand: beschädigt", "Fälliger Betrag: 119,00 €" })
            {
                Assert.Contains(cField, loTexts);
            }
        }

        /// <summary>
        /// Opens the file as the start argument does and returns the text of its detailed pages.
        /// </summary>
        private static List<string> OpenAndRead(string cFile)
        {
            // The path goes to the constructor as a start argument would, and the file must be
            // loaded by the time Show returns.
            using (MainForm loForm = new MainForm(TestSupport.DataFile(cFile)))
            {
                loForm.Show();
                Assert.Equal("xREViewer - " + cFile, loForm.Text);
                Assert.NotEmpty(TestSupport.Pages(loForm));
            }
            // The texts come from a separate parse and Build of the same file, not from the form's
            // images.
            return TestSupport.PageTexts(InvoiceLayoutBuilder.Build(InvoiceParser.ParseFile(TestSupport.DataFile(cFile))));
        }

        [Fact]
        public void OpenPdf_WithEmbeddedInvoice()
        {
            string cPdf = Path.Combine(Path.GetTempPath(), "xreviewer-test-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(cPdf, PdfWithEmbeddedFile(File.ReadAllBytes(TestSupport.DataFile("cii-invoice.xml"))));
            // An empty start path opens the form with no invoice.
            using (MainForm loForm = new MainForm(""))
            {
                loForm.Show();
                // OpenFile must find the XML inside the embedded file stream; the title names the
                // PDF, not the XML.
                Assert.True(loForm.OpenFile(cPdf));
                Assert.Equal("xREViewer - " + Path.GetFileName(cPdf), loForm.Text);
                Assert.NotEmpty(TestSupport.Pages(loForm));
            }
        }

        [Fact]
        public void DropFile_OpensTheFirstInvoiceFile()
        {
            using (MainForm loForm = new MainForm(""))
            {
                loForm.Show();
                // The first dropped path is no invoice file and is passed over; the XML after it
                // is opened.
                DataObject loData = new DataObject(DataFormats.FileDrop, new string[] { "/tmp/notiz.txt", TestSupport.DataFile("ubl-invoice.xml") });
                // OnDragDrop is called directly with a copy drop at 10,10, so no real drag is
                // needed.
                loForm.OnDragDrop(loForm, new DragEventArgs(loData, 0, 10, 10, DragDropEffects.Copy, DragDropEffects.Copy));
                Assert.Equal("xREViewer - ubl-invoice.xml", loForm.Text);
                Assert.NotEmpty(TestSupport.Pages(loForm));
            }
        }

        [Fact]
        public void SwitchLayout_RedrawsThePagesCompact()
        {
            using (MainForm loForm = new MainForm(TestSupport.DataFile("ubl-invoice.xml")))
            {
                loForm.Show();
                int nDetailed = TestSupport.Pages(loForm).Count;
                // The compact toggle is the first item of the second top-level menu. Clicking it
                // checks it and redraws fewer pages, but at least one, and a second click restores
                // the detailed count.
                ToolStripMenuItem loCompact = (ToolStripMenuItem)((ToolStripMenuItem)loForm.MainMenuStrip.Items[1]).DropDownItems[0];
                loCompact.PerformClick();
                Assert.True(loCompact.Checked);
                Assert.InRange(TestSupport.Pages(loForm).Count, 1, nDetailed - 1);
                loCompact.PerformClick();
                Assert.Equal(nDetailed, TestSupport.Pages(loForm).Count);
            }
        }

        [Fact]
        public void Print_ToCupsPdf_HasAllPagesWithPageNumbers()
        {
            // The printer named PDF is expected to write its files into a PDF folder in the user's
            // home. Files already there are remembered so only the new one is taken.
            string cOutDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            Directory.CreateDirectory(cOutDir);
            HashSet<string> loBefore = new HashSet<string>(Directory.GetFiles(cOutDir, "*.pdf"));
            using (MainForm loForm = new MainForm(TestSupport.DataFile("ubl-invoice.xml")))
            {
                loForm.Show();
                int nPages = TestSupport.Pages(loForm).Count;
                PrinterSettings loSettings = new PrinterSettings();
                loSettings.PrinterName = "PDF";
                loForm.PrintInvoice(loSettings);

                string cPdf = null;
                // Printing finishes outside the test, so the folder is polled every 500 ms for up
                // to 30 seconds, and then one more second is given for the file to be complete.
                for (int i = 0; i < 60 && cPdf == null; i++)
                {
                    Thread.Sleep(500);
                    foreach (string cFile in Directory.GetFiles(cOutDir, "*.pdf"))
                        if (!loBefore.Contains(cFile)) cPdf = cFile;
                }
                Assert.NotNull(cPdf);
                Thread.Sleep(1000);
                string cText = Run("pdftotext", "\"" + cPdf + "\" -");
                // The text tool ends each page with a form feed, so N pages split into N + 1
                // pieces.
                Assert.Equal(nPages, cText.Split('\f').Length - 1);
                for (int n = 1; n <= nPages; n++)
                    Assert.Contains("Seite " + n + " von " + nPages, cText);
                // Every page is printed at the size of the first: the footer stands at the same height.
                MatchCollection loFooters = Regex.Matches(Run("pdftotext", "-bbox \"" + cPdf + "\" -"), "yMax=\"([0-9.]+)\">Seite<");
                // The -bbox output gives a box for each word; exactly one footer word Seite per
                // page is expected.
                Assert.Equal(nPages, loFooters.Count);
                foreach (Match loFooter in loFooters) Assert.Equal(loFooters[0].Groups[1].Value, loFooter.Groups[1].Value);
            }
        }

        [Fact]
        public void OpenFile_RefusesWhatIsNoInvoice_AndKeepsThePages()
        {
            string cBroken = Path.Combine(Path.GetTempPath(), "xreviewer-test-" + Guid.NewGuid().ToString("N") + ".xml");
            // Three refusals: well-formed XML that is no invoice, XML that does not parse, and a
            // PDF whose embedded file is no invoice.
            File.WriteAllText(cBroken, "<Invoice><unclosed>");
            string cEmptyPdf = Path.ChangeExtension(cBroken, ".pdf");
            File.WriteAllBytes(cEmptyPdf, PdfWithEmbeddedFile(File.ReadAllBytes(TestSupport.DataFile("not-an-invoice.xml"))));
            using (MainForm loForm = new MainForm(TestSupport.DataFile("ubl-invoice.xml")))
            {
                loForm.Show();
                int nPages = TestSupport.Pages(loForm).Count;
                foreach (string cFile in new string[] { TestSupport.DataFile("not-an-invoice.xml"), cBroken, cEmptyPdf })
                {
                    // Starts true so the assertion proves that OpenFile ran and returned false.
                    bool lbOpened = true;
                    // Each refusal must open exactly one message box, and the form keeps the
                    // invoice and pages it had.
                    Assert.Equal(1, TestSupport.CloseMessageBoxesDuring(loForm, delegate { lbOpened = loForm.OpenFile(cFile); }));
                    Assert.False(lbOpened);
                    Assert.Equal("xREViewer - ubl-invoice.xml", loForm.Text);
                    Assert.Equal(nPages, TestSupport.Pages(loForm).Count);
                }
            }
        }

        /// <summary>
        /// A minimal PDF whose embedded file stream holds the given bytes, zlib-compressed.
        /// </summary>
        private static byte[] PdfWithEmbeddedFile(byte[] aContent)
        {
            MemoryStream loDeflated = new MemoryStream();
            // leaveOpen true keeps loDeflated usable after the DeflateStream is disposed, which
            // flushes the last compressed bytes.
            using (DeflateStream loDeflate = new DeflateStream(loDeflated, CompressionMode.Compress, true))
                loDeflate.Write(aContent, 0, aContent.Length);
            // Two header bytes go in front of the deflate data, which DeflateStream writes without
            // a header of its own.
            byte[] laStream = new byte[loDeflated.Length + 2];
            laStream[0] = 0x78;
            laStream[1] = 0x9C;
            Array.Copy(loDeflated.ToArray(), 0, laStream, 2, loDeflated.Length);

            // Latin-1 maps each character to one byte, so /Length states the exact byte count of
            // the stream data between the stream and endstream keywords.
            Encoding loLatin = Encoding.GetEncoding("ISO-8859-1");
            MemoryStream loPdf = new MemoryStream();
            byte[] laHead = loLatin.GetBytes("%PDF-1.7\n1 0 obj\n<< /Type /Catalog >>\nendobj\n"
                + "2 0 obj\n<< /Type /EmbeddedFile /Subtype /text#2Fxml /Filter /FlateDecode /Length " + laStream.Length + " >>\nstream\n");
            loPdf.Write(laHead, 0, laHead.Length);
            loPdf.Write(laStream, 0, laStream.Length);
            byte[] laTail = loLatin.GetBytes("\nendstream\nendobj\ntrailer\n<< /Root 1 0 R >>\n%%EOF\n");
            loPdf.Write(laTail, 0, laTail.Length);
            return loPdf.ToArray();
        }

        private static string Run(string cFile, string cArgs)
        {
            ProcessStartInfo loInfo = new ProcessStartInfo(cFile, cArgs);
            loInfo.UseShellExecute = false;
            loInfo.RedirectStandardOutput = true;
            using (Process loProcess = Process.Start(loInfo))
            {
                // Standard output is read to the end before WaitForExit, so a large output cannot
                // fill the pipe and stall both processes.
                string cOut = loProcess.StandardOutput.ReadToEnd();
                loProcess.WaitForExit();
                return cOut;
            }
        }
    }
}
