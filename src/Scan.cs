namespace SelnoLor;

using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Rendering.Skia;

/// <summary>Text out of pictures of pages and scanned PDFs (Tesseract OCR), and readable text out of
/// web pages.</summary>
internal static class Scan
{
    /// <summary>The picture types Tesseract's image library reads.</summary>
    internal static readonly string[] ImageExts = ["png", "jpg", "jpeg", "tif", "tiff", "bmp", "gif", "webp"];

    const RegexOptions I = RegexOptions.IgnoreCase;

    /// <summary>Tesseract's plain-text output already gives lines in reading order (right to left
    /// within Arabic lines) and a blank line between blocks. An unreadable picture gives "".</summary>
    internal static string OcrImage(string path)
    {
        bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        var psi = new ProcessStartInfo(windows ? Path.Combine(Program.NativeDir, "tesseract.exe") : "tesseract",
            // Tesseract on Windows opens files through narrow C paths, so it gets the 8.3 form.
            $"\"{Sys.Short(path)}\" stdout -l eng+ara")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
        };
        using var p = Process.Start(psi)!;
        // Stderr is drained alongside so a chatty run never stalls on a full pipe.
        var err = p.StandardError.ReadToEndAsync();
        string text = p.StandardOutput.ReadToEnd();
        p.WaitForExit(); err.Wait();
        if (p.ExitCode != 0) return "";
        // Pages end in a form feed; spaces left at line ends and runs of blank lines go.
        return Regex.Replace(Regex.Replace(text.Replace("\f", "\n"), @"[ \t]+\n", "\n"), @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>Each page is drawn at 300 dpi, the resolution Tesseract is tuned for, and read like a
    /// photo; pages are joined by a blank line.</summary>
    internal static string OcrPdf(string path)
    {
        var pages = new List<string>();
        string png = Path.Combine(Path.GetTempPath(), "selnolor-ocr-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            using var doc = PdfDocument.Open(path, SkiaRenderingParsingOptions.Instance);
            doc.AddSkiaPageFactory();
            for (int i = 1; i <= doc.NumberOfPages; i++)
            {
                using (var page = doc.GetPageAsSKBitmap(i, 300f / 72, SKColors.White))
                using (var data = page.Encode(SKEncodedImageFormat.Png, 100)) File.WriteAllBytes(png, data.ToArray());
                pages.Add(OcrImage(png));
            }
        }
        finally { File.Delete(png); }
        return string.Join("\n\n", pages.Where(t => t.Length > 0));
    }

    /// <summary>Title and article text of a web page. Scripts, styles and the page's furniture (nav,
    /// header, footer, aside) go; the text comes from main (or role=main, else body), narrowed to its
    /// largest article when that holds at least half of it. h1-h3 become "# " lines.</summary>
    internal static (string, string) Readable(string html)
    {
        if (html.StartsWith("bplist00")) html = WebArchive(html);
        string title = Inner(html, "title") ?? Inner(html, "h1") ?? "";
        html = Regex.Replace(html, @"<!--[\s\S]*?-->|<(script|style)\b[^>]*>[\s\S]*?</\1\s*>", " ", I);
        // Outermost first, so what is nested inside goes with it.
        for (Match m; (m = Regex.Match(html, @"<(nav|header|footer|aside)\b[^>]*>", I)).Success;)
            html = html.Remove(m.Index, Whole(html, m).Length);
        string region = Element(html, @"<(main|\w+(?=[^>]*\brole\s*=\s*[""']?main\b))\b[^>]*>") ?? Element(html, @"<(body)\b[^>]*>") ?? html;
        string text = Text(region, true);
        var article = Regex.Matches(region, @"<(article)\b[^>]*>", I).Cast<Match>()
            .Select(m => Text(Whole(region, m), true)).OrderByDescending(t => t.Length).FirstOrDefault();
        return (title, article != null && article.Length * 2 >= text.Length ? article : text);
    }

    /// <summary>The text of an HTML document or fragment: each block element a paragraph, entities
    /// decoded.</summary>
    internal static string HtmlText(string html) => Text(html, false);

    internal static string Decode(string s) => WebUtility.HtmlDecode(s);

    static string Text(string html, bool headings)
    {
        html = Regex.Replace(html, @"<!--[\s\S]*?-->|<(script|style|head|template)\b[^>]*>[\s\S]*?</\1\s*>", " ", I);
        // Source line breaks are plain spaces in HTML; only the tags below break lines.
        html = Regex.Replace(html, @"\s+", " ");
        html = Regex.Replace(html, @"<br\b[^>]*>", "\n", I);
        // \u0001 marks a heading's start until the text is trimmed line by line.
        if (headings) html = Regex.Replace(html, @"<h[1-3]\b[^>]*>", "\n\n\u0001", I);
        html = Regex.Replace(html, @"</?(p|div|h[1-6]|li|ul|ol|dl|dt|dd|blockquote|pre|section|article|main|header|footer|nav|aside|table|tr|figure|figcaption|hr|address|body)\b[^>]*>", "\n\n", I);
        html = Regex.Replace(html, @"</?t[dh]\b[^>]*>", " ", I);
        var lines = Decode(Regex.Replace(html, "<[^>]*>", "")).Split('\n').Select(l =>
        {
            l = Regex.Replace(l, @"\s+", " ").Trim();
            return l.StartsWith("\u0001") ? (l.TrimStart('\u0001', ' ') is { Length: > 0 } h ? "# " + h : "") : l;
        });
        return Regex.Replace(string.Join("\n", lines), @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>The text of the first such element, or null when there is none or it is blank.</summary>
    static string? Inner(string html, string tag)
    {
        var m = Regex.Match(html, $@"<{tag}\b[^>]*>([\s\S]*?)</{tag}\s*>", I);
        string t = m.Success ? Regex.Replace(Decode(Regex.Replace(m.Groups[1].Value, "<[^>]*>", " ")), @"\s+", " ").Trim() : "";
        return t.Length > 0 ? t : null;
    }

    /// <summary>The first element whose start tag matches (tag name in group 1), up to its closing tag.</summary>
    static string? Element(string html, string startTag) =>
        Regex.Match(html, startTag, I) is { Success: true } m ? Whole(html, m) : null;

    /// <summary>The element that opens at m, up to its balanced closing tag (or the end when unclosed).</summary>
    static string Whole(string html, Match m)
    {
        int depth = 0;
        foreach (Match t in new Regex($@"<(/?){m.Groups[1].Value}\b[^>]*>", I).Matches(html, m.Index))
            if ((depth += t.Groups[1].Length == 0 ? 1 : -1) == 0) return html.Substring(m.Index, t.Index + t.Length - m.Index);
        return html.Substring(m.Index);
    }

    /// <summary>A Safari .webarchive is a binary property list whose WebMainResource holds the page's
    /// bytes. Manuscript hands it over as text (UTF-8, else code page 1256, both byte for byte), so the
    /// bytes are got back first: the reading whose length fits the list's trailer is the right one.
    /// An archive with no page in it gives "".</summary>
    static string WebArchive(string s)
    {
        foreach (var enc in new[] { Encoding.GetEncoding(1256), Encoding.UTF8 })
        {
            byte[] b = enc.GetBytes(s);
            int n = b.Length;
            if (n < 40) continue;
            long Be(long at, int len) { long v = 0; for (int i = 0; i < len; i++) v = v << 8 | b[at + i]; return v; }
            int offSize = b[n - 26], refSize = b[n - 25];
            long count = Be(n - 24, 8), top = Be(n - 16, 8), table = Be(n - 8, 8);
            if (table + count * offSize != n - 32) continue;
            // Only what the page needs is read: data, strings and dictionaries.
            object? Obj(long index)
            {
                long at = Be(table + index * offSize, offSize);
                int type = b[at] >> 4, len = b[at++] & 15;
                if (len == 15) { int size = 1 << (b[at] & 15); len = (int)Be(at + 1, size); at += 1 + size; }
                long Ref(int k) => Be(at + k * refSize, refSize);
                return type switch
                {
                    4 => b.Skip((int)at).Take(len).ToArray(),
                    5 => Encoding.ASCII.GetString(b, (int)at, len),
                    6 => Encoding.BigEndianUnicode.GetString(b, (int)at, len * 2),
                    0xD => Enumerable.Range(0, len).ToDictionary(k => Obj(Ref(k)) as string ?? "", k => Obj(Ref(len + k))),
                    _ => null
                };
            }
            if (Obj(top) is Dictionary<string, object?> d && d.TryGetValue("WebMainResource", out var r) && r is Dictionary<string, object?> main
                && main.TryGetValue("WebResourceData", out var data) && data is byte[] page)
            {
                Encoding charset = Encoding.UTF8;
                try { if (main.TryGetValue("WebResourceTextEncodingName", out var name) && name is string cs) charset = Encoding.GetEncoding(cs); } catch (ArgumentException) { }
                return charset.GetString(page);
            }
        }
        return "";
    }
}
