namespace SelnoLor;

internal static class Mp4
{
    internal static void Remux(string src, string dst, List<(string Title, double Start)> chapters, Encode.Meta meta, bool m4b) { }
}
