/*
 * Tests for manuscript reading. Each one builds a sample file in code, then reads it with
 * Manuscript.Read and compares the title and chapter text. The formats are DOCX and ODT zips, RTF,
 * a bare .doc body, code-page and Markdown text, EPUB, PDF with text or only an image, PNG photos
 * read by OCR, HTML and a binary webarchive. Each test instance gets its own temporary folder,
 * which Dispose deletes. Text joins the chapters with blank lines, so one string can be compared
 * per book. Scan.Readable and the "empty", "doc" and "no text" errors are tested directly.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace SelnoLor.Tests;

/// <summary>Every manuscript format, made here, read through Manuscript.Read as the program reads it;
/// and the rules Scan.Readable keeps for web pages.</summary>
public class ScanTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "kb-scan-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(dir, true);
    const string Arabic = "وصلت العاصفة قبل منتصف الليل.";

    string File_(string name, byte[] data) { string p = Path.Combine(dir, name); File.WriteAllBytes(p, data); return p; }
    /// <summary>
    /// Encoding.UTF8.GetBytes writes no byte-order mark, so the reader sees bare UTF-8.
    /// </summary>
    string File_(string name, string text) => File_(name, Encoding.UTF8.GetBytes(text));

    string Zip(string name, params (string Entry, string Text)[] entries)
    {
        string p = Path.Combine(dir, name);
        using ZipArchive z = ZipFile.Open(p, ZipArchiveMode.Create);
        // Each entry's writer is disposed before the next entry is created. In Create mode a zip
        // archive lets only one entry stream be open at a time.
        foreach (var (entry, text) in entries) using (StreamWriter w = new(z.CreateEntry(entry).Open())) w.Write(text);
        return p;
    }

    /// <summary>
    /// Joining chapters with "\n\n" lets a test compare a whole book as one string.
    /// </summary>
    static string Text(JsonObject book) => string.Join("\n\n", JsonUtil.Objs(book, "chapters").Select(c => JsonUtil.S(c, "text")));

    /// <summary>A picture of a page, its lines shaped by HarfBuzz (as Arabic needs) and set from the
    /// right edge when rtl.</summary>
    static byte[] Page(string family, bool rtl, params string[] lines)
    {
        using SKBitmap bmp = new(1400, 140 + 75 * lines.Length);
        using SKCanvas cv = new(bmp);
        using SKFont font = new(SKTypeface.FromFamilyName(family), 52);
        using SKPaint ink = new() { Color = SKColors.Black, IsAntialias = true };
        // The bitmap is 1400 px wide and 140 + 75 px per line tall, so three lines give 365 px.
        // Baselines sit at y = 120 + 75·i.
        cv.Clear(SKColors.White);
        // Right-to-left lines end at x = 1340 and are right-aligned. Others start at x = 60.
        for (int i = 0; i < lines.Length; i++)
            cv.DrawShapedText(lines[i], rtl ? 1340 : 60, 120 + 75 * i, rtl ? SKTextAlign.Right : SKTextAlign.Left, font, ink);
        using SKData d = bmp.Encode(SKEncodedImageFormat.Png, 100);
        // Returns the PNG bytes, ready to use as a photo or to embed in a PDF.
        return d.ToArray();
    }

    [Fact]
    public void WordProcessorFilesMarkTheirHeadings()
    {
        const string w = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
        // A text box as Word anchors it in a run: as a drawing, and again as a fallback picture.
        const string box = "<w:txbxContent><w:p><w:r><w:t>Lamp room</w:t></w:r></w:p></w:txbxContent>";
        // The paragraph styled Heading1 must come out with a "# " prefix. The text box appears
        // twice in the run but must be read only once, as "Lamp room".
        string docx = Zip("draft.docx",
            ("word/document.xml", $"<w:document {w} xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\"><w:body><w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><w:r><w:t>Chapter One</w:t></w:r></w:p>"
                + $"<w:p><w:r><w:t>The keeper climbed the stairs.</w:t></w:r><w:r><mc:AlternateContent><mc:Choice Requires=\"wps\"><w:drawing>{box}</w:drawing></mc:Choice>"
                + $"<mc:Fallback><w:pict>{box}</w:pict></mc:Fallback></mc:AlternateContent></w:r></w:p></w:body></w:document>"),
            ("word/styles.xml", $"<w:styles {w}><w:style w:styleId=\"Heading1\"><w:name w:val=\"heading 1\"/></w:style></w:styles>"),
            ("docProps/core.xml", "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>The Keeper</dc:title><dc:creator>A. Writer</dc:creator></cp:coreProperties>"));
        // An outline-level heading marks the chapter. The <text:s/> element must become one space
        // between words.
        string odt = Zip("draft.odt", ("content.xml", "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><office:body><office:text>"
            + "<text:h text:outline-level=\"1\">Chapter One</text:h><text:p>The keeper<text:s/>climbed the stairs.</text:p></office:text></office:body></office:document-content>"));
        // A 20 pt bold heading over 12 pt body text, as Word writes it.
        string rtf = File_("draft.rtf", @"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0\fs24{\b\fs40 Chapter One\par}The keeper climbed the stairs.\par Then the storm arrived.\par}");
        // Word 97 keeps its text as UTF-16 runs between binary tables.
        string doc = File_("draft.doc", [.. new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, .. new byte[508], .. Encoding.Unicode.GetBytes("Chapter One\rThe keeper climbed the stairs."), .. new byte[64]]);

        // The title and author come from docProps/core.xml.
        JsonObject book = Manuscript.Read(docx);
        Assert.Equal(("The Keeper", "A. Writer"), (JsonUtil.S(book, "title"), JsonUtil.S(book, "author")));
        Assert.Equal("# Chapter One\nThe keeper climbed the stairs.\nLamp room", Text(book));
        Assert.Equal("# Chapter One\nThe keeper climbed the stairs.", Text(Manuscript.Read(odt)));
        // The RTF heading differs from the body only in size and bold, and is still marked with
        // "#". Trim absorbs any trailing whitespace left by the last \par.
        Assert.Equal("# Chapter One\nThe keeper climbed the stairs.\nThen the storm arrived.", Text(Manuscript.Read(rtf)).Trim());
        // The .doc body is a 512-byte head of four marker bytes and zeros, then UTF-16LE text. Its
        // \r becomes a newline, and no heading is marked.
        Assert.Equal("Chapter One\nThe keeper climbed the stairs.", Text(Manuscript.Read(doc)));
    }

    [Fact]
    public void PlainTextReadsArabicCodePageAndMarkdown()
    {
        // .NET does not provide code page 1256 until this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        string txt = File_("قصة.txt", Encoding.GetEncoding(1256).GetBytes(Arabic + "\r\nقالت: أشعل المصباح."));
        JsonObject book = Manuscript.Read(txt);
        // With no title inside it, the book is titled by the file name without its extension. The
        // CRLF in the text is kept.
        Assert.Equal(("قصة", Arabic + "\r\nقالت: أشعل المصباح."), (JsonUtil.S(book, "title"), Text(book)));
        string md = File_("notes.md", "## Chapter One\nThe **keeper** climbed the [stairs](http://x).");
        // The "##" heading becomes "# ", and bold markers and link syntax are stripped down to
        // their words.
        Assert.Equal("# Chapter One\nThe keeper climbed the stairs.", Text(Manuscript.Read(md)));
    }

    [Fact]
    public void EpubChaptersComeFromItsSpine()
    {
        string Chapter(string head, string body) => $"<?xml version=\"1.0\"?><html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>{head}</title></head><body><h1>{head}</h1>{body}</body></html>";
        string epub = Zip("book.epub", ("mimetype", "application/epub+zip"),
            ("META-INF/container.xml", "<container><rootfiles><rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>"),
            ("OEBPS/content.opf", "<package><metadata><dc:title>Storm &amp; Sea</dc:title><dc:creator>A. Writer</dc:creator></metadata><manifest>"
                + "<item id=\"c1\" href=\"one.xhtml\"/><item id=\"c2\" href=\"text/two.xhtml\"/></manifest><spine><itemref idref=\"c1\"/><itemref idref=\"c2\"/></spine></package>"),
            ("OEBPS/one.xhtml", Chapter("Chapter One", "<p>The keeper climbed the stairs &amp; lit the&nbsp;lamp.</p>\n<p>Then the storm\n arrived <em>before</em> midnight.</p>")),
            ("OEBPS/text/two.xhtml", Chapter("Chapter Two", "<div>The sea was calm again by morning,<br/>and the boats went out.</div>")));
        // Chapters follow the spine. Their hrefs resolve relative to the OEBPS folder holding the
        // package file, including the text/ subfolder.
        JsonObject book = Manuscript.Read(epub);
        Assert.Equal(("Storm & Sea", "A. Writer"), (JsonUtil.S(book, "title"), JsonUtil.S(book, "author")));
        var chapters = JsonUtil.Objs(book, "chapters").Select(c => (JsonUtil.S(c, "title"), JsonUtil.S(c, "text"))).ToArray();
        // Entities are decoded, &nbsp; becomes a space, line breaks inside a paragraph collapse,
        // paragraphs are split by a blank line, and <br/> becomes one newline. The h1 becomes the
        // chapter title, not text.
        Assert.Equal([("Chapter One", "The keeper climbed the stairs & lit the lamp.\n\nThen the storm arrived before midnight."),
            ("Chapter Two", "The sea was calm again by morning,\nand the boats went out.")], chapters);
    }

    [Fact]
    public void PdfWithTextIsReadAndAScannedOneThroughOcr()
    {
        PdfDocumentBuilder b = new();
        b.DocumentInformation.Title = "The Keeper";
        var font = b.AddStandard14Font(Standard14Font.Helvetica);
        var page = b.AddPage(420, 300);
        // Baselines at 250, 235.6 and 207 leave gaps of 14.4 (1.2 × the 12 pt size) and 28.6,
        // about twice that. The first pair joins, and the larger gap starts a new paragraph.
        page.AddText("The keeper climbed the stairs to the lamp", 12, new PdfPoint(30, 250), font);
        page.AddText("and lit it before the storm arrived.", 12, new PdfPoint(30, 235.6), font);
        page.AddText("By morning the sea was calm again.", 12, new PdfPoint(30, 207), font);
        JsonObject book = Manuscript.Read(File_("typed.pdf", b.Build()));
        Assert.Equal("The Keeper", JsonUtil.S(book, "title"));
        // The printed lines of a paragraph join up again; a line's space more parts paragraphs.
        Assert.Equal("The keeper climbed the stairs to the lamp and lit it before the storm arrived.\n\nBy morning the sea was calm again.", Text(book).Trim());

        // Image only: no text layer at all.
        PdfDocumentBuilder s = new();
        // The page holds only a PNG. Its text can come only from OCR, so the test checks with
        // Contains rather than exact equality.
        s.AddPage(420, 120).AddPng(Page("DejaVu Sans", false, "The lighthouse keeper climbed the stairs."), new PdfRectangle(0, 0, 420, 120));
        string scanned = Text(Manuscript.Read(File_("scanned.pdf", s.Build())));
        Assert.Contains("lighthouse keeper climbed the stairs", scanned);
    }

    [Fact]
    public void PhotosOfEnglishAndArabicPagesAreRead()
    {
        JsonObject en = Manuscript.Read(File_("page.png", Page("DejaVu Sans", false, "The lighthouse keeper climbed the stairs.", "", "Then the storm arrived.")));
        // A photo is flagged as a scan.
        Assert.True(JsonUtil.B(en, "scan"));
        // The blank line between the two lines of print parts them into paragraphs.
        Assert.Equal("The lighthouse keeper climbed the stairs.\n\nThen the storm arrived.", Text(en));
        // The Arabic lines are adjacent, so they stay one paragraph joined by a single newline.
        // The Arabic file name also covers non-ASCII paths.
        Assert.Equal(Arabic + "\nقالت: أشعل المصباح.", Text(Manuscript.Read(File_("صفحة.png", Page("Noto Naskh Arabic", true, Arabic, "قالت: أشعل المصباح.")))));
    }

    /// <summary>
    /// The sample page includes traps for the reader: a script holding "&lt;nav&gt;" in a string,
    /// nested nav elements, an aside, a comment, a later script, a comments section and a footer.
    /// None of them may reach the text.
    /// </summary>
    const string Article = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>The Keeper &ndash; Harbour News</title>"
        + "<style>p { color: red }</style><script>var menu = \"<nav>\";</script></head><body>"
        + "<header><a href=\"/\">Harbour News</a><nav><ul><li>Home</li><li><nav>Sport</nav></li></ul></nav></header>"
        + "<main><article><h1>The Keeper</h1><p>The keeper climbed the stairs &amp; lit the lamp.</p>"
        + "<aside>Related: ten lighthouses</aside><!-- ad --><h2>The Storm</h2><p>Then the storm\n   arrived before midnight.</p><script>track();</script></article>"
        + "<section><p>Comments: 2</p></section></main><footer>&copy; Harbour News</footer></body></html>";

    [Fact]
    public void HtmlArticleAndWebarchiveReadAsTheArticle()
    {
        // Both headings get a "# " prefix, and each block is set apart by a blank line.
        const string text = "# The Keeper\n\nThe keeper climbed the stairs & lit the lamp.\n\n# The Storm\n\nThen the storm arrived before midnight.";
        JsonObject book = Manuscript.Read(File_("article.html", Article));
        // &ndash; in the title is decoded to an en dash.
        Assert.Equal(("The Keeper – Harbour News", text), (JsonUtil.S(book, "title"), Text(book)));

        // Safari's binary property list, its page in UTF-8 with Arabic in it.
        byte[] page = Encoding.UTF8.GetBytes(Article.Replace("Harbour News</title>", "أخبار الميناء</title>"));
        // The webarchive declares UTF-8 for its page, so the Arabic in the title must decode
        // correctly.
        book = Manuscript.Read(File_("article.webarchive", WebArchive(page, "UTF-8")));
        Assert.Equal(("The Keeper – أخبار الميناء", text), (JsonUtil.S(book, "title"), Text(book)));
    }

    [Fact]
    public void ReadableTakesTitleAndMainTextByItsRules()
    {
        // No <title>: the first h1. role=main is the main content; a small article inside it is a
        // teaser, not the article.
        var (title, text) = Scan.Readable("<body><div>Menu</div><div role=\"main\"><h1>Night &#x26; Day</h1><p>The lamp turned all night long above the rocks.</p>"
            + "<article><p>More: the sea</p></article></div></body>");
        // The title comes from the h1 and &#x26; decodes to "&". The paragraph and the nested
        // article are both kept as text after the heading.
        Assert.Equal(("Night & Day", "# Night & Day\n\nThe lamp turned all night long above the rocks.\n\nMore: the sea"), (title, text));
        // No main: the body, without its head or furniture.
        Assert.Equal(("", "Only text."), Scan.Readable("<html><head><style>x{}</style></head><body><nav>Home</nav><p>Only&nbsp;text.</p><footer>x</footer></body></html>"));
    }

    [Fact]
    public void EmptyOrUnreadableFilesEndInManuscriptsError()
    {
        // A page with nothing but navigation has no text and fails as "empty".
        Assert.Equal("empty", Assert.Throws<InvalidDataException>(() => Manuscript.Read(File_("blank.html", "<html><body><nav>Home</nav></body></html>"))).Message);
        // The header is right but the rest is zeros, so there is no page to read and it also fails
        // as "empty".
        Assert.Equal("empty", Assert.Throws<InvalidDataException>(() => Manuscript.Read(File_("broken.webarchive", [.. Encoding.ASCII.GetBytes("bplist00"), .. new byte[40]]))).Message);
        // 600 zero bytes do not look like a .doc, and fail with "doc".
        Assert.Equal("doc", Assert.Throws<InvalidDataException>(() => Manuscript.Read(File_("junk.doc", new byte[600]))).Message);
        using (SKBitmap white = new(300, 200)) using (SKCanvas cv = new(white))
        {
            cv.Clear(SKColors.White);
            // A blank white picture gives OCR nothing, so the error is "no text".
            Assert.Equal("no text", Assert.Throws<InvalidDataException>(() => Manuscript.Read(File_("white.png", white.Encode(SKEncodedImageFormat.Png, 100).ToArray()))).Message);
        }
        // Not a picture at all: Tesseract refuses it.
        Assert.Equal("no text", Assert.Throws<InvalidDataException>(() => Manuscript.Read(File_("broken.jpg", "not a picture"))).Message);
    }

    /// <summary>A .webarchive as Safari writes it: a binary property list holding
    /// {WebMainResource: {WebResourceData, WebResourceTextEncodingName}}.</summary>
    static byte[] WebArchive(byte[] page, string charset)
    {
        // Object header: type in the high four bits with 15 in the low four, then 0x11 and the
        // length as two bytes, high byte first. Lengths must therefore stay below 65536.
        static byte[] Head(int type, int n) => [(byte)(type << 4 | 15), 0x11, (byte)(n >> 8), (byte)n];
        static byte[] Str(string s) => [.. Head(5, s.Length), .. Encoding.ASCII.GetBytes(s)];
        // The objects are a one-pair dictionary, its key, a two-pair dictionary, that dictionary's
        // two keys, the page as data, and the charset. Each dictionary lists its key indexes
        // first, then its value indexes.
        byte[][] objects = [[0xD1, 1, 2], Str("WebMainResource"), [0xD2, 3, 4, 5, 6], Str("WebResourceData"), Str("WebResourceTextEncodingName"), [.. Head(4, page.Length), .. page], Str(charset)];
        List<byte> b = [.. Encoding.ASCII.GetBytes("bplist00")];
        List<int> offsets = [];
        // Records each object's start so the offset table can point at it.
        foreach (byte[] o in objects) { offsets.Add(b.Count); b.AddRange(o); }
        int table = b.Count;
        // Offsets are written as two bytes each, high first, so the whole file must stay under
        // 65536 bytes.
        foreach (int o in offsets) b.AddRange([(byte)(o >> 8), (byte)o]);
        b.AddRange([0, 0, 0, 0, 0, 0, 2, 1]);
        // Each value is reversed from BitConverter's order, so on a little-endian machine it is
        // written big-endian over eight bytes. The values are the object count, the top object (0)
        // and where the offset table starts.
        foreach (long v in new long[] { objects.Length, 0, table }) b.AddRange(Enumerable.Reverse(BitConverter.GetBytes(v)));
        return [.. b];
    }
}
