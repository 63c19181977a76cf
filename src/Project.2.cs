using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelnoLor;

/// <summary>The book project container (.kbab, a zip):
/// original/ project.json kbab.json voices/&lt;uuid&gt;/ media/ — everything relative inside.
/// Save walks the book folder plus the voices IT USES into one file; Open unpacks it,
/// importing the voices into My Voices, keeping the bundled book id (you can hand a book
/// to someone and they re-save in place), taking a new book id only on a clash.</summary>
internal static class Project
{
    internal const string Ext = "kbab";

    /// <summary>
    /// Skips any entry whose path has a segment starting with '.', so a hidden file or a file under
    /// a hidden folder never goes into the zip. Only .wav and .json files are compressed; every
    /// other file is stored as it is.
    /// </summary>
    private static void AddDir(ZipArchive z, string dir, string prefix)
    {
        foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
            if (rel.Split('/').Any(p => p.StartsWith(".")) ) continue;          // hidden / work-building bits
            z.CreateEntryFromFile(f, prefix + rel, rel.EndsWith(".wav") || rel.EndsWith(".json")
                ? CompressionLevel.Fastest : CompressionLevel.NoCompression);
        }
    }

    internal static void Save(string id, List<string> voices, List<string> media, string outPath)
    {
        var dir = Store.BookDir(id);
        if (!File.Exists(Path.Combine(dir, "project.json"))) throw new IOException("no book");
        // The zip is written to a hidden ".name.saving" file beside the target and moved over it
        // at the end, so a save that fails part way leaves the previous project file untouched.
        var tmp = Path.Combine(Path.GetDirectoryName(outPath) ?? ".", "." + Path.GetFileName(outPath) + ".saving");
        // voices: only the ones this book uses (My Voices stays behind), stored under their uuid
        var vlist = new JsonArray();
        var mediaOut = new JsonObject();               // original folder path -> "media/n-name"
        using (var fs = new FileStream(tmp, FileMode.Create))
        using (var z = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            AddDir(z, dir, "");                          // book dir + project.json at the zip root
            // Only voice ids with the "u:" prefix are bundled. An id whose folder is missing is
            // left out of kbab.json's voice list as well as the zip.
            foreach (var v in voices.Where(v => v.StartsWith("u:")))
            {
                var vd = Store.VoiceDir(v); if (vd == null || !Directory.Exists(vd)) continue;
                AddDir(z, vd, "voices/" + Path.GetFileName(vd) + "/"); vlist.Add(v);
            }
            // music / effect files that are NOT already inside the book folder
            for (int i = 0; i < media.Count; i++)
            {
                var src = media[i];
                if (!File.Exists(src)) continue;
                // already inside this book folder — it went in with the folder
                if (Path.GetFullPath(src).StartsWith(Path.GetFullPath(dir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                // The 1-based index prefix keeps two sources with the same file name apart:
                // "a/x.wav" and "b/x.wav" become "1-x.wav" and "2-x.wav".
                var name = (i + 1) + "-" + Path.GetFileName(src);
                z.CreateEntryFromFile(src, "media/" + name, CompressionLevel.NoCompression);
                mediaOut[src] = "media/" + name;
            }
            var info = new JsonObject { ["format"] = 1, ["app"] = "SelnoLor", ["version"] = "1.0.67",
                ["bookId"] = id, ["bookDir"] = dir, ["voices"] = vlist, ["media"] = mediaOut };
            using var sw = new StreamWriter(z.CreateEntry("kbab.json").Open(), new UTF8Encoding(false));
            sw.Write(info.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
        // Replaces any existing file at outPath only after the zip is fully written and closed.
        File.Move(tmp, outPath, true);
    }

    /// <summary>Build a shareable package folder (classic audiobook behaviour): the original
    /// file(s), the music/effect files, the voice samples, the cover, and a .kbab for anyone who
    /// owns this app. Everything is tidy, labelled, and explained in Contents.txt.</summary>
    internal static string Package(string id, string name, List<string> sources, List<string> media,
        List<(string uuid, string app)> voices, string cover, string parent)
    {
        var dir = Path.Combine(parent, Studio.SafeName(name) + " - Package");
        // Never reuses an existing folder: "Book - Package", then "Book - Package 2", "Book -
        // Package 3", and so on.
        for (int n = 2; Directory.Exists(dir); n++) dir = Path.Combine(parent, Studio.SafeName(name) + " - Package " + n);
        Directory.CreateDirectory(dir);
        var list = new List<string> { name, $"Packaged by SelnoLor 1.0.67 on {DateTime.Now:f}", "" };
        void Put(string src, string sub, string label)
        {
            var from = src;
            if (!File.Exists(from))
            {   // the working copy may have been replaced — fall back to the original
                var o = Path.Combine(Store.BookDir(id), "original", FileNameOf(src));
                if (!File.Exists(o)) { list.Add("MISSING  " + label + ": " + src); return; }
                from = o;
            }
            var d = sub.Length == 0 ? dir : Path.Combine(dir, sub); Directory.CreateDirectory(d);
            var to = Path.Combine(d, Path.GetFileName(from));
            // Same-named files get a number before the extension, e.g. "song.mp3" becomes "song
            // 2.mp3", so nothing already copied is overwritten.
            for (int n = 2; File.Exists(to); n++) to = Path.Combine(d, Path.GetFileNameWithoutExtension(from) + " " + n + Path.GetExtension(from));
            // A copy that fails is left out of Contents.txt without being recorded as missing.
            try { File.Copy(from, to); list.Add($"{label}: {(sub.Length == 0 ? "" : sub + "\\")}{Path.GetFileName(to)}    (from {src})"); }
            catch (Exception) { }
        }
        foreach (var f in sources) Put(f, "Original files", "Original");
        foreach (var f in media) Put(f, "Music and sound effects", "Sound");
        if (cover.Length > 0) Put(cover, "", "Cover");
        foreach (var (uuid, app) in voices)
        {
            var vd = Store.VoiceDir(uuid); if (vd == null) continue;
            var wav = Path.Combine(vd, "sample.wav"); if (!File.Exists(wav)) continue;
            var d = Path.Combine(dir, "Voice samples"); Directory.CreateDirectory(d);
            var sample = Studio.SafeName(app.Length == 0 ? uuid : app);
            var to = Path.Combine(d, sample + ".wav");
            // Two voices with one name keep both samples: the second becomes "name 2.wav".
            for (int n = 2; File.Exists(to); n++) to = Path.Combine(d, sample + " " + n + ".wav");
            try { File.Copy(wav, to, true); list.Add("Voice: Voice samples\\" + Path.GetFileName(to)); } catch (Exception) { }
        }
        var kbab = Path.Combine(dir, Studio.SafeName(name) + ".kbab");
        // The bundled project file is written last, after the loose copies.
        Save(id, voices.Select(v => v.uuid).ToList(), media, kbab);
        list.Add("Project file: " + Path.GetFileName(kbab) + "  (open it in SelnoLor to carry on)");
        // Written as UTF-8 with a BOM and CRLF line endings.
        File.WriteAllText(Path.Combine(dir, "Contents.txt"), string.Join("\r\n", list), new UTF8Encoding(true));
        return dir;
    }

    /// <summary>
    /// Splits on both '/' and '\\', so a path stored in either style gives its last segment.
    /// </summary>
    internal static string FileNameOf(string p) => p.Split('/', '\\').Last();

    /// <summary>Returns the book id to open.</summary>
    internal static string Open(string file)
    {
        // Each open unpacks into its own fresh temporary folder, which the finally block always
        // removes.
        var tmp = Path.Combine(Path.GetTempPath(), "kbab-open-" + Guid.NewGuid().ToString("N"));
        string? dir = null;
        try
        {
            ZipFile.ExtractToDirectory(file, tmp);
            var info = JsonNode.Parse(File.ReadAllText(Path.Combine(tmp, "kbab.json"))) as JsonObject
                ?? throw new IOException("not a project");
            var json = File.ReadAllText(Path.Combine(tmp, "project.json"));
            var id = JsonUtil.S(info, "bookId");                  // KEEP the id: re-saving in place
            // The bundled id is kept so a re-save goes back to the same book. A new random id is
            // used when the bundled one is empty, "." or "..", contains characters not allowed in
            // a file name, or already exists under Books, so an existing book is never
            // overwritten.
            if (id.Length == 0 || id is "." or ".." || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || Directory.Exists(Path.Combine(Store.Books, id)))
                id = "b" + Guid.NewGuid().ToString("N")[..11];
            dir = Store.BookDir(id);
            foreach (var e in Directory.GetFileSystemEntries(tmp))
            {
                var nm = Path.GetFileName(e);
                // These entries are handled separately below; everything else at the zip root goes
                // into the book folder.
                if (nm is "kbab.json" or "voices" or "media" or "project.json" || nm.StartsWith(".")) continue;
                var to = Path.Combine(dir, nm);
                if (Directory.Exists(to)) Directory.Delete(to, true); else if (File.Exists(to)) File.Delete(to);
                if (Directory.Exists(e)) MoveDir(e, to); else File.Move(e, to);
            }
            // shared voices — import into My Voices (a voice already there is kept as it is)
            var vsrc = Path.Combine(tmp, "voices");
            if (Directory.Exists(vsrc))
            {
                foreach (var vd in Directory.GetDirectories(vsrc))
                {
                    var to = Path.Combine(Store.MyVoices, Path.GetFileName(vd));
                    // A voice already in My Voices is left as it is, MoveDir copies across
                    // volumes, and a failed move is ignored.
                    if (!Directory.Exists(to))
                    {
                        try { MoveDir(vd, to); } catch (Exception) { }
                    }
                }
            }
            // music / effect files next to the book → new absolute paths
            if (info["media"] is JsonObject mm && mm.Count > 0)
            {
                Directory.CreateDirectory(Path.Combine(dir, "media"));
                foreach (var (origPath, rel) in mm)
                {
                    var rels = rel?.ToString() ?? "";
                    var to = Path.Combine(dir, rels.Replace('/', '\\'));
                    var from = Path.Combine(tmp, rels.Replace('/', '\\'));
                    // Skips any map entry whose target or source would resolve outside the book
                    // folder or the temporary folder.
                    if (!IsInside(dir, to) || !IsInside(tmp, from)) continue;
                    try { if (File.Exists(to)) File.Delete(to); File.Move(from, to); }
                    catch (Exception) { }
                    // The paths are compared in their JSON-escaped form, so a Windows path like
                    // "C:\\m.wav" matches its "C:\\\\m.wav" text in project.json.
                    json = json.Replace(JsonEsc(origPath), JsonEsc(to));        // remap every reference
                }
            }
            // what is left in the package's media folder travelled inside the book folder (the
            // media of an earlier open) → back into the book's media folder
            var rest = Path.Combine(tmp, "media");
            if (Directory.Exists(rest))
            {
                var own = Directory.CreateDirectory(Path.Combine(dir, "media")).FullName;
                foreach (var f in Directory.GetFiles(rest)) File.Move(f, Path.Combine(own, Path.GetFileName(f)));
            }
            // where it used to live (portability for anything not in the map)
            var oldDir = JsonUtil.S(info, "bookDir");
            // Runs after the per-file remap, so references to files inside the old book folder
            // still point to the new one.
            if (oldDir.Length > 0) json = json.Replace(JsonEsc(oldDir), JsonEsc(dir));
            // stamp the id + updated time
            var pj = JsonNode.Parse(json) as JsonObject ?? throw new IOException("book");
            pj["id"] = id; pj["updated"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            File.WriteAllText(Path.Combine(dir, "project.json"), pj.ToJsonString(new JsonSerializerOptions
            { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), new UTF8Encoding(false));
            return id;
        }
        catch (Exception)
        {
            // Removes a partly created book folder only when no project.json was written, so an
            // existing book is not deleted.
            if (dir != null && !File.Exists(Path.Combine(dir, "project.json"))) { try { Directory.Delete(dir, true); } catch (Exception) { } }
            throw;
        }
        finally { try { Directory.Delete(tmp, true); } catch (Exception) { } }
    }

    private static void MoveDir(string from, string to)
    {
        // Directory.Move fails across volumes, for example from the temp folder to another drive;
        // in that case it falls back to copying. It is not a fallback when the target already
        // exists.
        try { Directory.Move(from, to); return; } catch (IOException) when (!Directory.Exists(to)) { }
        Directory.CreateDirectory(to);
        foreach (var d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) File.Copy(f, Path.Combine(to, Path.GetRelativePath(from, f)), true);
    }

    private static bool IsInside(string baseDir, string path)
    {
        var b = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Serializes the string to JSON and removes the surrounding quotes, leaving only its escaped
    /// text.
    /// </summary>
    private static string JsonEsc(string s)
    {
        var j = JsonSerializer.Serialize(s, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        return j.Substring(1, j.Length - 2);
    }

    /// <summary>Associate .kbab with this EXE for the current user (no admin).</summary>
    internal static void RegisterFileType(string exe, string icon)
    {
        try
        {
            using var root = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\VALNOVIK.AudiobookProject")!;
            root.SetValue("", "SelnoLor project");
            // Uses the icon file when it exists, otherwise the first icon inside the EXE (",0").
            using (var di = root.CreateSubKey("DefaultIcon")!) di.SetValue("", icon.Length > 0 && File.Exists(icon) ? "\"" + icon + "\"" : "\"" + exe + "\",0");
            using (var cmd = root.CreateSubKey(@"shell\open\command")!) cmd.SetValue("", "\"" + exe + "\" \"%1\"");
            using var assoc = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\." + Ext)!;
            assoc.SetValue("", "VALNOVIK.AudiobookProject");
        }
        catch (Exception) { }
    }
}
