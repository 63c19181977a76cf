using System.Runtime.InteropServices;

namespace SelnoLor;

/// <summary>Reveal in the system file manager, highlighting the files (SHOpenFolderAndSelectItems)
/// (same-folder files grouped into one call).</summary>
internal static class Shell
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint ILCreateFromPathW(string path);

    [DllImport("shell32.dll")]
    private static extern void ILFree(nint pidl);

    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(nint folder, uint count, nint[] items, uint flags);

    internal static void RevealMany(List<string> files)
    {
        // Folders are opened once per group because every selected item must sit in the folder
        // passed alongside it.
        foreach (var grp in files.GroupBy(f => Path.GetDirectoryName(f) ?? ""))
        {
            var dir = ILCreateFromPathW(grp.Key);
            var items = grp.Select(ILCreateFromPathW).Where(i => i != nint.Zero).ToArray();
            // A file whose ID list could not be made is left out, so the others are still
            // selected, and an unresolved folder skips the call entirely.
            try { if (dir != nint.Zero) SHOpenFolderAndSelectItems(dir, (uint)items.Length, items, 0); }
            finally
            {
                if (dir != nint.Zero) ILFree(dir);
                // Every non-zero ID list is freed even when the shell call throws, since each came
                // from ILCreateFromPathW.
                foreach (var i in items) if (i != nint.Zero) ILFree(i);
            }
        }
    }
}
