/*
 * Gathers static helpers for an invoice viewer. OnlineValidator posts an XML file as multipart
 * form data to a validation web service and maps its JSON verdict into an OnlineRunResult.
 * OutlookDragHelper copies files from a dragged FileGroupDescriptorW/FileContents data object into
 * uniquely named temp files. PdfXmlExtractor scans raw PDF bytes for /EmbeddedFile streams,
 * inflates flate-encoded ones, and writes the first stream that InvoiceParser recognizes to a temp
 * file. CenteredMessageBox hooks one MessageBox.Show so the dialog opens centered over its owner.
 * Temp files are returned as paths and are not deleted by this code.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Web.Script.Serialization;

namespace XReViewer
{
public static class OnlineValidator
{
	private const string API_URL = "https://erechnungsvalidator.service-bw.de/api/validate";

	/// <summary>
	/// Runs once, before the first Validate, and sets TLS 1.2 for the whole process; a failure is
	/// swallowed so the class still loads.
	/// </summary>
	static OnlineValidator()
	{
		try
		{
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		}
		catch
		{
		}
	}

	/// <summary>
	/// Returns a result object instead of throwing: any exception becomes an ErrorMessage with
	/// Success false. A non-success HTTP status returns early with only ErrorMessage set. Both
	/// async calls are awaited with .Result, so the calling thread blocks for up to the one-minute
	/// timeout.
	/// </summary>
	public static OnlineRunResult Validate(string cXmlFile)
	{
		OnlineRunResult loResult = new OnlineRunResult();
		HttpClient loClient = null;
		MultipartFormDataContent loForm = null;
		HttpResponseMessage loResponse = null;
		try
		{
			loClient = new HttpClient();
			loClient.Timeout = new TimeSpan(0, 1, 0);

			byte[] laContent = File.ReadAllBytes(cXmlFile);
			ByteArrayContent loContent = new ByteArrayContent(laContent);
			loContent.Headers.ContentType = new MediaTypeHeaderValue("application/xml");

			loForm = new MultipartFormDataContent();
			// The part carries only the file name, never the directory, under the form field name
			// the service reads.
			loForm.Add(loContent, "erechnung", Path.GetFileName(cXmlFile));

			loResponse = loClient.PostAsync(ServiceUrl(), loForm).Result;
			if (!loResponse.IsSuccessStatusCode)
			{
				loResult.ErrorMessage = "Der Online-Validator antwortete mit Status " + loResponse.StatusCode.ToString() + ".";
				return loResult;
			}

			string cJson = loResponse.Content.ReadAsStringAsync().Result;

			JavaScriptSerializer loSer = new JavaScriptSerializer();
			loSer.MaxJsonLength = Int32.MaxValue;
			// A body that is not a JSON object, or that lacks a "validation" object, throws here.
			// The catch below reports it as a failed run.
			Dictionary<string, object> loRoot = (Dictionary<string, object>)loSer.DeserializeObject(cJson);
			Dictionary<string, object> loValidation = (Dictionary<string, object>)loRoot["validation"];

			loResult.Success = true;
			// "valid" and "acceptable" must be JSON booleans; a missing key or other type throws.
			// The three text fields fall back to "" through AsString.
			loResult.Valid = (bool)loValidation["valid"];
			loResult.Acceptable = (bool)loValidation["acceptable"];
			loResult.ValidityExplanation = AsString(loValidation, "validityExplanation");
			loResult.AcceptabilityExplanation = AsString(loValidation, "acceptabilityExplanation");
			loResult.ReportHtml = AsString(loValidation, "report");
		}
		catch (Exception loErr)
		{
			loResult.Success = false;
			loResult.ErrorMessage = loErr.Message;
		}
		finally
		{
			// The response, the form with the file content, and the client are released on every
			// path.
			if (loResponse != null) { loResponse.Dispose(); }
			if (loForm != null) { loForm.Dispose(); }
			if (loClient != null) { loClient.Dispose(); }
		}
		return loResult;
	}

	/// <summary>
	/// The appSettings key OnlineValidatorUrl of XReViewer.exe.config, read at each call; API_URL
	/// without it.
	/// </summary>
	private static string ServiceUrl()
	{
		// The config of the running assembly is opened on each call. A present key with an empty
		// value yields an empty URL, not API_URL.
		KeyValueConfigurationElement loSetting = ConfigurationManager.OpenExeConfiguration(typeof(OnlineValidator).Assembly.Location).AppSettings.Settings["OnlineValidatorUrl"];
		return loSetting == null ? API_URL : loSetting.Value;
	}

	/// <summary>
	/// Yields "" for a missing key or a JSON null; any other value goes through ToString, so a
	/// number 5 becomes "5".
	/// </summary>
	private static string AsString(Dictionary<string, object> oDict, string cKey)
	{
		object loVal;
		if (oDict.TryGetValue(cKey, out loVal) && loVal != null)
		{
			return loVal.ToString();
		}
		return "";
	}
}

public static class Ux
{
	public static string AE_UP { get; set; }
	public static string AE_LO { get; set; }
	public static string OE_UP { get; set; }
	public static string OE_LO { get; set; }
	public static string UE_UP { get; set; }
	public static string UE_LO { get; set; }
	public static string SZ    { get; set; }
	public static string EURO  { get; set; }
	public static string BULLET{ get; set; }

	/// <summary>
	/// Each value is one character built from its Unicode code point, so the strings do not depend
	/// on the encoding of this source file.
	/// </summary>
	static Ux()
	{
		AE_UP = Convert.ToChar(0xC4).ToString();
		AE_LO = Convert.ToChar(0xE4).ToString();
		OE_UP = Convert.ToChar(0xD6).ToString();
		OE_LO = Convert.ToChar(0xF6).ToString();
		UE_UP = Convert.ToChar(0xDC).ToString();
		UE_LO = Convert.ToChar(0xFC).ToString();
		SZ    = Convert.ToChar(0xDF).ToString();
		EURO  = Convert.ToChar(0x20AC).ToString();
		BULLET= Convert.ToChar(0x2022).ToString();
	}
}

public static class OutlookDragHelper
{
	/// <summary>
	/// Layout of the FileGroupDescriptorW block after its 4-byte count: each entry spans
	/// FILEDESCRIPTOR_SIZE bytes, and its UTF-16 file name starts FILENAME_OFFSET bytes into the
	/// entry.
	/// </summary>
	private const int FILEDESCRIPTOR_SIZE = 592;
	private const int FILENAME_OFFSET     = 72;
	private const int READ_CHUNK_SIZE     = 65536;

	/// <summary>Locks a global memory handle; Returns a pointer to the data.</summary>
	/// <param name="hMem">Handle to the global memory object to be locked.</param>
	/// <returns>Returns a pointer to the data.</returns>
	[DllImport("kernel32.dll")]
	public static extern IntPtr GlobalLock(IntPtr hMem);

	/// <summary>Decrements the lock count associated with a memory object that was allocated with GMEM_MOVEABLE.</summary>
	/// <param name="hMem">Handle to the global memory object.</param>
	/// <returns>To retrieve extended error information, call GetLastError.</returns>
	[DllImport("kernel32.dll")]
	public static extern bool GlobalUnlock(IntPtr hMem);

	/// <summary>Frees an STGMEDIUM.</summary>
	/// <param name="pMedium">The STGMEDIUM to be freed.</param>
	[DllImport("ole32.dll")]
	public static extern void ReleaseStgMedium(ref System.Runtime.InteropServices.ComTypes.STGMEDIUM pMedium);

	/// <summary>
	/// Only checks that the descriptor format is offered. It returns false for null data or when
	/// the query throws, and the file contents are not touched.
	/// </summary>
	public static bool HasAttachments(System.Windows.Forms.IDataObject oData)
	{
		if (oData == null)
		{
			return false;
		}
		try
		{
			return oData.GetDataPresent("FileGroupDescriptorW");
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Reads all descriptor names first, then pulls each file by its index. Files that fail are
	/// skipped, so the result can be shorter than the count and its positions need not match
	/// descriptor indexes. Any early failure gives an empty array.
	/// </summary>
	public static string[] ExtractAttachments(System.Windows.Forms.IDataObject oData)
	{
		List<string> loFiles = new List<string>();
		System.Runtime.InteropServices.ComTypes.IDataObject loComData;

		try
		{
			loComData = (System.Runtime.InteropServices.ComTypes.IDataObject)oData;
		}
		catch
		{
			return loFiles.ToArray();
		}
		if (loComData == null)
		{
			return loFiles.ToArray();
		}

		string[] laNames;
		int nCount = ReadFileNames(loComData, out laNames);
		if (nCount <= 0)
		{
			return loFiles.ToArray();
		}

		for (int i = 0; i <= nCount - 1; i++)
		{
			string cTemp = ExtractOneFile(loComData, i, laNames[i]);
			if (!string.IsNullOrEmpty(cTemp))
			{
				loFiles.Add(cTemp);
			}
		}
		return loFiles.ToArray();
	}

	/// <summary>
	/// Requests the whole descriptor (lindex -1) as an HGLOBAL and returns the entry count with the
	/// names. It returns 0 when the data is missing, unlockable, empty or unreadable; in that case
	/// aNames may stay null.
	/// </summary>
	private static int ReadFileNames(System.Runtime.InteropServices.ComTypes.IDataObject oComData, out string[] aNames)
	{
		aNames = null;

		int nFormatId = DataFormats.GetFormat("FileGroupDescriptorW").Id;

		System.Runtime.InteropServices.ComTypes.FORMATETC loFormat;
		loFormat.cfFormat = (short)nFormatId;
		loFormat.ptd = IntPtr.Zero;
		loFormat.dwAspect = System.Runtime.InteropServices.ComTypes.DVASPECT.DVASPECT_CONTENT;
		loFormat.lindex = -1;
		loFormat.tymed = System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL;

		System.Runtime.InteropServices.ComTypes.STGMEDIUM loMedium;
		try
		{
			oComData.GetData(ref loFormat, out loMedium);
		}
		catch
		{
			return 0;
		}

		IntPtr lpBytes = IntPtr.Zero;
		int nCount = 0;
		try
		{
			// The pointer is valid only until GlobalUnlock in the finally block, so every name is
			// copied into a managed string before then.
			lpBytes = GlobalLock(loMedium.unionmember);
			if (lpBytes == IntPtr.Zero)
			{
				return 0;
			}
			nCount = Marshal.ReadInt32(lpBytes, 0);
			if (nCount <= 0)
			{
				nCount = 0;
				return 0;
			}
			aNames = new string[nCount];
			for (int i = 0; i <= nCount - 1; i++)
			{
				// Example: entry 1 starts after the 4-byte count and entry 0, so its name is read
				// at 4 + 592 + 72 = 668.
				int nOffset = 4 + (i * FILEDESCRIPTOR_SIZE) + FILENAME_OFFSET;
				aNames[i] = Marshal.PtrToStringUni(IntPtr.Add(lpBytes, nOffset));
			}
			return nCount;
		}
		catch
		{
			return 0;
		}
		finally
		{
			// Unlock happens only when the lock succeeded, but the medium is released whenever
			// GetData returned one.
			if (lpBytes != IntPtr.Zero)
			{
				GlobalUnlock(loMedium.unionmember);
			}
			try
			{
				ReleaseStgMedium(ref loMedium);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Asks for the FileContents of entry nIndex as an IStream and copies it to a temp file. It
	/// returns the file's path, or "" on any failure.
	/// </summary>
	private static string ExtractOneFile(System.Runtime.InteropServices.ComTypes.IDataObject oComData, int nIndex, string cFileName)
	{
		int nFormatId = DataFormats.GetFormat("FileContents").Id;

		System.Runtime.InteropServices.ComTypes.FORMATETC loFormat;
		loFormat.cfFormat = (short)nFormatId;
		loFormat.ptd = IntPtr.Zero;
		loFormat.dwAspect = System.Runtime.InteropServices.ComTypes.DVASPECT.DVASPECT_CONTENT;
		loFormat.lindex = nIndex;
		loFormat.tymed = System.Runtime.InteropServices.ComTypes.TYMED.TYMED_ISTREAM;

		System.Runtime.InteropServices.ComTypes.STGMEDIUM loMedium;
		try
		{
			oComData.GetData(ref loFormat, out loMedium);
		}
		catch
		{
			return "";
		}

		try
		{
			// A provider may hand back another medium type or a null pointer; only a stream is
			// handled here.
			if (loMedium.tymed != System.Runtime.InteropServices.ComTypes.TYMED.TYMED_ISTREAM || loMedium.unionmember == IntPtr.Zero)
			{
				return "";
			}

			System.Runtime.InteropServices.ComTypes.IStream loStream = (System.Runtime.InteropServices.ComTypes.IStream)Marshal.GetObjectForIUnknown(loMedium.unionmember);

			// The GUID prefix keeps two attachments with the same name from overwriting each
			// other. Example: "Rechnung.xml" becomes xREViewer_Outlook_<32 hex
			// digits>_Rechnung.xml.
			string cTempFile = Path.Combine(Path.GetTempPath(), "xREViewer_Outlook_" + Guid.NewGuid().ToString("N") + "_" + SafeFileName(cFileName));
			if (SaveStreamToFile(loStream, cTempFile))
			{
				return cTempFile;
			}
			return "";
		}
		catch
		{
			return "";
		}
		finally
		{
			try
			{
				ReleaseStgMedium(ref loMedium);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Copies the stream in 64 KiB chunks. A zero-byte read or a read shorter than the buffer ends
	/// the copy. If a read throws, the method returns false and the partly written file stays on
	/// disk. If the FileStream cannot be created, the exception reaches ExtractOneFile's catch.
	/// </summary>
	private static bool SaveStreamToFile(System.Runtime.InteropServices.ComTypes.IStream oStream, string cTempFile)
	{
		FileStream loFileStream = new FileStream(cTempFile, FileMode.Create, FileAccess.Write);
		bool lbSuccess = false;

		try
		{
			byte[] laBuffer = new byte[READ_CHUNK_SIZE];
			// IStream.Read reports its byte count through a native pointer. The count is reset to
			// 0 before each read, so a call that does not write it counts as end of stream.
			IntPtr lpBytesRead = Marshal.AllocHGlobal(4);
			try
			{
				bool lbEof = false;
				while (!lbEof)
				{
					Marshal.WriteInt32(lpBytesRead, 0);
					oStream.Read(laBuffer, laBuffer.Length, lpBytesRead);
					int nBytesRead = Marshal.ReadInt32(lpBytesRead);
					if (nBytesRead <= 0)
					{
						lbEof = true;
					}
					else
					{
						loFileStream.Write(laBuffer, 0, nBytesRead);
						if (nBytesRead < laBuffer.Length)
						{
							lbEof = true;
						}
					}
				}
				lbSuccess = true;
			}
			finally
			{
				Marshal.FreeHGlobal(lpBytesRead);
			}
		}
		catch
		{
			lbSuccess = false;
		}
		finally
		{
			loFileStream.Close();
		}

		return lbSuccess;
	}

	/// <summary>
	/// Null or empty names become "anhang.xml"; every character that is invalid in a file name is
	/// replaced with '_'.
	/// </summary>
	private static string SafeFileName(string cName)
	{
		if (string.IsNullOrEmpty(cName))
		{
			return "anhang.xml";
		}
		string cResult = cName;
		char[] laInvalid = Path.GetInvalidFileNameChars();
		foreach (char lcInvalidChar in laInvalid)
		{
			cResult = cResult.Replace(lcInvalidChar, '_');
		}
		return cResult;
	}
}

public static class PdfXmlExtractor
{
	/// <summary>
	/// Limits both the backward search for "obj" before a marker and the forward distance from a
	/// marker to "stream".
	/// </summary>
	private const int SEARCH_WINDOW = 20000;

	/// <summary>
	/// Judges by extension only, ignoring case, so "a.Pdf" is true and the content is never
	/// checked.
	/// </summary>
	public static bool IsPdfFile(string cPath)
	{
		if (string.IsNullOrEmpty(cPath))
		{
			return false;
		}
		return cPath.ToUpperInvariant().EndsWith(".PDF");
	}

	/// <summary>
	/// Reads the whole file and tries each "/EmbeddedFile" marker in order. It returns the temp
	/// path of the first candidate recognized as an invoice, or "" when the file cannot be read or
	/// no candidate qualifies; exceptions from a single candidate are ignored.
	/// </summary>
	public static string ExtractEmbeddedXml(string cPdfPath)
	{
		byte[] laBytes;
		try
		{
			laBytes = File.ReadAllBytes(cPdfPath);
		}
		catch
		{
			return "";
		}

		byte[] laNeedle = Encoding.ASCII.GetBytes("/EmbeddedFile");
		int nSearchAt = 0;

		while (true)
		{
			int nFound = FindBytes(laBytes, laNeedle, nSearchAt);
			if (nFound < 0)
			{
				break;
			}

			// Ignoriere /EmbeddedFilesomething
			int nAfter = nFound + laNeedle.Length;
			if (nAfter < laBytes.Length && IsAsciiLetter(laBytes[nAfter]))
			{
				// Advancing by one byte is enough, since the marker cannot start again inside its
				// own first letters.
				nSearchAt = nFound + 1;
				continue;
			}

			try
			{
				byte[] laXml = TryExtractCandidate(laBytes, nFound);
				if (laXml != null && LooksLikeInvoiceXml(laXml))
				{
					return SaveToTempFile(laXml);
				}
			}
			catch
			{
			}

			// After a rejected candidate, the search resumes just past the marker.
			nSearchAt = nFound + laNeedle.Length;
		}

		return "";
	}

	/// <summary>
	/// Takes the dictionary text from the nearest "obj" before the marker to the next "stream"
	/// after it. It decides from that text whether to inflate, then cuts the data by a direct
	/// /Length or, failing that, up to "endstream". If no "obj" is found within the window, the
	/// text starts SEARCH_WINDOW bytes back, or at 0.
	/// </summary>
	private static byte[] TryExtractCandidate(byte[] aBytes, int nMarkerPos)
	{
		// Object-Start (obj) vor dem Marker, d.h. rueckwaerts suchen
		int nObjStart = FindBytesBackward(aBytes, Encoding.ASCII.GetBytes("obj"), nMarkerPos, SEARCH_WINDOW);
		if (nObjStart < 0)
		{
			nObjStart = Math.Max(0, nMarkerPos - SEARCH_WINDOW);
		}
		else
		{
			// Skips the three bytes of "obj" itself.
			nObjStart += 3;
		}

		// "stream" nach dem Marker
		int nStreamTag = FindBytes(aBytes, Encoding.ASCII.GetBytes("stream"), nMarkerPos);
		if (nStreamTag < 0 || (nStreamTag - nMarkerPos) > SEARCH_WINDOW)
		{
			return null;
		}

		// ISO-8859-1 maps each byte to exactly one char, so binary bytes never fail to decode and
		// string lengths equal byte counts.
		string cDictText = Encoding.GetEncoding("ISO-8859-1").GetString(aBytes, nObjStart, nStreamTag - nObjStart);
		// Any FlateDecode in the text turns on inflation. Other filters are not decoded, and their
		// raw bytes are returned as they are.
		bool lbFlate = cDictText.IndexOf("FlateDecode") >= 0;

		// Stream-Daten beginnen nach "\r\n" oder "\n"
		int nDataStart = nStreamTag + 6;
		// Stops right after the first LF, so "\r\n" skips two bytes and "\n" skips one, while a
		// following data byte of 10 or 13 is kept.
		while (nDataStart < aBytes.Length && (aBytes[nDataStart] == 13 || aBytes[nDataStart] == 10))
		{
			nDataStart++;
			if (aBytes[nDataStart - 1] == 10)
			{
				break;
			}
		}

		// Example: "/Length 1234" gives 1234, but "/Length 12 0 R" gives 0, which forces the
		// endstream search below.
		int nLength = ParseDirectLength(cDictText);

		int nDataEnd;
		// A direct length is used only if it stays inside the file; otherwise the end is the start
		// of "endstream".
		if (nLength > 0 && (nDataStart + nLength) <= aBytes.Length)
		{
			nDataEnd = nDataStart + nLength;
		}
		else
		{
			// Laenge unbekannt oder nur indirekte Referenz: bis "endstream" suchen
			int nEnd = FindBytes(aBytes, Encoding.ASCII.GetBytes("endstream"), nDataStart);
			if (nEnd < 0)
			{
				return null;
			}
			nDataEnd = nEnd;
		}

		if (nDataEnd <= nDataStart || nDataEnd > aBytes.Length)
		{
			return null;
		}

		byte[] laRaw = new byte[nDataEnd - nDataStart];
		Array.Copy(aBytes, nDataStart, laRaw, 0, laRaw.Length);

		if (lbFlate)
		{
			return TryInflate(laRaw);
		}
		return laRaw;
	}

	/// <summary>
	/// Returns 0 for a missing key, no digits, a number too large for int, or an indirect
	/// reference. The caller treats 0 as an unknown length.
	/// </summary>
	private static int ParseDirectLength(string cDictText)
	{
		// letztes "/Length" im Dictionary suchen
		int nKeyAt = cDictText.LastIndexOf("/Length");
		if (nKeyAt < 0)
		{
			return 0;
		}

		int i = nKeyAt + "/Length".Length;
		while (i < cDictText.Length && char.IsWhiteSpace(cDictText[i]))
		{
			i++;
		}

		int nDigitStart = i;
		while (i < cDictText.Length && char.IsDigit(cDictText[i]))
		{
			i++;
		}
		if (i == nDigitStart)
		{
			return 0;
		}

		string cNum = cDictText.Substring(nDigitStart, i - nDigitStart);
		int nVal;
		if (!int.TryParse(cNum, out nVal))
		{
			return 0;
		}

		// indirekte Referenz "12 0 R"?
		int j = i;
		while (j < cDictText.Length && char.IsWhiteSpace(cDictText[j]))
		{
			j++;
		}
		// Detects the "number generation R" pattern; a second number that is not followed by R
		// leaves the first value in use.
		if (j < cDictText.Length && char.IsDigit(cDictText[j]))
		{
			int k = j;
			while (k < cDictText.Length && char.IsDigit(cDictText[k]))
			{
				k++;
			}
			while (k < cDictText.Length && char.IsWhiteSpace(cDictText[k]))
			{
				k++;
			}
			if (k < cDictText.Length && cDictText[k] == 'R')
			{
				return 0;
			}
		}

		return nVal;
	}

	/// <summary>
	/// Zuerst mit uebersprungenem 2-Byte-Zlib-Header dekomprimieren, sonst ab Anfang.
	/// </summary>
	private static byte[] TryInflate(byte[] aRaw)
	{
		byte[] laInflated = TryInflateFrom(aRaw, 2);
		if (laInflated != null)
		{
			return laInflated;
		}
		return TryInflateFrom(aRaw, 0);
	}

	private static byte[] TryInflateFrom(byte[] aRaw, int nSkip)
	{
		if (aRaw.Length <= nSkip)
		{
			return null;
		}

		try
		{
			// DeflateStream reads raw deflate data, which is why TryInflate first skips the 2-byte
			// zlib header. Empty output or a decode exception yields null.
			MemoryStream loInput = new MemoryStream(aRaw, nSkip, aRaw.Length - nSkip);
			MemoryStream loOutput = new MemoryStream();
			using (DeflateStream loInflate = new DeflateStream(loInput, CompressionMode.Decompress))
			{
				loInflate.CopyTo(loOutput);
			}
			if (loOutput.Length == 0)
			{
				return null;
			}
			return loOutput.ToArray();
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Rejects inputs under 20 bytes and anything that fails to parse. Whether the XML counts as an
	/// invoice is decided by InvoiceParser.IsRecognizedInvoiceXml.
	/// </summary>
	private static bool LooksLikeInvoiceXml(byte[] aBytes)
	{
		if (aBytes == null || aBytes.Length < 20)
		{
			return false;
		}
		try
		{
			XmlDocument loDoc = new XmlDocument();
			// The XML comes from an untrusted PDF: no external entity or DTD is fetched.
			loDoc.XmlResolver = null;
			MemoryStream loStream = new MemoryStream(aBytes);
			try
			{
				loDoc.Load(loStream);
			}
			finally
			{
				loStream.Close();
			}
			return XReViewer.InvoiceParser.IsRecognizedInvoiceXml(loDoc);
		}
		catch
		{
			return false;
		}
	}

	private static string SaveToTempFile(byte[] aXml)
	{
		// A fresh GUID name means each extraction writes a new file, even for the same PDF.
		string cTempFile = Path.Combine(Path.GetTempPath(), "xREViewer_PDF_" + Guid.NewGuid().ToString("N") + ".xml");
		File.WriteAllBytes(cTempFile, aXml);
		return cTempFile;
	}

	private static bool IsAsciiLetter(byte b)
	{
		// True only for ASCII A–Z and a–z.
		return (b >= 65 && b <= 90) || (b >= 97 && b <= 122);
	}

	/// <summary>
	/// Returns the start of the closest match at or before nBefore, going back no further than
	/// nBefore - nMaxBack. Example: nBefore 25000 with nMaxBack 20000 checks positions 25000 down
	/// to 5000. The start is capped so the needle always fits in the array.
	/// </summary>
	private static int FindBytesBackward(byte[] aHaystack, byte[] aNeedle, int nBefore, int nMaxBack)
	{
		if (aNeedle.Length == 0)
		{
			return -1;
		}
		int nStart = Math.Min(nBefore, aHaystack.Length - aNeedle.Length);
		int nLimit = Math.Max(0, nBefore - nMaxBack);
		for (int i = nStart; i >= nLimit; i--)
		{
			bool lbMatch = true;
			for (int j = 0; j <= aNeedle.Length - 1; j++)
			{
				if (aHaystack[i + j] != aNeedle[j])
				{
					lbMatch = false;
					break;
				}
			}
			if (lbMatch)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Returns the first match at or after nStart, or -1 when the needle is empty, the start is
	/// negative, or nothing matches.
	/// </summary>
	private static int FindBytes(byte[] aHaystack, byte[] aNeedle, int nStart)
	{
		if (aNeedle.Length == 0 || nStart < 0)
		{
			return -1;
		}
		int nLast = aHaystack.Length - aNeedle.Length;
		for (int i = nStart; i <= nLast; i++)
		{
			bool lbMatch = true;
			for (int j = 0; j <= aNeedle.Length - 1; j++)
			{
				if (aHaystack[i + j] != aNeedle[j])
				{
					lbMatch = false;
					break;
				}
			}
			if (lbMatch)
			{
				return i;
			}
		}
		return -1;
	}
}

public static class CenteredMessageBox
{
	private const int WH_CBT = 5;
	private const int HCBT_ACTIVATE = 5;
	private const int SWP_NOSIZE = 0x0001;
	private const int SWP_NOZORDER = 0x0004;

	/// <summary>
	/// This state is shared between Show and the hook callback, so only one centered box can be
	/// open at a time. The delegate is kept in a static field so it stays alive while native code
	/// holds the hook.
	/// </summary>
	private static IntPtr hHookHandle = IntPtr.Zero;
	private static CbtHookProc oHookProc = null;
	private static Form oOwnerForm = null;

	[DllImport("user32.dll")]
	public static extern IntPtr SetWindowsHookEx(int nHookType, CbtHookProc oProc, IntPtr hMod, int nThreadId);

	[DllImport("user32.dll")]
	public static extern IntPtr CallNextHookEx(IntPtr hHook, int nCode, IntPtr wParam, IntPtr lParam);

	[DllImport("user32.dll")]
	public static extern bool UnhookWindowsHookEx(IntPtr hHook);

	[DllImport("kernel32.dll")]
	public static extern int GetCurrentThreadId();

	[DllImport("user32.dll")]
	public static extern bool GetWindowRect(IntPtr hWnd, ref Win32Rect oRect);

	[DllImport("user32.dll")]
	public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int nX, int nY, int nCx, int nCy, int nFlags);

	[DllImport("user32.dll")]
	public static extern bool SetForegroundWindow(IntPtr hWnd);

	/// <summary>
	/// Records the owner, installs the hook on the current thread, shows the box, and then removes
	/// the hook and clears all state in finally, even if Show throws.
	/// </summary>
	public static DialogResult Show(Form oOwner, string cText, string cCaption, MessageBoxButtons eButtons, MessageBoxIcon eIcon)
	{
		oOwnerForm = oOwner;
		oHookProc = HookCallback;
		try
		{
			// A zero module handle with this thread's id installs a hook local to this thread.
			hHookHandle = SetWindowsHookEx(WH_CBT, oHookProc, IntPtr.Zero, GetCurrentThreadId());
		}
		catch (Exception)
		{
			// Without user32/kernel32 (Mono) the box is shown uncentred.
			hHookHandle = IntPtr.Zero;
		}
		try
		{
			return MessageBox.Show(oOwner, cText, cCaption, eButtons, eIcon);
		}
		finally
		{
			if (hHookHandle != IntPtr.Zero)
			{
				UnhookWindowsHookEx(hHookHandle);
				hHookHandle = IntPtr.Zero;
			}
			oOwnerForm = null;
			oHookProc = null;
		}
	}

	private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
	{
		// HCBT_ACTIVATE passes the handle of the window about to be activated in wParam. Any
		// window activated on this thread while the hook is installed is centered and brought to
		// the front.
		if (nCode == HCBT_ACTIVATE)
		{
			CenterOverOwner(wParam);
			SetForegroundWindow(wParam);
		}
		// Passes the event on so other hooks on the chain still run.
		return CallNextHookEx(hHookHandle, nCode, wParam, lParam);
	}

	private static void CenterOverOwner(IntPtr hDlg)
	{
		Win32Rect loDlgRect = new Win32Rect();
		Win32Rect loOwnerRect = new Win32Rect();

		if (oOwnerForm == null || oOwnerForm.IsDisposed)
		{
			return;
		}
		if (!GetWindowRect(hDlg, ref loDlgRect))
		{
			return;
		}
		if (!GetWindowRect(oOwnerForm.Handle, ref loOwnerRect))
		{
			return;
		}

		// Example: an owner spanning x 100..900 (800 wide) and a 300-wide dialog give 100 + (800 -
		// 300) / 2 = 350.
		int nLeft = loOwnerRect.Left + (((loOwnerRect.Right - loOwnerRect.Left) - (loDlgRect.Right - loDlgRect.Left)) / 2);
		int nTop = loOwnerRect.Top + (((loOwnerRect.Bottom - loOwnerRect.Top) - (loDlgRect.Bottom - loDlgRect.Top)) / 2);

		// With SWP_NOSIZE and SWP_NOZORDER only the position changes; the zero width, height and
		// insert-after values are ignored.
		SetWindowPos(hDlg, IntPtr.Zero, nLeft, nTop, 0, 0, SWP_NOSIZE | SWP_NOZORDER);
	}
}

/// <summary>
/// Signature that SetWindowsHookEx expects for the CBT callback.
/// </summary>
public delegate IntPtr CbtHookProc(int nCode, IntPtr wParam, IntPtr lParam);

public enum InvoiceSourceFormat
{
	Unknown = 0,
	UBL = 1,
	CII = 2
}

public enum RowKind
{
	MainTitle = 0,
	SectionTitle = 1,
	SubTitle = 2,
	FieldRow = 3,
	NoteText = 4,
	Divider = 5,
	Spacer = 6,
	TableHeader = 7,
	TableRow = 8,
	ValidationStatus = 9,
	PlainLines = 10,
	TwoColumnAddress = 11,
	CompactPosHeader = 12,
	CompactPosRow = 13
}

public enum ValidationSeverity
{
	Warning = 1,
	Error = 2
}

/// <summary>
/// Sequential layout matches the native RECT, so GetWindowRect can fill the fields in place.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Win32Rect
{
	public int Left;
	public int Top;
	public int Right;
	public int Bottom;
}

} // end of namespace XReViewer
