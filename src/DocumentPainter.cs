/*
 * Lays out and paints a row-based document page by page with System.Drawing. ExpandRows first
 * splits overlong FieldRow and NoteText rows into page-sized chunks. Paginate then walks the rows
 * with Measure and returns the index where each page starts. DrawPage paints the white background,
 * header and footer, then measures and draws each row of its index range. Measure and Draw must
 * use the same widths, paddings and fonts for every row kind, or drawn rows will not fill the
 * heights pagination counted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;

namespace XReViewer
{
    /// <summary>
    /// Renders the Row Model onto a Graphics context (WinForms Graphics). Every
    /// Row Kind has a Measure and a Draw counterpart.
    /// </summary>
    public static class DocumentPainter
    {
        // --- Widths of the label column, percent of content area -------------
        // ~32% of the content width, clamped so labels stay readable.
        private const float LABEL_RATIO = 0.32f;
        /// <summary>
        /// Example: a 500-unit content width gives 160; 300 gives 96, raised to 105; 700 gives 224,
        /// cut to 190.
        /// </summary>
        private const float LABEL_MIN = 105f;
        private const float LABEL_MAX = 190f;

        /// <summary>
        /// Vertical padding above and below row text, horizontal padding inside label, value and
        /// table cells, the blank gap under each field row, and the minimum height of field and
        /// table rows.
        /// </summary>
        private const float ROW_PAD_V = 5f;
        private const float ROW_PAD_H = 8f;
        private const float ROW_GAP = 3f;
        /// <summary>
        /// Field and table rows shorter than this after padding are raised to it, so a single short
        /// line still gets a row of even height.
        /// </summary>
        private const float ROW_MIN_H = 21f;

        // --- Fonts: one place to retune typography ---------------------------
        public static Font FontMainTitle()
        {
            // Every font method builds a new Font on each call, in points from the theme's family,
            // so one size change here applies to both Measure and Draw.
            return new Font(Theme.FontFamilyName, 16f, FontStyle.Bold);
        }

        public static Font FontSectionTitle()
        {
            return new Font(Theme.FontFamilyName, 11.5f, FontStyle.Bold);
        }

        public static Font FontSubTitle()
        {
            return new Font(Theme.FontFamilyName, 9.3f, FontStyle.Bold);
        }

        public static Font FontFieldLabel()
        {
            return new Font(Theme.FontFamilyName, 9f, FontStyle.Regular);
        }

        public static Font FontFieldValue()
        {
            // Same size and style as the field label font, kept as a separate method so label and
            // value can be retuned apart.
            return new Font(Theme.FontFamilyName, 9f, FontStyle.Regular);
        }

        public static Font FontNote()
        {
            return new Font(Theme.FontFamilyName, 8.6f, FontStyle.Regular);
        }

        public static Font FontTableHeader()
        {
            return new Font(Theme.FontFamilyName, 8.6f, FontStyle.Bold);
        }

        public static Font FontTableCell()
        {
            return new Font(Theme.FontFamilyName, 8.6f, FontStyle.Regular);
        }

        // Smaller table fonts used for the compact position table when it
        // would otherwise be too cramped at normal size.
        public static Font FontTableHeaderSmall()
        {
            return new Font(Theme.FontFamilyName, 7.6f, FontStyle.Bold);
        }

        public static Font FontTableCellSmall()
        {
            return new Font(Theme.FontFamilyName, 7.6f, FontStyle.Regular);
        }

        public static Font FontHeaderBrand()
        {
            return new Font(Theme.FontFamilyName, 15f, FontStyle.Bold);
        }

        public static Font FontHeaderRef()
        {
            return new Font(Theme.FontFamilyName, 9f, FontStyle.Bold);
        }

        public static Font FontHeaderSub()
        {
            return new Font(Theme.FontFamilyName, 7.6f, FontStyle.Italic);
        }

        public static Font FontFooter()
        {
            return new Font(Theme.FontFamilyName, 7.6f, FontStyle.Regular);
        }

        public static Font FontValidationStatus()
        {
            return new Font(Theme.FontFamilyName, 10f, FontStyle.Bold);
        }

        public static Font FontPlainLines()
        {
            return new Font(Theme.FontFamilyName, 9.5f, FontStyle.Regular);
        }

        public static Font FontTwoColHead()
        {
            return new Font(Theme.FontFamilyName, 9.3f, FontStyle.Bold);
        }

        // --- Measure / Draw entry points -------------------------------------

        private static float LabelWidth(float nContentWidth)
        {
            // Example: ContentWidth 500 gives 500 * 0.32 = 160, which lies between the bounds and
            // is kept.
            float n = nContentWidth * LABEL_RATIO;
            if (n < LABEL_MIN) { n = LABEL_MIN; }
            if (n > LABEL_MAX) { n = LABEL_MAX; }
            return n;
        }

        private static float[] TableColWidths(float nContentWidth)
        {
            // Five columns; the last one wider than the rest.
            float[] aWeights = new float[] { 0.13f, 0.13f, 0.19f, 0.19f, 0.36f };
            // The weights sum to 1, so the columns fill the width exactly; for 500 units they are
            // 65, 65, 95, 95 and 180.
            float[] aColW = new float[5];
            for (int i = 0; i <= 4; i++)
            {
                aColW[i] = nContentWidth * aWeights[i];
            }
            return aColW;
        }

        private static float[] CompactPosColWidths(float nContentWidth)
        {
            // Seven columns: Pos., Artikel-Nr., Bezeichnung, Menge,
            // Einzelpreis, Nachlass, Nettosumme. Artikelnummer gets more room
            // (16%) so it can stay on one line at the regular-size fonts.
            float[] weights = new float[] { 0.08f, 0.16f, 0.24f, 0.11f, 0.13f, 0.11f, 0.17f };
            // These weights also sum to 1; for 500 units the columns are 40, 80, 120, 55, 65, 55
            // and 85.
            float[] aColW = new float[7];
            for (int i = 0; i <= 6; i++)
            {
                aColW[i] = nContentWidth * weights[i];
            }
            return aColW;
        }

        // Returns true when every compact-pos header string fits its column at
        // the regular (non-shrunk) header font; drives font shrinking.
        private static bool CompactPosHeaderFits(Graphics g, float[] aColW)
        {
            // Only these fixed header texts are measured, never the row's cells, so every header
            // and data row of the compact table gets the same font choice for a given width.
            string[] headers = new string[] { "Pos.", "Artikel-Nr.", "Bezeichnung", "Menge", "Einzelpreis", "Nachlass", "Nettosumme" };
            Font oHeadFont = FontTableHeader();
            for (int i = 0; i <= 6; i++)
            {
                SizeF oSz = g.MeasureString(headers[i], oHeadFont);
                // The limit is the column less both paddings, the same width Draw gives the cell
                // text; one header wider than that switches the whole table to the small fonts.
                if (oSz.Width > aColW[i] - 2f * ROW_PAD_H)
                {
                    return false;
                }
            }
            return true;
        }

        private static float LineHeight(Graphics g, Font oFont)
        {
            // A sample with a tall capital and a descender gives the height of one full text line
            // in this font.
            return g.MeasureString("Ag", oFont).Height;
        }

        // Wraps a string at word boundaries so each line fits nMaxWidth, keeping any
        // explicit newlines in the source.
        private static List<string> WrapLines(Graphics g, string cText, Font oFont, float nMaxWidth)
        {
            List<string> oLines = new List<string>();
            // Null or empty text yields no lines, which ExpandRow treats as fitting on one page.
            if (string.IsNullOrEmpty(cText))
            {
                return oLines;
            }
            // Carriage returns are dropped and the text is split on line feeds, so both CRLF and
            // LF endings mark paragraph breaks.
            string[] aParagraphs = cText.Replace(Convert.ToChar(13).ToString(), "").Split(Convert.ToChar(10));
            foreach (string cPara in aParagraphs)
            {
                // Words are split on single spaces only; the loop grows the current line word by
                // word and measures each candidate.
                string[] aTokens = cPara.Split(Convert.ToChar(32));
                string cCurrent = "";
                foreach (string cTok in aTokens)
                {
                    string cTry;
                    if (cCurrent.Length == 0)
                    {
                        cTry = cTok;
                    }
                    else
                    {
                        cTry = cCurrent + " " + cTok;
                    }
                    SizeF oSz = g.MeasureString(cTry, oFont);
                    // A line is closed only if it already holds a word, so a single word wider
                    // than nMaxWidth still becomes a line of its own instead of an empty line.
                    if (oSz.Width > nMaxWidth && cCurrent.Length > 0)
                    {
                        oLines.Add(cCurrent);
                        cCurrent = cTok;
                    }
                    else
                    {
                        cCurrent = cTry;
                    }
                }
                // The last line of every paragraph is added even when empty, so blank lines in the
                // source stay as empty lines.
                oLines.Add(cCurrent);
            }
            return oLines;
        }

        // Splits a long field row into multiple FieldRows (label only on the first chunk;
        // continuation chunks get an empty label) so pagination can break the long
        // value across pages.
        private static List<Row> ExpandRow(Graphics g, Row oRow, PageMetrics oMetrics)
        {
            List<Row> oParts = new List<Row>();
            if (oRow.Kind == RowKind.FieldRow)
            {
                // Field rows: the value column is wrapped and cut into chunks of as many lines as
                // fit on one page after padding and gap.
                float nLabelW = LabelWidth(oMetrics.ContentWidth);
                // The same text width as Measure and Draw: the value column less its padding.
                float nValueW = oMetrics.ContentWidth - nLabelW - 3f * ROW_PAD_H;
                // Each wrapped line is counted at this height, the height of one line of the value
                // font.
                float nLine = LineHeight(g, FontFieldValue());
                // Example: ContentHeight 700 less 2 * 5 padding, the 3 gap and 6 extra leaves 681;
                // with a 14-unit line that is 48 lines.
                float nAvail = oMetrics.ContentHeight - 2f * ROW_PAD_V - ROW_GAP - 6f;
                int nMaxLines = (int)(nAvail / nLine);
                // At least one line per chunk, so a page smaller than one line cannot make the
                // loop below step by zero.
                if (nMaxLines < 1) { nMaxLines = 1; }
                List<string> oLines = WrapLines(g, oRow.Value, FontFieldValue(), nValueW);
                // A value that fits on one page is passed on as the same Row object, unchanged.
                if (oLines.Count <= nMaxLines)
                {
                    oParts.Add(oRow);
                    return oParts;
                }
                // Example: 110 wrapped lines at 48 per page give chunks of 48, 48 and 14 lines,
                // starting at 0, 48 and 96.
                for (int nStart = 0; nStart < oLines.Count; nStart += nMaxLines)
                {
                    int nTake = Math.Min(nMaxLines, oLines.Count - nStart);
                    List<string> oChunk = new List<string>();
                    for (int k = nStart; k <= nStart + nTake - 1; k++)
                    {
                        oChunk.Add(oLines[k]);
                    }
                    Row oR = new Row();
                    oR.Kind = RowKind.FieldRow;
                    if (nStart == 0)
                    {
                        oR.Label = oRow.Label;
                    }
                    else
                    {
                        oR.Label = "";
                    }
                    // Chunk lines are rejoined with newlines; Measure and Draw wrap the chunk
                    // again at the same width, so the line breaks hold.
                    oR.Value = string.Join(Environment.NewLine, oChunk.ToArray());
                    // Every chunk keeps the severity, so the value background tint runs across all
                    // pages of the split value.
                    oR.IssueSeverity = oRow.IssueSeverity;
                    oParts.Add(oR);
                }
                return oParts;
            }
            if (oRow.Kind == RowKind.NoteText)
            {
                // Note rows get only 8 units of slack below the page height, with no row padding
                // or gap.
                float nLine = LineHeight(g, FontNote());
                float nAvail = oMetrics.ContentHeight - 8f;
                int nMaxLines = (int)(nAvail / nLine);
                if (nMaxLines < 1) { nMaxLines = 1; }
                // Wrapped at the full content width, the same width Measure uses for note text.
                List<string> oLines = WrapLines(g, oRow.Caption, FontNote(), oMetrics.ContentWidth);
                if (oLines.Count <= nMaxLines)
                {
                    oParts.Add(oRow);
                    return oParts;
                }
                for (int nStart = 0; nStart < oLines.Count; nStart += nMaxLines)
                {
                    int nTake = Math.Min(nMaxLines, oLines.Count - nStart);
                    List<string> oChunk = new List<string>();
                    for (int k = nStart; k <= nStart + nTake - 1; k++)
                    {
                        oChunk.Add(oLines[k]);
                    }
                    Row oR = new Row();
                    oR.Kind = RowKind.NoteText;
                    // Only the kind and the caption are set on note chunks; no other field of the
                    // source row is copied.
                    oR.Caption = string.Join(Environment.NewLine, oChunk.ToArray());
                    oParts.Add(oR);
                }
                return oParts;
            }
            // Every other row kind passes through as one unchanged row.
            oParts.Add(oRow);
            return oParts;
        }

        // Pre-processes a Row list so any FieldRow or NoteText taller than the
        // per-page content area is split into multiple smaller rows that each fit.
        public static List<Row> ExpandRows(Graphics g, List<Row> oRows, PageMetrics oMetrics)
        {
            // Order is kept: each input row is replaced in place by its one or more parts.
            List<Row> oOut = new List<Row>();
            foreach (Row oR in oRows)
            {
                oOut.AddRange(ExpandRow(g, oR, oMetrics));
            }
            return oOut;
        }

        public static float Measure(Graphics g, Row oRow, float nWidth)
        {
            // Returns the full vertical space a row takes, padding and gaps included; Draw
            // receives this same value as nHeight.
            switch (oRow.Kind)
            {
                case RowKind.MainTitle:
                    // Passing the width as an int makes MeasureString wrap the caption; the 14
                    // units are space below the title.
                    SizeF oMain = g.MeasureString(oRow.Caption, FontMainTitle(), (int)nWidth);
                    return oMain.Height + 14f;
                case RowKind.SectionTitle:
                    SizeF oSec = g.MeasureString(oRow.Caption, FontSectionTitle(), (int)nWidth);
                    return oSec.Height + 8f;
                case RowKind.SubTitle:
                    SizeF oSub = g.MeasureString(oRow.Caption, FontSubTitle(), (int)nWidth);
                    return oSub.Height + 4f;
                case RowKind.ValidationStatus:
                    SizeF oVal = g.MeasureString(oRow.Caption, FontValidationStatus(), (int)(nWidth - 2f * ROW_PAD_H));
                    // The width and the padding match the insets in Draw.
                    return oVal.Height + 2f * ROW_PAD_V + 6f;
                case RowKind.FieldRow:
                    // Example: width 500 gives label 160 and value 332; the label text gets 152
                    // and the value text 316, the same rectangles Draw uses.
                    float nLabelW = LabelWidth(nWidth);
                    float nValueW = nWidth - nLabelW - ROW_PAD_H;
                    SizeF oLabel = g.MeasureString(oRow.Label, FontFieldLabel(), (int)(nLabelW - ROW_PAD_H));
                    SizeF oValue = g.MeasureString(oRow.Value, FontFieldValue(), (int)(nValueW - 2f * ROW_PAD_H));
                    // Example: a 14-unit label and a 28-unit value give 28 + 10 = 38, then 41 with
                    // the 3-unit gap; the taller column decides.
                    float nH = Math.Max(oLabel.Height, oValue.Height) + 2f * ROW_PAD_V;
                    if (nH < ROW_MIN_H) { nH = ROW_MIN_H; }
                    // The gap is added after the minimum is applied, so a field row is never
                    // shorter than 24.
                    return nH + ROW_GAP;
                case RowKind.NoteText:
                    SizeF oNote = g.MeasureString(oRow.Caption, FontNote(), (int)nWidth);
                    return oNote.Height + 4f;
                case RowKind.Divider:
                    return 10f;
                case RowKind.Spacer:
                    // Spacer height comes from the row itself; nothing is drawn in it.
                    return oRow.GapSize;
                case RowKind.TableHeader:
                case RowKind.TableRow:
                    // Header and data rows share this path and differ only in font; the tallest
                    // wrapped cell of all five sets the height.
                    float[] aColW = TableColWidths(nWidth);
                    float nTextH = 0f;
                    for (int i = 0; i <= 4; i++)
                    {
                        Font oCellFont;
                        if (oRow.Kind == RowKind.TableHeader)
                        {
                            oCellFont = FontTableHeader();
                        }
                        else
                        {
                            oCellFont = FontTableCell();
                        }
                        // Cells must hold at least five entries, indexed 0 to 4.
                        SizeF oSz = g.MeasureString(oRow.Cells[i], oCellFont, (int)(aColW[i] - 2f * ROW_PAD_H));
                        if (oSz.Height > nTextH) { nTextH = oSz.Height; }
                    }
                    float nRowH = nTextH + 2f * ROW_PAD_V;
                    if (nRowH < ROW_MIN_H) { nRowH = ROW_MIN_H; }
                    return nRowH;
                case RowKind.PlainLines:
                    SizeF oPL = g.MeasureString(oRow.Caption, FontPlainLines(), (int)nWidth);
                    return oPL.Height + 6f;
                case RowKind.TwoColumnAddress:
                    // Two equal columns separated by a gap; each has a heading
                    // above its text block.
                    {
                        // Cells 0 and 2 are the left and right headings, Cells 1 and 3 the text
                        // blocks under them; each column gets half the width after a 20-unit gap.
                        float nGap = 20f;
                        float nColW = (nWidth - nGap) / 2.0F;
                        SizeF oHead0 = g.MeasureString(oRow.Cells[0], FontTwoColHead(), (int)nColW);
                        SizeF oHead1 = g.MeasureString(oRow.Cells[2], FontTwoColHead(), (int)nColW);
                        SizeF oAdr0 = g.MeasureString(oRow.Cells[1], FontFieldValue(), (int)nColW);
                        SizeF oAdr1 = g.MeasureString(oRow.Cells[3], FontFieldValue(), (int)nColW);
                        float nH0 = oHead0.Height + 3f + oAdr0.Height;
                        float nH1 = oHead1.Height + 3f + oAdr1.Height;
                        // The taller of the two columns sets the height, plus 8 units of space
                        // below.
                        return Math.Max(nH0, nH1) + 8f;
                    }
                case RowKind.CompactPosHeader:
                case RowKind.CompactPosRow:
                    float[] aCompColW = CompactPosColWidths(nWidth);
                    float nCompTextH = 0f;
                    // Same font choice as in Draw — must agree so Measure and
                    // Draw stay in sync.
                    Font oCompHeadFont;
                    Font oCompCellFont;
                    // The fit test depends only on the column widths, so every compact row at this
                    // width comes to the same answer here and in Draw.
                    if (CompactPosHeaderFits(g, aCompColW))
                    {
                        oCompHeadFont = FontTableHeader();
                        oCompCellFont = FontTableCell();
                    }
                    else
                    {
                        oCompHeadFont = FontTableHeaderSmall();
                        oCompCellFont = FontTableCellSmall();
                    }
                    for (int i = 0; i <= 6; i++)
                    {
                        Font oF;
                        if (oRow.Kind == RowKind.CompactPosHeader)
                        {
                            oF = oCompHeadFont;
                        }
                        else
                        {
                            oF = oCompCellFont;
                        }
                        // Cells must hold at least seven entries, indexed 0 to 6.
                        SizeF oSzC = g.MeasureString(oRow.Cells[i], oF, (int)(aCompColW[i] - 2f * ROW_PAD_H));
                        if (oSzC.Height > nCompTextH) { nCompTextH = oSzC.Height; }
                    }
                    float nCompRowH = nCompTextH + 2f * ROW_PAD_V;
                    if (nCompRowH < ROW_MIN_H) { nCompRowH = ROW_MIN_H; }
                    return nCompRowH;
                default:
                    // Unknown kinds take no height, and Draw paints nothing for them.
                    return 0f;
            }
        }

        // ------------------------------------------------------------------ draw

        public static void Draw(Graphics g, Row oRow, float nX, float nY, float nWidth, float nHeight)
        {
            // All brushes and the pen are built for this one call and disposed at its end, so a
            // row never relies on objects kept from earlier calls.
            SolidBrush oBrText = new SolidBrush(Theme.ColorText);
            SolidBrush oBrMuted = new SolidBrush(Theme.ColorMuted);
            SolidBrush oBrBrand = new SolidBrush(Theme.ColorBrand);
            SolidBrush oBrFieldBack = new SolidBrush(Theme.ColorFieldBack);
            SolidBrush oBrHeadBack = new SolidBrush(Theme.ColorTableHead);
            Pen oPenLine = new Pen(Theme.ColorLine, 0.75f);

            switch (oRow.Kind)
            {
                case RowKind.MainTitle:
                    g.DrawString(oRow.Caption, FontMainTitle(), oBrText, new RectangleF(nX, nY, nWidth, nHeight));
                    break;
                case RowKind.SectionTitle:
                    g.DrawString(oRow.Caption, FontSectionTitle(), oBrBrand, new RectangleF(nX, nY, nWidth, nHeight));
                    // The underline sits 2 units above the bottom of the space Measure gave the
                    // section title.
                    g.DrawLine(oPenLine, nX, nY + nHeight - 2f, nX + nWidth, nY + nHeight - 2f);
                    break;
                case RowKind.SubTitle:
                    g.DrawString(oRow.Caption, FontSubTitle(), oBrText, new RectangleF(nX, nY, nWidth, nHeight));
                    break;
                case RowKind.ValidationStatus:
                    Color oBack, oFore;
                    // Severity 2 and 1 each have their own background and text color; any other
                    // value, including 0, uses the third pair.
                    if (oRow.IssueSeverity == 2)
                    {
                        oBack = Color.FromArgb(255, 253, 231, 231);
                        oFore = Color.FromArgb(255, 170, 30, 30);
                    }
                    else if (oRow.IssueSeverity == 1)
                    {
                        oBack = Color.FromArgb(255, 255, 244, 214);
                        oFore = Color.FromArgb(255, 150, 100, 0);
                    }
                    else
                    {
                        oBack = Color.FromArgb(255, 229, 247, 235);
                        oFore = Color.FromArgb(255, 30, 120, 60);
                    }
                    SolidBrush oBrBanner = new SolidBrush(oBack);
                    Pen oPenBanner = new Pen(oFore, 1f);
                    SolidBrush oBrFore = new SolidBrush(oFore);
                    g.FillRectangle(oBrBanner, nX, nY, nWidth, nHeight);
                    // The outline uses the text color, and the caption is inset by the padding on
                    // all sides as Measure assumed.
                    g.DrawRectangle(oPenBanner, nX, nY, nWidth, nHeight);
                    g.DrawString(oRow.Caption, FontValidationStatus(), oBrFore,
                        new RectangleF(nX + ROW_PAD_H, nY + ROW_PAD_V, nWidth - 2f * ROW_PAD_H, nHeight - 2f * ROW_PAD_V));
                    oBrBanner.Dispose();
                    oPenBanner.Dispose();
                    oBrFore.Dispose();
                    break;
                case RowKind.FieldRow:
                    SolidBrush oBrBack;
                    if (oRow.IssueSeverity == 2)
                    {
                        oBrBack = new SolidBrush(Color.FromArgb(255, 253, 235, 235));
                    }
                    else if (oRow.IssueSeverity == 1)
                    {
                        oBrBack = new SolidBrush(Color.FromArgb(255, 255, 247, 225));
                    }
                    else
                    {
                        // Without a severity the shared field brush is used, which is disposed
                        // with the others at the end.
                        oBrBack = oBrFieldBack;
                    }
                    float nLabelW = LabelWidth(nWidth);
                    float nValueW = nWidth - nLabelW - ROW_PAD_H;
                    // Only the value column is filled, and ROW_GAP is left out of the height, so a
                    // blank strip separates stacked field rows.
                    g.FillRectangle(oBrBack, nX + nLabelW, nY, nValueW, nHeight - ROW_GAP);
                    RectangleF oRrLabel = new RectangleF(nX, nY + ROW_PAD_V, nLabelW - ROW_PAD_H, nHeight - ROW_GAP - 2f * ROW_PAD_V);
                    RectangleF oRrValue = new RectangleF(nX + nLabelW + ROW_PAD_H, nY + ROW_PAD_V, nValueW - 2f * ROW_PAD_H, nHeight - ROW_GAP - 2f * ROW_PAD_V);
                    // Severity only changes the value background; label and value
                    // text keep their colors.
                    g.DrawString(oRow.Label, FontFieldLabel(), oBrMuted, oRrLabel);
                    g.DrawString(oRow.Value, FontFieldValue(), oBrText, oRrValue);
                    // Only a brush made for a severity row is disposed here; the shared one is
                    // disposed later, so it is never disposed twice.
                    if (oBrBack != oBrFieldBack) { oBrBack.Dispose(); }
                    break;
                case RowKind.NoteText:
                    g.DrawString(oRow.Caption, FontNote(), oBrText, new RectangleF(nX, nY, nWidth, nHeight));
                    break;
                case RowKind.Divider:
                    // The line runs through the middle of the 10 units Measure gives a divider.
                    g.DrawLine(oPenLine, nX, nY + nHeight / 2f, nX + nWidth, nY + nHeight / 2f);
                    break;
                case RowKind.Spacer:
                    break;
                case RowKind.TableHeader:
                case RowKind.TableRow:
                    float[] aColW = TableColWidths(nWidth);
                    if (oRow.Kind == RowKind.TableHeader)
                    {
                        // Only header rows get the filled background; every row draws its own
                        // outline, so adjacent rows share border lines.
                        g.FillRectangle(oBrHeadBack, nX, nY, nWidth, nHeight);
                    }
                    g.DrawRectangle(oPenLine, nX, nY, nWidth, nHeight);
                    float nVx = nX;
                    for (int i = 0; i <= 4; i++)
                    {
                        if (i > 0)
                        {
                            // Separators are drawn at each column's left edge after the first,
                            // since the outline already covers the outer edges.
                            g.DrawLine(oPenLine, nVx, nY, nVx, nY + nHeight);
                        }
                        Font oCellFont;
                        if (oRow.Kind == RowKind.TableHeader)
                        {
                            oCellFont = FontTableHeader();
                        }
                        else
                        {
                            oCellFont = FontTableCell();
                        }
                        g.DrawString(oRow.Cells[i], oCellFont, oBrText,
                            new RectangleF(nVx + ROW_PAD_H, nY + ROW_PAD_V, aColW[i] - 2f * ROW_PAD_H, nHeight - 2f * ROW_PAD_V));
                        // The running x moves by this column's width, so cell rectangles match the
                        // widths Measure wrapped against.
                        nVx += aColW[i];
                    }
                    break;
                case RowKind.PlainLines:
                    g.DrawString(oRow.Caption, FontPlainLines(), oBrText, new RectangleF(nX, nY, nWidth, nHeight));
                    break;
                case RowKind.TwoColumnAddress:
                    // Same two-column layout as Measure.
                    {
                        float nGap = 20f;
                        float nColW = (nWidth - nGap) / 2.0F;
                        // Headings get a fixed 16-unit box and the text blocks start 15 units
                        // down, independent of the heading height Measure used.
                        g.DrawString(oRow.Cells[0], FontTwoColHead(), oBrBrand,
                            new RectangleF(nX, nY, nColW, 16f));
                        g.DrawString(oRow.Cells[1], FontFieldValue(), oBrText,
                            new RectangleF(nX, nY + 15f, nColW, nHeight - 15f));
                        g.DrawString(oRow.Cells[2], FontTwoColHead(), oBrBrand,
                            new RectangleF(nX + nColW + nGap, nY, nColW, 16f));
                        g.DrawString(oRow.Cells[3], FontFieldValue(), oBrText,
                            new RectangleF(nX + nColW + nGap, nY + 15f, nColW, nHeight - 15f));
                    }
                    break;
                case RowKind.CompactPosHeader:
                case RowKind.CompactPosRow:
                    float[] aCompColW = CompactPosColWidths(nWidth);
                    if (oRow.Kind == RowKind.CompactPosHeader)
                    {
                        g.FillRectangle(oBrHeadBack, nX, nY, nWidth, nHeight);
                    }
                    g.DrawRectangle(oPenLine, nX, nY, nWidth, nHeight);
                    float nCompVx = nX;
                    Font oDrawCompHead;
                    Font oDrawCompCell;
                    // Same test as in Measure, repeated here, so both pick the same fonts for this
                    // width.
                    if (CompactPosHeaderFits(g, aCompColW))
                    {
                        oDrawCompHead = FontTableHeader();
                        oDrawCompCell = FontTableCell();
                    }
                    else
                    {
                        oDrawCompHead = FontTableHeaderSmall();
                        oDrawCompCell = FontTableCellSmall();
                    }
                    for (int i = 0; i <= 6; i++)
                    {
                        if (i > 0)
                        {
                            g.DrawLine(oPenLine, nCompVx, nY, nCompVx, nY + nHeight);
                        }
                        Font oF;
                        if (oRow.Kind == RowKind.CompactPosHeader)
                        {
                            oF = oDrawCompHead;
                        }
                        else
                        {
                            oF = oDrawCompCell;
                        }
                        g.DrawString(oRow.Cells[i], oF, oBrText,
                            new RectangleF(nCompVx + ROW_PAD_H, nY + ROW_PAD_V, aCompColW[i] - 2f * ROW_PAD_H, nHeight - 2f * ROW_PAD_V));
                        nCompVx += aCompColW[i];
                    }
                    break;
            }
            // Disposed after the switch, so every case, including Spacer and unknown kinds, frees
            // these objects.
            oBrText.Dispose();
            oBrMuted.Dispose();
            oBrBrand.Dispose();
            oBrFieldBack.Dispose();
            oBrHeadBack.Dispose();
            oPenLine.Dispose();
        }

        // -------------------------------------------------------------- page chrome

        public static void DrawHeader(Graphics g, PageMetrics oMetrics, Invoice oInv)
        {
            SolidBrush oBrBrand = new SolidBrush(Theme.ColorBrand);
            SolidBrush oBrText = new SolidBrush(Theme.ColorText);
            SolidBrush oBrMuted = new SolidBrush(Theme.ColorMuted);
            Pen oPenLine = new Pen(Theme.ColorLine, 1f);

            // The header starts at the top margin, above ContentTop where row drawing begins.
            float nY = oMetrics.MarginTop;
            // Brand dot + document label in the upper-left, reference right-aligned
            // on the same line.
            string cLabel = InvoiceLayoutBuilder.KindLabel(oInv);
            // A 16-unit filled circle marks the left edge, with the upper-case label drawn 22
            // units to its right.
            g.FillEllipse(oBrBrand, oMetrics.MarginLeft, nY + 3f, 16f, 16f);
            g.DrawString(cLabel.ToUpper(), FontHeaderBrand(), oBrBrand, oMetrics.MarginLeft + 22f, nY - 3f);
            // Reference line reads label, invoice number and issue date, right-aligned across the
            // content width.
            string cRef = cLabel + " " + oInv.InvoiceNumber + " vom " + oInv.IssueDate;
            StringFormat oRight = new StringFormat();
            oRight.Alignment = StringAlignment.Far;
            // Far alignment inside a box spanning the whole content width puts the text against
            // the right margin.
            g.DrawString(cRef, FontHeaderRef(), oBrText, new RectangleF(oMetrics.MarginLeft, nY, oMetrics.ContentWidth, 14f), oRight);
            // Sub-header is a single short line right under the ref row.
            g.DrawString("(Bildliche Darstellung der E-Rechnung)", FontHeaderSub(), oBrMuted, new RectangleF(oMetrics.MarginLeft, nY + 13f, oMetrics.ContentWidth, 12f), oRight);
            // Divider sits just above the content area so the first data row never
            // overlaps it.
            g.DrawLine(oPenLine, oMetrics.MarginLeft, nY + oMetrics.HeaderHeight - 6f, oMetrics.PageWidth - oMetrics.MarginRight, nY + oMetrics.HeaderHeight - 6f);
            oBrBrand.Dispose();
            oBrText.Dispose();
            oBrMuted.Dispose();
            oPenLine.Dispose();
            oRight.Dispose();
        }

        public static void DrawFooter(Graphics g, PageMetrics oMetrics, Invoice oInv, int nPageNo, int nPageCount)
        {
            SolidBrush oBrMuted = new SolidBrush(Theme.ColorMuted);
            Pen oPenLine = new Pen(Theme.ColorLine, 0.75f);
            // The footer band is measured upward from the bottom margin, and its divider is drawn
            // at the band's top.
            float nY = oMetrics.PageHeight - oMetrics.MarginBottom - oMetrics.FooterHeight;
            g.DrawLine(oPenLine, oMetrics.MarginLeft, nY, oMetrics.PageWidth - oMetrics.MarginRight, nY);
            // Left footer text names the document kind and number; the page counter on the same
            // baseline is right-aligned.
            g.DrawString("Erstellt mit xREViewer  •  " + InvoiceLayoutBuilder.KindLabel(oInv) + " " + oInv.InvoiceNumber, FontFooter(), oBrMuted, oMetrics.MarginLeft, nY + 8f);
            StringFormat oRight = new StringFormat();
            oRight.Alignment = StringAlignment.Far;
            g.DrawString("Seite " + nPageNo.ToString() + " von " + nPageCount.ToString(), FontFooter(), oBrMuted, new RectangleF(oMetrics.MarginLeft, nY + 8f, oMetrics.ContentWidth, 12f), oRight);
            oBrMuted.Dispose();
            oPenLine.Dispose();
            oRight.Dispose();
        }

        // ---------------------------------------------- pagination -----

        public static List<int> Paginate(Graphics g, List<Row> oRows, PageMetrics oMetrics)
        {
            // Returns the first row index of each page; index 0 always starts page one, even for
            // an empty row list.
            List<int> oOut = new List<int>();
            oOut.Add(0);
            float nUsed = 0f;
            float nCap = oMetrics.ContentHeight;
            for (int i = 0; i <= oRows.Count - 1; i++)
            {
                float nH = Measure(g, oRows[i], oMetrics.ContentWidth);
                float nNextRowH;
                // A section or sub title is counted together with the row after it, so a title
                // never ends a page without the first row below it.
                if ((oRows[i].Kind == RowKind.SectionTitle || oRows[i].Kind == RowKind.SubTitle) && i < oRows.Count - 1)
                {
                    nNextRowH = Measure(g, oRows[i + 1], oMetrics.ContentWidth);
                }
                else
                {
                    nNextRowH = 0f;
                }
                // A break only happens when the page already holds rows, so a row taller than the
                // page still gets placed, alone, and overflows.
                if (nUsed > 0f && nUsed + nH + nNextRowH > nCap)
                {
                    // Example: capacity 700 with 690 used and a 20-unit row makes that row start
                    // the next page, and the count resets to zero.
                    oOut.Add(i);
                    nUsed = 0f;
                }
                // The title's following row is only used in the test; it adds its own height when
                // the loop reaches it.
                nUsed += nH;
            }
            return oOut;
        }

        public static void DrawPage(Graphics g, List<Row> oRows, PageMetrics oMetrics, Invoice oInv, int nStartRow, int nEndRowExclusive, int nPageNo, int nPageCount)
        {
            // Smoothing and ClearType grid fitting are set before any drawing so shapes and text
            // on the page use them.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // White page background.
            g.FillRectangle(Brushes.White, 0f, 0f, oMetrics.PageWidth, oMetrics.PageHeight);
            DrawHeader(g, oMetrics, oInv);
            DrawFooter(g, oMetrics, oInv, nPageNo, nPageCount);
            // Rows start at ContentTop and stack downward with no extra spacing; all gaps come
            // from the heights Measure returns.
            float nY = oMetrics.ContentTop;
            for (int i = nStartRow; i <= nEndRowExclusive - 1; i++)
            {
                // Heights are measured again here instead of reusing Paginate's, so each row is
                // drawn into the space Measure gives it at this width.
                float nH = Measure(g, oRows[i], oMetrics.ContentWidth);
                Draw(g, oRows[i], oMetrics.MarginLeft, nY, oMetrics.ContentWidth, nH);
                nY += nH;
            }
        }
    }
}
