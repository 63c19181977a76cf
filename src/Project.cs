using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace SelnoLor;

/// <summary>
/// Shareable project package - a .kbab file.
/// kbab.json identifies the package; project.json holds the book.
/// The audio's absolute paths are project.json's raw text pointing
/// at the book folder, so loading swaps the old folder for the new one,
/// which restores every path at once.
/// </summary>
internal static class Project
{
    internal const string Ext = "kbab";

    private static void AddDir(ZipArchive z, string dir, string prefix)
    {
        foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
            // Any path segment starting with a dot is left out. That includes the ".name.saving"
            // staging file when the package is saved inside the book folder.
            if (rel.Split('/').Any(p => p.StartsWith("."))) continue;
            // WAV and JSON are compressed fast; anything else is stored.
            var level = (rel.EndsWith(".wav") || rel.EndsWith(".json"))
                ? CompressionLevel.Fastest : CompressionLevel.NoCompression;
            z.CreateEntryFromFile(f, prefix + rel, level);
        }
    }

    internal static void Save(string id, List<string> voices,
        List<string> media, string outPath)
    {
        var src = Store.BookDir(id);
        if (!File.Exists(Path.Combine(src, "project.json"))) throw new IOException("no book");
        // Build the package next to its destination, then rename it into
        // place, so a partially written archive never exists under outPath.
        var staged = Path.Combine(Path.GetDirectoryName(outPath) ?? ".",
            "." + Path.GetFileName(outPath) + ".saving");
        var voiceArr = new JsonArray();
        var mediaMap = new JsonObject();
        using (var fs = new FileStream(staged, FileMode.Create))
        using (var z = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            AddDir(z, src, "");
            foreach (var v in voices.Where(v => v.StartsWith("u:")))
            {
                var vd = Store.VoiceDir(v);
                if (vd == null || !Directory.Exists(vd)) continue;
                AddDir(z, vd, "voices/" + Path.GetFileName(vd) + "/");
                voiceArr.Add(v);
            }
            for (var i = 0; i < media.Count; i++)
            {
                var m = media[i];
                if (!File.Exists(m)) continue;
                // The trailing separator stops C:\b\x2\song.wav from counting as inside C:\b\x.
                if (Path.GetFullPath(m).StartsWith(
                    Path.GetFullPath(src) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                    continue; // inside the book, travels with it
                // The 1-based index keeps entries apart when two media share a file name, e.g.
                // 1-a.wav and 2-a.wav.
                var zn = $"{i + 1}-" + Path.GetFileName(m);
                z.CreateEntryFromFile(m, "media/" + zn, CompressionLevel.NoCompression);
                mediaMap[m] = "media/" + zn;
            }
            var j = new JsonObject
            {
                ["format"] = 1,
                ["app"] = "SelnoLor",
                ["version"] = "1.0.81",
                ["bookId"] = id,
                ["bookDir"] = src,
                ["voices"] = voiceArr,
                ["media"] = mediaMap,
            };
            // UTF-8 without BOM, so JSON parsers read the first byte as '{'.
            using var sw = new StreamWriter(z.CreateEntry("kbab.json").Open(),
                new UTF8Encoding(false));
            sw.Write(j.ToJsonString(new() { WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
        // Overwrites an existing package at outPath.
        File.Move(staged, outPath, true);
    }

    /// Everything a review needs, import-shaped: a folder holding the
    /// .kbab package, the original files it was made from, the music and
    /// effects it references, a cover, and a voices folder holding the
    /// sample wav behind every cast entry. Contents.txt names each file.
    internal static string Package(string id, string name,
        List<string> sources, List<string> media,
        List<(string voice, string name)> voices, string cover, string parent)
    {
        var dir = Path.Combine(parent, Studio.SafeName(name) + L.T(" - Package"));
        // An existing folder is never reused. The second package becomes "... - Package 2", then
        // 3, and so on.
        for (var n = 2; Directory.Exists(dir); n++)
            dir = Path.Combine(parent, Studio.SafeName(name) + L.T(" - Package") + $" {n}");
        Directory.CreateDirectory(dir);

        // Arabic date in Arabic; otherwise the user's culture when it is an
        // English Gregorian one, else en-US.
        var ci = System.Globalization.CultureInfo.CurrentCulture;
        var dateCulture = L.Lang == "ar"
            ? new System.Globalization.CultureInfo("ar-AE")
            : ci.TwoLetterISOLanguageName == "en"
                && ci.Calendar is System.Globalization.GregorianCalendar
                ? ci : new System.Globalization.CultureInfo("en-US");

        var lines = new List<string>
        {
            name,
            L.T("Packaged by SelnoLor {0} on {1}")
                .Replace("{0}", "1.0.81").Replace("{1}", DateTime.Now.ToString("f", dateCulture)),
            "",
        };

        void Put(string src, string sub, string label)
        {
            var from = src;
            if (!File.Exists(from))
            {
                // Fall back to the copy kept in the book's original folder.
                var orig = Path.Combine(Store.BookDir(id), "original", FileNameOf(src));
                if (!File.Exists(orig)) { lines.Add(L.T("MISSING")
                    + "  " + label + ": " + src); return; }
                from = orig;
            }
            // An empty sub puts the file at the package root, as the cover does.
            var d = sub.Length == 0 ? dir : Path.Combine(dir, sub);
            Directory.CreateDirectory(d);
            var to = Path.Combine(d, Path.GetFileName(from));
            // Same collision rule as the folder: a clash turns a.mp3 into a 2.mp3, then a 3.mp3.
            for (var n = 2; File.Exists(to); n++)
                to = Path.Combine(d, Path.GetFileNameWithoutExtension(from) + $" {n}"
                    + Path.GetExtension(from));
            try
            {
                File.Copy(from, to);
                lines.Add($"{label}: {(sub.Length == 0 ? "" : sub + "\\")}"
                    + $"{Path.GetFileName(to)}    ({L.T("from")} {src})");
            }
            catch (Exception) { }
        }

        foreach (var s in sources) Put(s, L.T("Original files"), L.T("Original"));
        foreach (var m in media) Put(m, L.T("Music and sound effects"), L.T("Sound"));
        if (cover.Length > 0) Put(cover, "", L.T("Cover"));

        var vsub = L.T("Voice samples");
        foreach (var (v, n) in voices)
        {
            var vd = Store.VoiceDir(v);
            // Voices without a folder or sample are left out silently, not listed as missing.
            if (vd == null) continue;
            var wav = Path.Combine(vd, "sample.wav");
            if (!File.Exists(wav)) continue;
            var d = Path.Combine(dir, vsub);
            Directory.CreateDirectory(d);
            var sample = Studio.SafeName(n.Length == 0 ? v : n);
            var to = Path.Combine(d, sample + ".wav");
            // Two voices with one name keep both samples: the second becomes "name 2.wav".
            for (var k = 2; File.Exists(to); k++)
                to = Path.Combine(d, $"{sample} {k}.wav");
            try { File.Copy(wav, to, true);
                lines.Add($"{L.T("Voice")}: {vsub}\\{Path.GetFileName(to)}"); }
            catch (Exception) { }
        }

        var pkg = Path.Combine(dir, Studio.SafeName(name) + ".kbab");
        // All cast ids are passed, but Save packs only the ones starting with "u:".
        Save(id, voices.Select(x => x.voice).ToList(), media, pkg);
        lines.Add(L.T("Project file: {0}  (open it in SelnoLor to carry on)")
            .Replace("{0}", Path.GetFileName(pkg)));

        File.WriteAllText(Path.Combine(dir, "Contents.txt"),
            string.Join("\r\n", lines),
            new UTF8Encoding(true)); // BOM - Windows reads it as text
        return dir;
    }

    internal static string FileNameOf(string p)
        => p.Split('/', '\\').Last();

    /// Load a .kbab into the library. The book gets a fresh id when its
    /// own is missing or already taken, and the old book folder in
    /// project.json is swapped for the new one.
    ///
    /// On failure, a book folder that never received its project.json is
    /// removed again; the temporary extraction is always removed.
    internal static string Open(string file)
    {
        var tmp = Path.Combine(Path.GetTempPath(), "kbab-open-" + Guid.NewGuid().ToString("N"));
        string? target = null;
        try
        {
            ZipFile.ExtractToDirectory(file, tmp);
            var man = JsonNode.Parse(File.ReadAllText(Path.Combine(tmp, "kbab.json")))
                as JsonObject ?? throw new IOException("not a project");
            var json = File.ReadAllText(Path.Combine(tmp, "project.json"));
            var id = JsonUtil.S(man, "bookId");
            // The id becomes a folder name, so separators, invalid characters, "." and ".." are
            // rejected, as is an id already in the library. A fresh id is "b" plus 11 hex digits,
            // 12 characters in all.
            if (id.Length == 0 || id == "." || id == ".."
                || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || id != Path.GetFileName(id)
                || Directory.Exists(Path.Combine(Store.Books, id)))
                id = "b" + Guid.NewGuid().ToString("N")[..11];
            target = Store.BookDir(id);

            foreach (var s in Directory.GetFileSystemEntries(tmp))
            {
                var n = Path.GetFileName(s);
                // These are handled below. project.json is written last, after its paths are
                // rewritten, and its presence is what the catch block treats as a finished book.
                if (n == "kbab.json" || n == "voices" || n == "media" || n == "project.json") continue;
                // Top-level dot names are skipped here as well as at save time.
                if (n.StartsWith("."))
                    continue; // machine-local
                var to = Path.Combine(target, n);
                if (Directory.Exists(to)) Directory.Delete(to, true);
                else if (File.Exists(to)) File.Delete(to);
                if (Directory.Exists(s)) MoveDir(s, to);
                else File.Move(s, to);
            }

            var vs = Path.Combine(tmp, "voices");
            if (Directory.Exists(vs))
                foreach (var d in Directory.GetDirectories(vs))
                {
                    // An existing voice folder with the same name is kept, and the packaged copy
                    // is dropped. MoveDir copies across volumes; a failed move is ignored and the
                    // voice is simply not installed.
                    var dest = Path.Combine(Store.MyVoices, Path.GetFileName(d));
                    if (!Directory.Exists(dest))
                        try { MoveDir(d, dest); } catch (Exception) { }
                }

            // Media re-links to the extracted copies in the book folder.
            if (man["media"] is JsonObject media && media.Count > 0)
            {
                Directory.CreateDirectory(Path.Combine(target, "media"));
                foreach (var (abs, rel) in media)
                {
                    var zip = rel?.ToString() ?? "";
                    var dest = Path.Combine(target, zip.Replace('/', Path.DirectorySeparatorChar));
                    var from = Path.Combine(tmp, zip.Replace('/', Path.DirectorySeparatorChar));
                    // The zip names come from the manifest, so a name such as "../x" that resolves
                    // outside the book or the extraction folder is skipped.
                    if (!IsUnder(target, dest) || !IsUnder(tmp, from)) continue;
                    // Overwrite: File.Move throws on an existing dest.
                    try { if (File.Exists(dest)) File.Delete(dest);
                        File.Move(from, dest); }
                    catch (Exception) { }
                    // project.json holds paths in their JSON-escaped form, so both sides are
                    // escaped before matching; C:\a\b.wav appears in the raw text as C:\\a\\b.wav.
                    json = json.Replace(JsonEsc(abs), JsonEsc(dest));
                }
            }
            // What is left in the package's media folder travelled inside the book folder (the
            // media of an earlier open), so it goes back into the book's media folder.
            var rest = Path.Combine(tmp, "media");
            if (Directory.Exists(rest))
            {
                var own = Directory.CreateDirectory(Path.Combine(target, "media")).FullName;
                foreach (var f in Directory.GetFiles(rest)) File.Move(f, Path.Combine(own, Path.GetFileName(f)));
            }
            var src = JsonUtil.S(man, "bookDir");
            // This runs after the media swaps. An outside media path can share leading characters
            // with bookDir (C:\b\x and C:\b\x2\song.wav), and replacing bookDir first would change
            // it so its media key no longer matches.
            if (src.Length > 0) json = json.Replace(JsonEsc(src), JsonEsc(target));
            var p = JsonNode.Parse(json) as JsonObject ?? throw new IOException("book");
            p["id"] = id;
            // Milliseconds since the Unix epoch, in UTC.
            p["updated"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            File.WriteAllText(Path.Combine(target, "project.json"),
                p.ToJsonString(new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
                new UTF8Encoding(false));
            return id;
        }
        catch (Exception)
        {
            // A folder we created before failing is worse than no book at
            // all: the UI must never be handed an id it was not offered.
            if (target != null && !File.Exists(Path.Combine(target, "project.json")))
                try { Directory.Delete(target, true); } catch (Exception) { }
            throw;
        }
        finally
        {
            try { Directory.Delete(tmp, true); } catch (Exception) { }
        }
    }

    // Directory.Move cannot cross volumes; when it fails and the target
    // does not exist yet, copy the tree instead.
    private static void MoveDir(string from, string to)
    {
        try { Directory.Move(from, to); return; }
        catch (IOException) when (!Directory.Exists(to)) { }
        Directory.CreateDirectory(to);
        foreach (var d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(to, Path.GetRelativePath(from, f)), true);
    }

    private static bool IsUnder(string baseDir, string path)
    {
        var b = Path.GetFullPath(baseDir);
        // The separator is added only when missing, so a base given with or without a trailing
        // slash behaves the same.
        if (!b.EndsWith(Path.DirectorySeparatorChar)) b += Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same relaxed encoder as the project.json written here, so non-ASCII characters stay
    /// literal. Only backslashes and quotes are escaped, and the result matches the raw text.
    /// </summary>
    private static string JsonEsc(string s)
    {
        var j = System.Text.Json.JsonSerializer.Serialize(
            s, new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        return j[1..^1]; // without the surrounding quotes
    }

    /// File association for double-click opening. HKCU, no admin. Uses the
    /// given icon file when it exists, else the exe's own icon.
    internal static void RegisterFileType(string exe, string icon)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\VALNOVIK.AudiobookProject");
            k.SetValue("", "SelnoLor project");
            using (var i = k.CreateSubKey("DefaultIcon"))
                i.SetValue("", File.Exists(icon) ? "\"" + icon + "\"" : "\"" + exe + "\",0");
            using (var c = k.CreateSubKey(@"shell\open\command"))
                c.SetValue("", $"\"{exe}\" \"%1\"");
            using var x = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.kbab");
            x.SetValue("", "VALNOVIK.AudiobookProject");
        }
        catch (Exception) { }
    }
}
