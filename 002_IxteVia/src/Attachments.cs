namespace IxteVia;

using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

/// <summary>
/// Files sent to an AI with a message: which kinds are accepted, whether a file's contents match its name, the names they are stored under,
/// and the text of documents - Word and Excel (by unpacking them - they are just zipped XML), PDFs and plain text - for models that read them as text.
/// </summary>
public static class Attachments
{
	/// <summary>
	/// The set ignores case, so Of and LooksLike accept ".TXT" as readily as ".txt".
	/// </summary>
	private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
	{
		".txt", ".md", ".csv", ".tsv", ".json", ".xml", ".html", ".htm", ".css", ".js", ".mjs", ".ts", ".tsx", ".jsx",
		".cs", ".csproj", ".sln", ".py", ".ps1", ".psm1", ".cmd", ".bat", ".sh", ".log", ".yml", ".yaml", ".ini",
		".toml", ".sql", ".java", ".c", ".cpp", ".h", ".hpp", ".go", ".rs", ".rb", ".php", ".kt", ".swift",
		".iss", ".config", ".props", ".targets", ".env.example", ".gitignore"
	};

	/// <summary>At most this many files can be sent with a single message.</summary>
	public const int MaxPerMessage = 10;

	/// <summary>The whole of a message's attachments, in bytes.</summary>
	public const long MaxBytes = 25 * 1024 * 1024;

	/// <summary>How many characters of a document's extracted text are sent - more is cut.</summary>
	private const int MaxTextPerFile = 60_000;

	/// <summary>The most such text a message sends over all its attachments put together - so many long documents don't crowd out its own prompt.</summary>
	private const int MaxTextInAll = 150_000;

	/// <summary>One attachment's largest accepted size when it isn't already local.</summary>
	public const long MaxGuestBytes = 10 * 1024 * 1024;

	/// <summary>The extensions of the files that can be attached - pictures, PDFs, Word and Excel documents, and text.</summary>
	public static IEnumerable<string> Accepted => TextExtensions.Concat([".pdf", ".docx", ".xlsx", ".png", ".jpg", ".jpeg", ".gif", ".webp"]);

	/// <summary>The kind of attachment a file's extension names - and so what’s done with it when a message is sent with it.</summary>
	public static Kind Of(string file) => Path.GetExtension(file).ToLowerInvariant() switch
	{
		".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" => Kind.Picture,
		".pdf" => Kind.Pdf,
		".docx" => Kind.Word,
		".xlsx" => Kind.Excel,
		_ when IsText(file) => Kind.Text,
		_ => Kind.Other
	};

	/// <summary>
	/// Whether a file's own contents are the kind its name claims: pictures, PDFs and Office documents by the signature they begin with, and text by
	/// having no NUL byte in its first 8 KB - what, in practice, tells text from a binary file under a text name. Any other extension is refused.
	/// </summary>
	public static bool LooksLike(string name, ReadOnlySpan<byte> bytes) => Path.GetExtension(name).ToLowerInvariant() switch
	{
		".png" => Starts(bytes, [0x89, 0x50, 0x4E, 0x47]),
		".jpg" or ".jpeg" => Starts(bytes, [0xFF, 0xD8, 0xFF]),
		".gif" => Starts(bytes, [0x47, 0x49, 0x46, 0x38]),
		".webp" => Starts(bytes, [0x52, 0x49, 0x46, 0x46]) && bytes.Length >= 12 && bytes[8..12].SequenceEqual("WEBP"u8),
		".pdf" => Starts(bytes, [0x25, 0x50, 0x44, 0x46]),
		".docx" or ".xlsx" => Starts(bytes, [0x50, 0x4B, 0x03, 0x04]),
		_ when IsText(name) => !bytes[..Math.Min(bytes.Length, 8192)].Contains((byte)0),
		_ => false
	};

	/// <summary>Whether the name ends with a text extension, a two-part one such as ".env.example" too.</summary>
	private static bool IsText(string name) => TextExtensions.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase));

	/// <summary>What an attachment is stored and addressed as: its lowercase extension and a cleaned name - a dropped file may have any name, but
	/// the name reaches agents as a path argument, so it keeps to letters, digits, dots, dashes and underscores. Spaces are replaced by dashes - a path
	/// with a space is the thing that forced the agents' prompt into a file passed as "@path".</summary>
	public static string SafeName(string name)
	{
		var ext = Path.GetExtension(name);
		// Each run of other characters becomes one dash, and leading and trailing dashes and dots
		// are trimmed: "My Report (v2)" becomes "My-Report-v2".
		var stem = Regex.Replace(Path.GetFileNameWithoutExtension(name), @"[^A-Za-z0-9._-]+", "-").Trim('-', '.');
		// The extension keeps only letters, digits and dots. It is lowercased and never cut, so
		// only the stem counts toward 60 characters.
		var cleanExt = Regex.Replace(ext, "[^A-Za-z0-9.]", "");
		// A stem with nothing left falls back to "file": "???.png" becomes "file.png".
		return (stem.Length > 0 ? stem[..Math.Min(stem.Length, 60)] : "file") + cleanExt.ToLowerInvariant();
	}

	/// <summary>An attachments/ link in a box's text - the file's name as it was given, and the name it is stored under.</summary>
	public static readonly Regex FileLink = new(@"\[📎 ([^\]\r\n]*)\]\(attachments/([A-Za-z0-9._-]+)\)", RegexOptions.Compiled);

	/// <summary>
	/// The text extracted from Word, Excel, PDF and plain text files, ready to be put into a message as fenced sections. A file that can't be read
	/// at all is noted as such rather than silently omitted - the note is part of the text.
	/// </summary>
	public static string TextOf(IEnumerable<(string Name, string File)> files)
	{
		var body = new StringBuilder();
		// One budget is shared by all the files, in the order given.
		var left = MaxTextInAll;
		foreach (var (name, file) in files)
		{
			string text;
			try
			{
				text = Of(file) switch
				{
					Kind.Text => File.ReadAllText(file),
					Kind.Word => WordText(file),
					Kind.Excel => ExcelText(file),
					Kind.Pdf => PdfText(file),
					_ => ""   // pictures are sent as pictures
				};
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Xml.XmlException
				or UglyToad.PdfPig.Core.PdfDocumentFormatException or UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException)
			{
				// An unreadable file takes nothing from the budget.
				body.AppendLine($"{name}: couldn't be read ({ex.Message}).").AppendLine();
				continue;
			}

			// Each file gets the smaller of 60,000 and what is left. After two full
			// 60,000-character files, the third gets 30,000 and a fourth is left out.
			var limit = Math.Min(MaxTextPerFile, left);
			if (limit <= 0)
			{
				body.AppendLine($"{name}: left out (the attachments' text is already as long as can be sent).").AppendLine();
				continue;
			}
			var cut = text.Length > limit;
			if (cut) text = text[..limit];
			// The budget counts characters after the cut but before TrimEnd.
			left -= text.Length;
			// When the text itself holds a triple-backtick fence, tildes are used, so the text
			// can't close its own section early.
			var fence = text.Contains("```") ? "~~~~" : "```";
			body.AppendLine($"{name} ({Of(file).ToString().ToLowerInvariant()}{(cut ? ", cut short: it's longer than can be sent" : "")}):");
			body.AppendLine(fence).AppendLine(text.TrimEnd()).AppendLine(fence).AppendLine();
		}
		return body.ToString();
	}

	private static string PdfText(string path)
	{
		using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
		var text = new StringBuilder();
		foreach (var page in pdf.GetPages())
		{
			var pageText = UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page).Trim();
			if (pageText.Length > 0) text.AppendLine($"[Page {page.Number}]").AppendLine(pageText).AppendLine();
			// This stops after the page that passes the limit. TextOf then cuts the surplus.
			if (text.Length > MaxTextPerFile) break;
		}
		return text.Length > 0 ? text.ToString()
			: "(No text found in this PDF: it may be scanned pages, which are pictures of text. Claude and Gemini can read it as a PDF.)";
	}

	// DOCX and XLSX are zip files of XML; unpacking them is all there is to reading them. (Legacy .doc/.xls are a binary format this doesn't read.)
	private static string WordText(string path)
	{
		using var zip = System.IO.Compression.ZipFile.OpenRead(path);
		// A zip without the main document part throws InvalidDataException, which TextOf reports
		// as unreadable.
		using var stream = (zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("not a Word document")).Open();
		XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
		var doc = System.Xml.Linq.XDocument.Load(stream);
		var text = new StringBuilder();
		foreach (var paragraph in doc.Descendants(w + "p"))
		{
			// Descendants walk in document order, so runs, tabs and breaks come out as they
			// appear. Each paragraph then ends with a newline.
			foreach (var node in paragraph.Descendants())
				if (node.Name == w + "t") text.Append(node.Value);
				else if (node.Name == w + "tab") text.Append('\t');
				else if (node.Name == w + "br") text.Append('\n');
			text.Append('\n');
		}
		return text.ToString();
	}

	private static string ExcelText(string path)
	{
		using var zip = System.IO.Compression.ZipFile.OpenRead(path);
		XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
		XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
		XNamespace pr = "http://schemas.openxmlformats.org/package/2006/relationships";
		System.Xml.Linq.XDocument Read(string name)
		{
			using var s = (zip.GetEntry(name) ?? throw new InvalidDataException("no " + name)).Open();
			return System.Xml.Linq.XDocument.Load(s);
		}

		var shared = zip.GetEntry("xl/sharedStrings.xml") is null
			? new List<string>()
			: Read("xl/sharedStrings.xml").Descendants(x + "si").Select(si => string.Concat(si.Descendants(x + "t").Select(t => t.Value))).ToList();
		var targets = Read("xl/_rels/workbook.xml.rels").Descendants(pr + "Relationship")
			.ToDictionary(e => (string)e.Attribute("Id")!, e => (string)e.Attribute("Target")!);
		var text = new StringBuilder();
		foreach (var sheet in Read("xl/workbook.xml").Descendants(x + "sheet"))
		{
			// A sheet with no relationship id, or an id with no target, is skipped without a note.
			if (sheet.Attribute(r + "id") is not { Value: var rid } || !targets.TryGetValue(rid, out var target)) continue;
			// A target starting with a slash is taken from the package root; any other target is
			// taken relative to xl/.
			var part = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
			if (zip.GetEntry(part) is null) continue;
			text.AppendLine($"[Sheet: {(string?)sheet.Attribute("name")}]");
			var rows = 0;
			foreach (var row in Read(part).Descendants(x + "row"))
			{
				// At most 2000 rows are read per sheet. A marker line shows that more were left
				// out.
				if (++rows > 2000) { text.AppendLine("(more rows left out)"); break; }
				var cells = new List<string>();
				foreach (var c in row.Elements(x + "c"))
				{
					// Columns may be sparse (a cell can name a column later than the one after the last) - pad with
					// empty columns so each value lands under its own letter, as this text is read as a table.
					var column = Column((string?)c.Attribute("r"));
					while (column > 0 && cells.Count < column - 1) cells.Add("");
					// A shared-string index that doesn't parse or is out of range falls through to
					// the raw value. For booleans only "1" reads as TRUE.
					var value = (string?)c.Attribute("t") switch
					{
						"s" when int.TryParse((string?)c.Element(x + "v"), out var i) && i < shared.Count => shared[i],
						"inlineStr" => string.Concat(c.Descendants(x + "t").Select(t => t.Value)),
						"b" => (string?)c.Element(x + "v") == "1" ? "TRUE" : "FALSE",
						_ => (string?)c.Element(x + "v") ?? ""
					};
					cells.Add(value);
				}
				// Newlines inside cells are flattened so each row stays on one line.
				text.AppendLine(string.Join('\t', cells).Replace('\n', ' '));
			}
			text.AppendLine();
		}
		return text.ToString();
	}

	/// <summary>A spreadsheet column's number from a cell reference's letters (e.g. D6 to 4), or 0 when there are none (a malformed reference).</summary>
	private static int Column(string? reference)
	{
		var column = 0;
		foreach (var ch in reference ?? "")
		{
			if (!char.IsLetter(ch)) break;
			// Reading stops at the first non-letter, so "AB12" gives 1 × 26 + 2 = 28.
			column = column * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
		}
		return column;
	}

	/// <summary>Whether a span begins with the given signature bytes.</summary>
	internal static bool Starts(ReadOnlySpan<byte> bytes, params byte[] sign) =>
		bytes.Length >= sign.Length && bytes[..sign.Length].SequenceEqual(sign);

	/// <summary>A file's attachment kind - the dividing line between what's sent as a picture, a file and plain text.</summary>
	public enum Kind { Picture, Pdf, Text, Word, Excel, Other }
}
