namespace SelnoLor;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using UglyToad.PdfPig;

/// <summary>Reads manuscripts of many file formats into one structure: a title, an author
/// and a list of chapters, each with a title and its text.</summary>
internal static class Manuscript {
  internal static string[] AllExts => Exts.Concat(Scan.ImageExts).ToArray();

  /// <summary>One untitled chapter holding the whole text, so every format yields the same shape.</summary>
  static JsonObject One(string title, string author, string text) {
    return new JsonObject {
      ["title"] = title, ["author"] = author,
      ["chapters"] = new JsonArray(new JsonObject { ["title"] = "", ["text"] = text })
    };
  }

  internal static JsonObject Read(string path) {
    var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
    string name = Path.GetFileNameWithoutExtension(path);
    switch (ext) {
      case "pdf": return Pdf(path, name);
      case "epub": return Epub(path, name);
      case "txt" or "text": return One(name, "", ReadText(path));
      case "md" or "markdown": return One(name, "", Markdown(ReadText(path)));
      case "docx": return Docx(path, name);
      case "odt": return Odt(path, name);
      case "rtf": return Rtf(path, name);
      case "doc": return Doc(path, name);
      case "htm" or "html" or "webarchive":
        var (title, text) = Scan.Readable(ReadText(path));
        if (text.Trim().Length == 0) throw new InvalidDataException("empty");
        return One(title.Length > 0 ? title : name, "", text);
      default:
        if (Scan.ImageExts.Contains(ext)) {
          var scanned = Scan.OcrImage(path);
          if (scanned.Trim().Length == 0) throw new InvalidDataException("no text");
          var manuscript = One(name, "", scanned);
          // The "scan" flag marks text that came from OCR.
          manuscript["scan"] = true; return manuscript;
        }
        throw new InvalidDataException("type");
    }
  }

  /// <summary>Plain text most often arrives as UTF-8 or UTF-16 (with a BOM); fall back to
  /// the Arabic legacy code page so files saved by Notepad on Arabic Windows still
  /// open.</summary>
  internal static string ReadText(string path) {
    var bytes = File.ReadAllBytes(path);
    // Only UTF-16 BOMs are handled here. A UTF-8 BOM goes through the strict decoder below and is
    // trimmed off.
    if (bytes.Length >= 2 && ((bytes[0] == 0xff && bytes[1] == 0xfe) || (bytes[0] == 0xfe && bytes[1] == 0xff)))
      return new StreamReader(new MemoryStream(bytes), detectEncodingFromByteOrderMarks: true).ReadToEnd();
    try {
      // The throwing decoder rejects invalid UTF-8 instead of substituting characters, so
      // legacy-encoded files reach the fallback.
      return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
    } catch (DecoderFallbackException) { }  // not valid UTF-8: try the legacy Arabic code page (windows-1256)
    try {
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
      return Encoding.GetEncoding(1256).GetString(bytes);
    } catch (Exception) { }
    // This is reached only if code page 1256 cannot be loaded. The lenient UTF-8 decoding never
    // throws and replaces bad bytes.
    return Encoding.UTF8.GetString(bytes);
  }

  internal static readonly string[] Exts = ["txt", "text", "md", "markdown", "rtf", "doc", "docx", "odt", "html", "htm", "pdf", "epub", "webarchive"];

  /// <summary>A line that ends in sentence punctuation or a closing quote/bracket.</summary>
  internal static bool HasPunct(string x) => x.Length > 0 && ".!?:;؟؛…»\"”’)".Contains(x[^1]);

  /// <summary>Markdown to plain text, line by line: headings become "# " lines, emphasis
  /// markers are dropped and links keep only their text.</summary>
  internal static string Markdown(string s) {
    return string.Join("\n", s.Replace("\r\n", "\n").Split('\n').Select(line => {
      var heading = Regex.Match(line, "^#{1,6}\\s+");
      if (heading.Success) return "# " + line[heading.Length..];
      return Regex.Replace(Regex.Replace(line, "[*_`]{1,3}", ""), "\\[([^\\]]*)\\]\\([^)]*\\)", "$1");
    }));
  }

  static JsonObject Pdf(string path, string name) {
    var pages = new StringBuilder();
    string title = "", author = ""; int pageCount = 0;
    using (var doc = PdfDocument.Open(path)) {
      pageCount = doc.NumberOfPages;
      try {
        title = doc.Information.Title ?? ""; author = doc.Information.Author ?? "";
      } catch (Exception) { }   // missing metadata is not a failure
      foreach (var page in doc.GetPages()) pages.Append(PageLines(page)).Append("\n\n");
    }
    // Scanned PDFs often carry little extractable text: fall back to OCR
    // when the text per page is implausibly low.
    var text = pages.ToString();
    // The OCR threshold is 20 characters per page on average.
    // A 10-page PDF with under 200 non-blank characters is sent to OCR, and a PDF reporting 0
    // pages still needs 20.
    if (text.Trim().Length < 20 * Math.Max(1, pageCount)) text = Scan.OcrPdf(path);
    return One(title.Trim().Length > 0 ? title.Trim() : name, author, UnwrapPdf(text));
  }

  /// <summary>Rebuilds the lines of a page from its words: words are grouped into bands by
  /// their vertical position, each band is ordered right-to-left when Arabic letters
  /// outnumber Latin ones and left-to-right otherwise, and a wide gap above a band
  /// starts a new paragraph.</summary>
  internal static string PageLines(UglyToad.PdfPig.Content.Page page) {
    var words = page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
    if (words.Count == 0) return "";
    var heights = page.Letters.Where(l => l.Value.Length > 0 && char.IsLetterOrDigit(l.Value[0]) && l.GlyphRectangle.Height > 2)
                              .Select(l => l.GlyphRectangle.Height).OrderBy(h => h).ToList();
    // The body height is the median letter glyph height on the page, or 10 when no letter is
    // taller than 2 units. Every band threshold below is a multiple of it.
    double body = heights.Count == 0 ? 10 : heights[heights.Count / 2];
    var bands = new List<(List<UglyToad.PdfPig.Content.Word> ws, bool gapAbove)>();
    double prevBottom = 0, prevTop = 0; bool havePrev = false;
    foreach (var w in words) {
      var r = w.BoundingBox;
      // Words with no letter or digit, and words outside 0.55 to 2.5 times the body height (5.5 to
      // 25 for a body of 10), join the current band. They never move its vertical bounds, so large
      // initials or tiny marks do not merge or split lines.
      if (!w.Text.Any(char.IsLetterOrDigit) || r.Height < body * 0.55 || r.Height > body * 2.5) { if (bands.Count == 0) bands.Add((new(), false)); bands[^1].ws.Add(w); continue; }
      double cy = (r.Bottom + r.Top) / 2;
      if (havePrev) {
        // A word starts a new band when its centre is below the band's bottom, or more than two
        // body heights above its top, as when text jumps back up to a new column.
        bool below = cy < prevBottom, above = cy > prevTop + body * 2;
        // A gap of more than one and a half body heights between the band's bottom (its baseline:
        // PdfPig's word boxes leave descenders out) and the new word's top, or a jump upward, marks
        // a paragraph break above the new band.
        if (below | above) { var gap = prevBottom - r.Top; bands.Add((new() { w }, gap > body * 1.5 | above)); prevBottom = r.Bottom; prevTop = r.Top; continue; }
        // A word on the same line widens the band, so later words are compared against the union
        // of its heights.
        prevBottom = Math.Min(prevBottom, r.Bottom); prevTop = Math.Max(prevTop, r.Top);
      } else { havePrev = true; prevBottom = r.Bottom; prevTop = r.Top; }
      if (bands.Count == 0) bands.Add((new(), false));
      bands[^1].ws.Add(w);
    }
    var result = new StringBuilder();
    for (int i = 0; i < bands.Count; i++) {
      var (ws, gapAbove) = bands[i];
      if (ws.Count == 0) continue;
      // Each band reads in its own direction, decided by its Arabic and Latin letter counts.
      int rtl = ws.Sum(w => w.Text.Count(IsArabic)), ltr = ws.Sum(w => w.Text.Count(c => c < 0x250 && char.IsLetter(c)));
      bool right = rtl > ltr;
      var ordered = right ? ws.OrderByDescending(w => w.BoundingBox.Right) : ws.OrderBy(w => w.BoundingBox.Left);
      var line = string.Join(" ", ordered.Select(w => WordText(w, right)));
      if (result.Length > 0) result.Append(gapAbove ? "\n\n" : "\n");
      result.Append(line);
    }
    // FormKC folds Arabic presentation forms and ligatures into their base letters. Without it,
    // the later Arabic range checks and word matches would miss them.
    return result.ToString().Normalize(NormalizationForm.FormKC);
  }

  static string WordText(UglyToad.PdfPig.Content.Word w, bool rtl) {
    string x = w.Text;
    // Only Arabic words in a right-to-left band with at least two letters are checked. Other words
    // keep their extracted order.
    if (!rtl || !x.Any(IsArabic) || w.Letters.Count < 2) return x;
    var first = w.Letters[0].GlyphRectangle.Left;
    var last = w.Letters[^1].GlyphRectangle.Left;
    // If the first letter sits left of the last one, the letters came out in visual order, so they
    // are reversed into logical order.
    if (last > first) return string.Concat(w.Letters.Reverse().Select(l => l.Value));
    return x;
  }
  static bool IsArabic(char c) => c is >= '\u0600' and <= '\u06FF' or >= '\u0750' and <= '\u077F' or >= '\uFB50' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF';

  /// <summary>PDF text comes out one line per printed line. Rejoin the lines of a paragraph
  /// (dropping a trailing hyphen), skip page numbers, and keep heading-like lines
  /// (short title-case Latin lines, short Arabic lines that don't open like a sentence)
  /// on lines of their own.</summary>
  internal static string UnwrapPdf(string s) {
    var arStarts = new[] { "كان", "كانت", "في", "من", "إلى", "على", "ثم", "لكن", "لقد", "قد", "إن", "أن", "لم", "لا", "ما", "هذا", "هذه", "قال", "قالت" };
    var small = new HashSet<string> { "a", "an", "the", "and", "or", "of", "to", "in", "on", "for", "at", "by", "with", "from", "is", "are" };
    bool TitleLike(string x) {
      string[] w = x.Split(' ', StringSplitOptions.RemoveEmptyEntries);
      if (x.Length == 0 || x.Length > 80 || w.Length > 12 || HasPunct(x) || x.EndsWith(",") || x.EndsWith("،")) return false;
      if (x.Any(c => c is >= '\u0600' and <= '\u06FF')) {
        string first = w.Length > 0 ? w[0] : "";
        // Arabic headings have at most 6 words and must not begin with a common sentence opener. A
        // first word over 3 letters starting with و or ف is read as a conjunction prefix and also
        // rules it out.
        return w.Length <= 6 && !arStarts.Contains(first) && !(first.StartsWith("و") && first.Length > 3) && !(first.StartsWith("ف") && first.Length > 3);
      }
      // Small words such as "of" and "the" count as capitalised, so "The Lord of the Rings" scores
      // fully.
      int caps = w.Count(t => char.IsUpper(t[0]) || char.IsDigit(t[0]) || small.Contains(t.ToLowerInvariant()));
      // Up to 4 words always qualifies. Longer lines need three quarters of their words
      // capitalised, for example 6 of 8.
      return w.Length <= 4 || caps >= w.Length * 0.75;
    }
    var outp = new StringBuilder();
    string para = "";
    void Flush(string sep) { if (para.Length > 0) { outp.Append(para).Append(sep); para = ""; } }
    foreach (var raw in s.Replace("\r\n", "\n").Split('\n')) {
      var line = raw.Trim(' ', '\t');
      if (line.Length == 0) { Flush("\n\n"); continue; }
      // Any line of 1 to 4 digits alone is dropped, wherever it appears.
      if (Regex.IsMatch(line, @"^\d{1,4}$")) continue;  // page numbers
      if (para.Length == 0) para = line;
      else if (TitleLike(para)) { Flush("\n"); para = line; }  // a heading line is a line, never a paragraph join
      else if (HasPunct(para) && TitleLike(line)) { Flush("\n"); para = line; }  // a heading right after flush body: split it off
      else if (HasPunct(para) && line.Length < 80 && para.Length < 60) { Flush("\n"); para = line; }  // a short finished line stands alone
      else para = para.EndsWith("-") ? para[..^1] + line : para + " " + line;
    }
    Flush("");
    return outp.ToString();
  }

  /// <summary>Marks headings with "# ": paragraphs in a heading style, paragraphs clearly larger
  /// than the body size, and short bold lines that don't end like a sentence.</summary>
  static string MarkHeadings(List<(string Text, double Size, bool Bold, bool Heading)> paras) {
    // The body size is the median size of the non-empty paragraphs.
    var sizes = paras.Where(p => p.Text.Length > 0 && p.Size > 0).Select(p => p.Size).OrderBy(x => x).ToList();
    // Sizes are compared only within one document, so the unit does not matter here: half-points
    // for Word, points for RTF. With no sized paragraphs, body is 0 and size never marks a
    // heading.
    double body = sizes.Count == 0 ? 0 : sizes[sizes.Count / 2];
    // With a body of 22, a paragraph needs 26.4 or more. Any heading match still requires under
    // 120 characters, and bold alone needs under 60 without a final period.
    return string.Join("\n", paras.Select(p => p.Text.Length > 0 && p.Text.Length < 120 && (p.Heading || (body > 0 && p.Size >= body * 1.2) ||
      (p.Bold && p.Text.Length < 60 && !p.Text.EndsWith("."))) ? "# " + p.Text : p.Text));
  }

  /// <summary>Word documents: paragraph text with heading styles, run sizes and bold, plus
  /// the title and author from the document properties.</summary>
  static JsonObject Docx(string path, string name) {
    using var z = ZipFile.OpenRead(path);
    XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    if (z.GetEntry("word/document.xml")?.Open() is not { } di) throw new InvalidDataException("docx");
    var document = XDocument.Load(di);
    var headingStyles = new HashSet<string>();
    var styleSize = new Dictionary<string, double>();
    // Word sizes are in half-points, so 22 is 11 pt, used when styles.xml gives no default.
    double defaultSize = 22;
    if (z.GetEntry("word/styles.xml") is { } styleEntry && XDocument.Load(styleEntry.Open()) is var styles) {
      if (styles.Root?.Element(w + "docDefaults")?.Descendants(w + "sz").FirstOrDefault() is { } szDefault && double.TryParse((string?)szDefault.Attribute(w + "val"), out double sz)) defaultSize = sz;
      foreach (var s in styles.Descendants(w + "style")) {
        string id = (string?)s.Attribute(w + "styleId") ?? "";
        string sname = ((string?)s.Element(w + "name")?.Attribute(w + "val") ?? "").ToLowerInvariant();
        // Only heading levels 1 to 3 and Title count, matched by display name or style id.
        // Table-of-contents styles are excluded even if their names match.
        if (!sname.StartsWith("toc") && (Regex.IsMatch(sname, @"^heading ?[1-3]$") || sname == "title" || Regex.IsMatch(id, @"^(Heading[1-3]|Title)$"))) headingStyles.Add(id);
        if (s.Element(w + "rPr")?.Element(w + "sz") is { } stsz && double.TryParse((string?)stsz.Attribute(w + "val"), out double tsz)) styleSize[id] = tsz;
      }
    }
    var paras = new List<(string Text, double Size, bool Bold, bool Heading)>();
    // Word writes each text box twice, as drawing and as a fallback picture for older readers; the
    // fallback's copy is left out.
    XNamespace mc = "http://schemas.openxmlformats.org/markup-compatibility/2006";
    foreach (var p in document.Descendants(w + "p").Where(p => !p.Ancestors(mc + "Fallback").Any())) {
      string styleId = (string?)p.Element(w + "pPr")?.Element(w + "pStyle")?.Attribute(w + "val") ?? "";
      var sb = new StringBuilder();
      // A paragraph's size is the largest of its text-bearing runs. Runs holding only whitespace
      // or breaks are ignored.
      double styleSz = styleSize.TryGetValue(styleId, out double pts) ? pts : defaultSize, size = 0;
      bool bold = false;
      // A text box's paragraphs sit inside a run of this one and are read as paragraphs of their
      // own, so only the runs whose nearest paragraph is this one count here.
      foreach (var r in p.Descendants(w + "r").Where(r => r.Ancestors(w + "p").First() == p)) {
        bool hasText = false;
        foreach (var el in r.Elements()) {
          if (el.Name == w + "t") { sb.Append(el.Value); hasText |= el.Value.Trim().Length > 0; }
          else if (el.Name == w + "tab") sb.Append(' ');
          else if (el.Name == w + "br" || el.Name == w + "cr") sb.Append('\n');
        }
        if (hasText) {
          var rpr = r.Element(w + "rPr");
          double runSize = rpr?.Element(w + "sz") is { } rs && double.TryParse((string?)rs.Attribute(w + "val"), out double rsz) ? rsz : styleSz;
          size = Math.Max(size, runSize);
          // A <w:b> element turns bold on unless its val is "0" or "false".
          if (rpr?.Element(w + "b") is { } b && (string?)b.Attribute(w + "val") is not ("0" or "false")) bold = true;
        }
      }
      // A paragraph with no text run takes its style's size instead of 0.
      if (size == 0) size = styleSz;
      paras.Add((sb.ToString().Trim(), size, bold, headingStyles.Contains(styleId)));
    }
    var text = MarkHeadings(paras);
    var (title, author) = CoreProps(z);
    return One(title.Length > 0 ? title : name, author, text);
  }

  /// <summary>Title and creator from docProps/core.xml; empty when missing or unreadable.</summary>
  static (string Title, string Author) CoreProps(ZipArchive z) {
    try {
      if (z.GetEntry("docProps/core.xml") is not { } entry) return ("", "");
      var doc = XDocument.Load(entry.Open());
      XNamespace dc = "http://purl.org/dc/elements/1.1/";
      return ((doc.Descendants(dc + "title").FirstOrDefault()?.Value ?? "").Trim(),
              (doc.Descendants(dc + "creator").FirstOrDefault()?.Value ?? "").Trim());
    } catch (Exception) { return ("", ""); }
  }

  static JsonObject Odt(string path, string name) {
    using var z = ZipFile.OpenRead(path);
    XNamespace t = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    if (z.GetEntry("content.xml")?.Open() is not { } ci) throw new InvalidDataException("odt");
    var content = XDocument.Load(ci);
    var paras = new List<string>();
    foreach (var n in content.Descendants().Where(e => e.Name == t + "h" || e.Name == t + "p")) {
      // Nested paragraphs, as in frames or notes, are skipped because OdtText already walks them
      // inside their container.
      if (n.Ancestors().Any(a => a.Name == t + "p" || a.Name == t + "h")) continue;   // nested inside another paragraph: its container handles it
      var body = OdtText(n, t).Trim();
      // Headings in ODT are their own elements — give each a markdown line so the
      // reader's outline sees the structure.
      paras.Add(n.Name == t + "h" && body.Length > 0 ? "# " + body : body);
    }
    var title = ""; string author = "";
    try {
      if (z.GetEntry("meta.xml") is { } mi) {
        var meta = XDocument.Load(mi.Open());
        XNamespace dc = "http://purl.org/dc/elements/1.1/", metaNs = "urn:oasis:names:tc:opendocument:xmlns:meta:1.0";
        title = (meta.Descendants(dc + "title").FirstOrDefault()?.Value ?? "").Trim();
        author = (meta.Descendants(metaNs + "initial-creator").FirstOrDefault()?.Value
                  ?? meta.Descendants(dc + "creator").FirstOrDefault()?.Value ?? "").Trim();
      }
    } catch (Exception) { }   // missing metadata is not a failure
    return One(title.Length > 0 ? title : name, author, string.Join("\n", paras));
  }

  private static string OdtText(XElement e, XNamespace t) {
    var sb = new StringBuilder();
    foreach (var node in e.Nodes()) {
      switch (node) {
        case XText x: sb.Append(x.Value); break;
        case XElement el when el.Name == t + "s":
          // <text:s> stands for c spaces, 1 when c is absent or unparsable.
          sb.Append(' ', int.TryParse((string?)el.Attribute(t + "c"), out int c) ? c : 1);
          break;
        case XElement el when el.Name == t + "tab": sb.Append(' '); break;
        case XElement el when el.Name == t + "line-break": sb.Append('\n'); break;
        // Notes and annotations are skipped so their text does not land in the middle of a
        // sentence.
        case XElement el when el.Name.LocalName is "note" or "annotation": break;
        case XElement el: sb.Append(OdtText(el, t)); break;
      }
    }
    return sb.ToString();
  }

  /// <summary>RTF is read through a RichTextBox, which needs an STA thread, so it runs on
  /// one of its own.</summary>
  static JsonObject Rtf(string path, string name) {
    string? text = null; Exception? err = null;
    var thread = new Thread(() => {
      try {
        // Big enough that Select never scrolls: under Mono a scroll from this thread deadlocks in X11.
        using var rtb = new RichTextBox { Size = new Size(20000, 200000) };
        rtb.LoadFile(path, RichTextBoxStreamType.RichText);
        var paras = new List<(string Text, double Size, bool Bold, bool Heading)>();
        int offset = 0;
        foreach (var line in rtb.Text.Split('\n')) {
          double size = 0; bool bold = false;
          if (line.Trim().Length > 0) {
            // The font is read at the line's first non-space character. The offset advances by
            // length + 1 because RichTextBox text separates lines with a single '\n'.
            rtb.Select(offset + (line.Length - line.TrimStart().Length), 1);
            var f = rtb.SelectionFont;
            if (f is not null) { size = f.SizeInPoints; bold = f.Bold; }
          }
          paras.Add((line.Trim(), size, bold, false));  // no heading styles here: size and bold decide
          offset += line.Length + 1;
        }
        text = MarkHeadings(paras);
      } catch (Exception x) { err = x; }
    });
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start(); thread.Join();
    // An error from the worker thread is rethrown on the caller's thread.
    if (text is null) throw err ?? new InvalidDataException("rtf");
    return One(name, "", text);
  }

  /// <summary>Legacy .doc: sweep the file for runs of readable characters, once as UTF-16
  /// and once as windows-1252, and keep whichever reading yields more letters.</summary>
  static JsonObject Doc(string path, string name) {
    var d = File.ReadAllBytes(path);
    string Sweep(Func<int, (char, int)> at, int step) {
      var runs = new StringBuilder();
      var b = new StringBuilder();
      // The bound keeps i + 1 inside the array when reading two-byte units.
      for (int i = 0; i + step - 1 < d.Length; i += step) {
        var c = at(i).Item1;
        if (c == '\r' || c == '\n' || c == '\t' || (c >= ' ' && c != 0xffff && !char.IsControl(c) && !char.IsSurrogate(c)
            && (c < 0x250 || IsArabic(c) || (c >= 0x2000 && c <= 0x206F)))) b.Append(c == '\r' ? '\n' : c == '\t' ? ' ' : c);
        else { if (b.ToString().Count(char.IsLetter) >= 20) runs.Append(b).Append('\n'); b.Clear(); }
      }
      if (b.ToString().Count(char.IsLetter) >= 20) runs.Append(b);
      return runs.ToString();
    }
    // UTF-16 is read little-endian: the low byte comes first.
    var wide = Sweep(i => ((char)(d[i] | (d[i + 1] << 8)), 2), 2);
    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    var cp = Encoding.GetEncoding(1252);
    var narrow = Sweep(i => (cp.GetString(d, i, 1)[0], 1), 1);
    // On a tie the UTF-16 reading wins. Under 20 characters after trimming is treated as
    // unreadable.
    var text = (wide.Count(char.IsLetter) >= narrow.Count(char.IsLetter) ? wide : narrow).Trim();
    if (text.Length < 20) throw new InvalidDataException("doc");
    // Three or more newlines collapse to one blank line.
    return One(name, "", Regex.Replace(text, "\n{3,}", "\n\n"));
  }

  static JsonObject Epub(string path, string fallbackTitle) {
    using var z = ZipFile.OpenRead(path);
    var containerXml = z.GetEntry("META-INF/container.xml")?.Open();
    if (containerXml is null) throw new InvalidDataException("epub");
    var container = new StreamReader(containerXml).ReadToEnd();
    var m = Regex.Match(container, "full-path=\"([^\"]+)\"");
    if (!m.Success) throw new InvalidDataException("epub");
    string opfPath = m.Groups[1].Value;
    if (z.GetEntry(opfPath)?.Open() is not { } opfStream) throw new InvalidDataException("opf");
    var opf = new StreamReader(opfStream).ReadToEnd();
    string? Meta(string pattern) {
      var mm = Regex.Match(opf, pattern);
      return mm.Success ? Scan.Decode(Regex.Replace(mm.Value, "<[^>]+>", "")).Trim() : null;
    }
    var title = Meta("<dc:title[^>]*>[^<]*</dc:title>") is { Length: > 0 } t ? t : fallbackTitle;
    var author = Meta("<dc:creator[^>]*>[^<]*</dc:creator>") ?? "";
    var manifest = new Dictionary<string, string>();
    foreach (Match it in Regex.Matches(opf, "<item\\b[^>]*>")) {
      string? id = Attr("id"), href = Attr("href");
      if (id is not null && href is not null) manifest[id] = Uri.UnescapeDataString(href);
      string? Attr(string n) {
        var mm = Regex.Match(it.Value, n + "=\"([^\"]*)\"");
        return mm.Success ? mm.Groups[1].Value : null;
      }
    }
    // Manifest hrefs are relative to the folder holding the OPF file.
    string baseDir = opfPath.Contains('/') ? opfPath[..(opfPath.LastIndexOf('/') + 1)] : "";
    var chapters = new JsonArray();
    foreach (Match r in Regex.Matches(opf, "<itemref\\b[^>]*idref=\"([^\"]+)\"")) {
      if (!manifest.TryGetValue(r.Groups[1].Value, out string? href)) continue;
      string full = Norm(baseDir + href);
      // An exact entry name is tried first, then a case-insensitive match.
      var entry = z.GetEntry(full) ?? z.Entries.FirstOrDefault(x => string.Equals(x.FullName, full, StringComparison.OrdinalIgnoreCase));
      if (entry is null) continue;
      var html = new StreamReader(entry.Open(), Encoding.UTF8).ReadToEnd();
      var head = "";
      var match = Regex.Match(html, "<h[1-3][^>]*>[\\s\\S]*?</h[1-3]>");
      if (match.Success) head = Scan.Decode(Regex.Replace(match.Value, "<[^>]+>", "")).Trim();
      var text = Scan.HtmlText(html).Trim();
      // The chapter heading is removed from the start of the text so it is not read twice.
      if (head.Length > 0 && text.StartsWith(head)) text = text[head.Length..].Trim();
      // Spine items with under 40 characters of text are left out.
      if (text.Length >= 40) chapters.Add(new JsonObject { ["title"] = head, ["text"] = text });
    }
    return new JsonObject { ["title"] = title, ["author"] = author, ["chapters"] = chapters };
    string Norm(string p) {
      var parts = new List<string>();
      foreach (var seg in p.Replace('\\', '/').Split('/')) {
        // ".." drops the previous segment, and at the root it is ignored, so a path never rises
        // above the archive root.
        if (seg == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
        else if (seg != "." && seg.Length > 0) parts.Add(seg);
      }
      return string.Join("/", parts);
    }
  }
}
