using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;

namespace XReViewer
{
public static class Program
{
	[STAThread]
	public static void Main(string[] aArgs)
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		// The first argument, if any, is the file opened at start.
		Application.Run(new MainForm(aArgs.Length > 0 ? aArgs[0] : ""));
	}
}

/// <summary>
/// Opens an invoice (XML, PDF with embedded XML, or a drop), shows its pages one under the other
/// in a scrolling area, switches between the detailed and the compact layout, prints and sends
/// the invoice to the online validator.
/// </summary>
public class MainForm : Form
{
	private const string APP_TITLE = "xREViewer";
	// Page images use 100 dpi, so one pixel is one hundredth of an inch, the unit of PageMetrics
	// and of a PrintDocument, and fonts measure the same on screen and paper.
	private const float PAGE_DPI = 100f;
	private const int PAGE_GAP = 12;

	private readonly PageMetrics oMetrics = new PageMetrics();
	private readonly Panel oPagePanel;
	private readonly ToolStripMenuItem oCompactItem;
	private readonly string cStartFile;
	private Invoice oInvoice = null;
	// The XML the invoice was read from; for a PDF the XML taken out of it.
	private string cXmlFile = "";
	private List<Row> oPrintRows = null;
	private List<int> oPrintStarts = null;
	private int nPrintPage = 0;

	public MainForm(string cFile)
	{
		cStartFile = cFile;
		Text = APP_TITLE;
		Size = new Size(920, 1000);
		AllowDrop = true;

		MenuStrip loMenu = new MenuStrip();
		ToolStripMenuItem loFileMenu = new ToolStripMenuItem("Datei");
		loFileMenu.DropDownItems.Add("Öffnen…", null, OnOpenClick);
		loFileMenu.DropDownItems.Add("Drucken…", null, OnPrintClick);
		loFileMenu.DropDownItems.Add("Online prüfen…", null, OnOnlineClick);
		loFileMenu.DropDownItems.Add(new ToolStripSeparator());
		loFileMenu.DropDownItems.Add("Beenden", null, delegate { Close(); });
		ToolStripMenuItem loViewMenu = new ToolStripMenuItem("Ansicht");
		oCompactItem = new ToolStripMenuItem("Kompakte Darstellung");
		oCompactItem.CheckOnClick = true;
		oCompactItem.CheckedChanged += delegate { ShowPages(); };
		loViewMenu.DropDownItems.Add(oCompactItem);
		loMenu.Items.Add(loFileMenu);
		loMenu.Items.Add(loViewMenu);

		oPagePanel = new Panel();
		oPagePanel.Dock = DockStyle.Fill;
		oPagePanel.AutoScroll = true;
		oPagePanel.BackColor = Color.FromArgb(255, 128, 128, 128);

		Controls.Add(oPagePanel);
		Controls.Add(loMenu);
		MainMenuStrip = loMenu;

		DragEnter += OnDragEnter;
		DragDrop += OnDragDrop;
	}

	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		if (!string.IsNullOrEmpty(cStartFile))
		{
			OpenFile(cStartFile);
		}
	}

	/// <summary>
	/// Opens an XML invoice or a PDF with an embedded one. On failure the user gets a message and
	/// the window keeps what it showed before.
	/// </summary>
	internal bool OpenFile(string cPath)
	{
		string cXml = cPath;
		if (PdfXmlExtractor.IsPdfFile(cPath))
		{
			cXml = PdfXmlExtractor.ExtractEmbeddedXml(cPath);
			if (string.IsNullOrEmpty(cXml))
			{
				ShowMessage("Die PDF-Datei enthält keine eingebettete E-Rechnung oder konnte nicht gelesen werden:" + Environment.NewLine + cPath, MessageBoxIcon.Warning);
				return false;
			}
		}

		Invoice loInvoice;
		try
		{
			loInvoice = InvoiceParser.ParseFile(cXml);
		}
		catch (Exception loErr)
		{
			ShowMessage("Die Datei konnte nicht gelesen werden:" + Environment.NewLine + cPath + Environment.NewLine + loErr.Message, MessageBoxIcon.Error);
			return false;
		}
		if (loInvoice == null)
		{
			ShowMessage("Die Datei ist keine E-Rechnung (UBL oder CII):" + Environment.NewLine + cPath, MessageBoxIcon.Warning);
			return false;
		}

		oInvoice = loInvoice;
		cXmlFile = cXml;
		Text = APP_TITLE + " - " + Path.GetFileName(cPath);
		ShowPages();
		return true;
	}

	/// <summary>
	/// Builds the rows of the chosen layout, splits rows taller than a page and returns the start
	/// row of each page.
	/// </summary>
	private List<int> LayoutPages(Graphics g, out List<Row> oRows)
	{
		List<Row> loRows = oCompactItem.Checked ? InvoiceLayoutBuilder.BuildCompact(oInvoice) : InvoiceLayoutBuilder.Build(oInvoice);
		oRows = DocumentPainter.ExpandRows(g, loRows, oMetrics);
		return DocumentPainter.Paginate(g, oRows, oMetrics);
	}

	private static int PageEnd(List<int> oStarts, List<Row> oRows, int nPage)
	{
		return nPage + 1 < oStarts.Count ? oStarts[nPage + 1] : oRows.Count;
	}

	private Bitmap NewPageImage()
	{
		Bitmap loImage = new Bitmap((int)oMetrics.PageWidth, (int)oMetrics.PageHeight);
		loImage.SetResolution(PAGE_DPI, PAGE_DPI);
		return loImage;
	}

	private void ShowPages()
	{
		if (oInvoice == null)
		{
			return;
		}
		// Disposing a page box also takes it out of the panel.
		while (oPagePanel.Controls.Count > 0)
		{
			PictureBox loBox = (PictureBox)oPagePanel.Controls[0];
			loBox.Image.Dispose();
			loBox.Dispose();
		}

		List<Row> loRows;
		List<int> loStarts;
		using (Bitmap loProbe = NewPageImage())
		using (Graphics g = Graphics.FromImage(loProbe))
		{
			loStarts = LayoutPages(g, out loRows);
		}

		int nY = PAGE_GAP;
		for (int i = 0; i <= loStarts.Count - 1; i++)
		{
			Bitmap loImage = NewPageImage();
			using (Graphics g = Graphics.FromImage(loImage))
			{
				DocumentPainter.DrawPage(g, loRows, oMetrics, oInvoice, loStarts[i], PageEnd(loStarts, loRows, i), i + 1, loStarts.Count);
			}
			PictureBox loBox = new PictureBox();
			loBox.Image = loImage;
			loBox.Size = loImage.Size;
			loBox.Location = new Point(PAGE_GAP + oPagePanel.AutoScrollPosition.X, nY + oPagePanel.AutoScrollPosition.Y);
			oPagePanel.Controls.Add(loBox);
			nY += loImage.Height + PAGE_GAP;
		}
	}

	private void OnOpenClick(object sender, EventArgs e)
	{
		using (OpenFileDialog loDialog = new OpenFileDialog())
		{
			loDialog.Filter = "E-Rechnungen (*.xml;*.pdf)|*.xml;*.pdf|Alle Dateien (*.*)|*.*";
			if (loDialog.ShowDialog(this) == DialogResult.OK)
			{
				OpenFile(loDialog.FileName);
			}
		}
	}

	private void OnDragEnter(object sender, DragEventArgs e)
	{
		if (e.Data.GetDataPresent(DataFormats.FileDrop) || OutlookDragHelper.HasAttachments(e.Data))
		{
			e.Effect = DragDropEffects.Copy;
		}
		else
		{
			e.Effect = DragDropEffects.None;
		}
	}

	/// <summary>
	/// Opens the first dropped .xml or .pdf file, or the first attachment dragged from Outlook.
	/// </summary>
	internal void OnDragDrop(object sender, DragEventArgs e)
	{
		if (OutlookDragHelper.HasAttachments(e.Data))
		{
			string[] laAttachments = OutlookDragHelper.ExtractAttachments(e.Data);
			if (laAttachments.Length > 0)
			{
				OpenFile(laAttachments[0]);
			}
			return;
		}
		string[] laFiles = e.Data.GetData(DataFormats.FileDrop) as string[];
		if (laFiles == null)
		{
			return;
		}
		foreach (string cFile in laFiles)
		{
			if (PdfXmlExtractor.IsPdfFile(cFile) || cFile.ToUpperInvariant().EndsWith(".XML"))
			{
				OpenFile(cFile);
				return;
			}
		}
	}

	private void OnPrintClick(object sender, EventArgs e)
	{
		if (oInvoice == null)
		{
			ShowMessage("Es ist keine Rechnung geöffnet.", MessageBoxIcon.Information);
			return;
		}
		using (PrintDialog loDialog = new PrintDialog())
		{
			loDialog.UseEXDialog = true;
			if (loDialog.ShowDialog(this) == DialogResult.OK)
			{
				PrintInvoice(loDialog.PrinterSettings);
			}
		}
	}

	/// <summary>
	/// Prints the current layout, each page drawn with the same PageMetrics as on screen.
	/// </summary>
	internal void PrintInvoice(PrinterSettings oSettings)
	{
		using (PrintDocument loDocument = new PrintDocument())
		{
			loDocument.PrinterSettings = oSettings;
			loDocument.DocumentName = Text;
			loDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
			nPrintPage = 0;
			loDocument.PrintPage += OnPrintPage;
			loDocument.Print();
		}
	}

	private void OnPrintPage(object sender, PrintPageEventArgs e)
	{
		// Mono's print surface places text in points but shapes in hundredths of an inch, and clips
		// text in layout rectangles away. In points scaled to hundredths of an inch both agree.
		// Mono hands every page the same Graphics, so the scale starts anew on each page.
		if (Type.GetType("Mono.Runtime") != null)
		{
			e.Graphics.PageUnit = GraphicsUnit.Point;
			e.Graphics.ResetTransform();
			e.Graphics.ScaleTransform(0.72f, 0.72f);
		}
		// The layout is measured on the printer's own Graphics when the first page is printed.
		if (nPrintPage == 0)
		{
			oPrintStarts = LayoutPages(e.Graphics, out oPrintRows);
		}
		DocumentPainter.DrawPage(e.Graphics, oPrintRows, oMetrics, oInvoice, oPrintStarts[nPrintPage], PageEnd(oPrintStarts, oPrintRows, nPrintPage), nPrintPage + 1, oPrintStarts.Count);
		nPrintPage++;
		e.HasMorePages = nPrintPage < oPrintStarts.Count;
	}

	private void OnOnlineClick(object sender, EventArgs e)
	{
		if (oInvoice == null)
		{
			ShowMessage("Es ist keine Rechnung geöffnet.", MessageBoxIcon.Information);
			return;
		}
		Cursor = Cursors.WaitCursor;
		OnlineRunResult loResult = OnlineValidator.Validate(cXmlFile);
		Cursor = Cursors.Default;
		if (!loResult.Success)
		{
			ShowMessage("Die Online-Prüfung ist fehlgeschlagen:" + Environment.NewLine + loResult.ErrorMessage, MessageBoxIcon.Error);
			return;
		}

		string cText = "Die Rechnung ist " + (loResult.Valid ? "gültig" : "ungültig") + "."
			+ Environment.NewLine + loResult.ValidityExplanation + Environment.NewLine + Environment.NewLine
			+ "Die Rechnung ist " + (loResult.Acceptable ? "akzeptabel" : "nicht akzeptabel") + "."
			+ Environment.NewLine + loResult.AcceptabilityExplanation;
		if (!string.IsNullOrEmpty(loResult.ReportHtml))
		{
			string cReport = Path.Combine(Path.GetTempPath(), "xREViewer_Pruefbericht_" + Guid.NewGuid().ToString("N") + ".html");
			try
			{
				File.WriteAllText(cReport, loResult.ReportHtml);
				Process.Start(cReport);
			}
			catch
			{
				cText += Environment.NewLine + Environment.NewLine + "Der Prüfbericht konnte nicht geöffnet werden. Er liegt unter:" + Environment.NewLine + cReport;
			}
		}
		ShowMessage(cText, loResult.Valid ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
	}

	private void ShowMessage(string cText, MessageBoxIcon eIcon)
	{
		CenteredMessageBox.Show(this, cText, APP_TITLE, MessageBoxButtons.OK, eIcon);
	}
}

} // end of namespace XReViewer
