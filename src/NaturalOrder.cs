using System.Runtime.InteropServices;

namespace SelnoLor;

/// <summary>Human ordering for file names (StrCmpLogicalW): chapter-7 &lt; chapter-10 &lt;
/// chapter-26.</summary>
internal sealed class NaturalOrder : IComparer<string>
{
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string a, string b);

    /// <summary>
    /// Null is compared as an empty string, so a null name sorts like "" instead of throwing.
    /// </summary>
    public int Compare(string? a, string? b) => StrCmpLogicalW(a ?? "", b ?? "");
}
