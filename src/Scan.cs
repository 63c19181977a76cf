namespace SelnoLor;

internal static class Scan
{
    internal static readonly string[] ImageExts = [];
    internal static string OcrImage(string path) => "";
    internal static string OcrPdf(string path) => "";
    internal static (string, string) Readable(string html) => ("", "");
    internal static string HtmlText(string html) => "";
    internal static string Decode(string s) => s;
}
