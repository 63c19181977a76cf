/*
 * Rebuilds the audio of each chapter that has items, encodes it to AAC, and packs it with
 * per-chapter xhtml, SMIL overlays, a nav document and a package file into an EPUB zip. Make
 * refuses a second export while one runs, runs Build on a worker task, and reports busy, error and
 * done states through OnEvent on the UI thread. Build loops over the chapters, writing each
 * chapter's files at once and collecting manifest, spine, nav and duration entries. It writes
 * nav.xhtml and package.opf only after the loop, because they need every chapter. Heard lines are
 * paired with their start times purely by index.
 */
namespace SelnoLor;

using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using SkiaSharp;

/// <summary>
/// Writes the audiobook back out as an EPUB 3 with a Media Overlay: one xhtml
/// per chapter (the text as it reached the ears) and, per chapter, one AAC clip
/// plus a SMIL that matches each heard line to a span and its time range. So it
/// not only plays, it can be followed by text, and seeked by the user.
///
/// Everything runs off the UI thread: the audio of every chapter is rendered
/// again here, encoded, and packed.
/// </summary>
sealed class EpubMaker {
	public static readonly EpubMaker Shared = new();

	/// <summary>
	/// Set in Make before the task starts and cleared by the task after Build returns or throws, so
	/// a Make call during an export only answers "busy".
	/// </summary>
	bool _busy;

	/// <summary>export events back to the page</summary>
	public Action<JsonObject>? OnEvent;

	/// <summary>
	/// Ampersand is replaced first so the entities added afterwards are not escaped twice;
	/// "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c". Attributes here are double-quoted, so single
	/// quotes are left alone.
	/// </summary>
	static string X(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
	/// <summary>
	/// Keeps letters, digits, '-' and '_' and adds the "ln-" prefix, so the result is never empty
	/// and never starts with a digit; "3.2" gives "ln-32". The SMIL text src and the span ids both
	/// go through this, so they match.
	/// </summary>
	static string Xid(string s) => "ln-" + new string(s.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
	// 3:07:05.250 - what a SMIL clipBegin/clipEnd wants
	static string Clock(double t) {
		// Negative times clamp to zero and hours are not wrapped; 3725.4 s gives ms 3725400, s
		// 3725, h 1, m 2, so "1:02:05.400".
		long ms = (long)Math.Round(Math.Max(0, t) * 1000), s = ms / 1000, h = s / 3600, m = s / 60 % 60;
		return $"{h}:{m:00}:{s % 60:00}.{ms % 1000:000}";
	}

	/// <summary>Build an EPUB into outPath.tmp then rename, so a crash leaves nothing half-written.</summary>
	public void Make(JsonObject cfg, string outPath) {
		if (_busy) { Send(new JsonObject { ["event"] = "export", ["state"] = "busy" }); return; }
		_busy = true;
		Busy.Set("export", true);
		// The caller returns at once, and all results arrive later as events.
		Task.Run(() => {
			var sw = System.Diagnostics.Stopwatch.StartNew();
			string? err = null;
			// Only the message of a failure reaches the page, and the busy flags are still cleared
			// below.
			try { Build(cfg, outPath); } catch (Exception e) { err = e.Message; }
			_busy = false;
			Busy.Set("export", false);
			if (err != null) Send(new JsonObject { ["event"] = "export", ["state"] = "error", ["error"] = err });
			else Send(new JsonObject { ["event"] = "export", ["state"] = "done", ["files"] = new JsonArray(outPath), ["ms"] = sw.ElapsedMilliseconds, ["seconds"] = 0 });
		});
	}

	void Build(JsonObject o, string outPath) {
		// The parsed chapters and the raw "chapters" objects are paired by index; cs may be
		// shorter, and the loop then uses an empty object.
		var (s, chapters) = Studio.Parse(o);
		var cs = JsonUtil.Objs(o, "chapters").ToList();                     // text per chapter
		var meta = JsonUtil.Obj(o, "meta");
		string title = JsonUtil.S(meta, "title").Length > 0 ? JsonUtil.S(meta, "title") : "Audiobook";
		string author = JsonUtil.S(meta, "author"), narrator = JsonUtil.S(meta, "narrator");
		string lang = JsonUtil.S(o, "lang").Length > 0 ? JsonUtil.S(o, "lang") : "en";
		// Used for the xhtml, the nav, the package and the spine's page-progression-direction.
		string dir = lang is "ar" or "he" or "fa" or "ur" ? "rtl" : "ltr";

		// A fresh folder per export, removed in the finally block whether Build succeeds or
		// throws.
		string tmp = Path.Combine(Path.GetTempPath(), "kbab-epub-" + Guid.NewGuid().ToString("N"));
		try {
			string oebps = Path.Combine(tmp, "OEBPS");
			foreach (var d in new[] { "META-INF", "OEBPS/text", "OEBPS/smil", "OEBPS/audio" }) Directory.CreateDirectory(Path.Combine(tmp, d));
			// No BOM, matching the encoding="UTF-8" declarations written into every file.
			var utf8 = new UTF8Encoding(false);
			File.WriteAllText(Path.Combine(tmp, "META-INF", "container.xml"),
				"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"OEBPS/package.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>", utf8);
			File.WriteAllText(Path.Combine(oebps, "style.css"),
				"body { font-family: serif; line-height: 1.6; margin: 0 5%; }\nh1 { font-size: 1.5em; margin: 1.2em 0 .8em; line-height: 1.3; }\np { margin: 0 0 .9em; text-indent: 0; }\n" +
				// the current line, as a player highlights it
				".-epub-media-overlay-active { background-color: #FCE3C8; color: #1A1A1A; border-radius: 3px; }\n", utf8);

			// cover
			string coverItem = "";
			string cover = JsonUtil.S(meta, "cover");
			// A cover that fails to load leaves coverItem empty, which drops both its manifest
			// item and the cover meta.
			if (cover.Length > 0) {
				using var img = Images.Load(cover);
				if (img != null) { using var data = img.Encode(SKEncodedImageFormat.Jpeg, 88); File.WriteAllBytes(Path.Combine(oebps, "cover.jpg"), data.ToArray()); coverItem = "<item id=\"cover-image\" href=\"cover.jpg\" media-type=\"image/jpeg\" properties=\"cover-image\"/>"; }
			}

			var manifest = new List<string>();                                  // content items
			var spine = new List<string>();                                     // reading order
			var navLinks = new List<string>();
			var mediaMeta = new List<string>();                                 // media:duration per chapter
			// Sums the durations of only those chapters that got at least one overlay entry.
			double total = 0;

			float[]? music = null;                                              // read once, chapters can use it
			// A music file that cannot be read is ignored, and chapters are rendered with null
			// music.
			if (s.MusicPath != null) try { music = AudioIO.Read(s.MusicPath, Studio.OutRate); } catch { }

			Studio.Shared.ResetCancel();

			for (int i = 0; i < chapters.Count; i++) {
				// Scaled so it stays below 0.95, leaving the rest for the nav, package and zip
				// steps; chapter 2 of 4 reports 0.475.
				Send(new JsonObject { ["event"] = "export", ["state"] = "progress", ["progress"] = (double)i / Math.Max(1, chapters.Count) * .95, ["chapter"] = i });
				var cin = i < cs.Count ? cs[i] : new JsonObject();
				// Zero-padded, so chapter 1 is "001"; it names the xhtml, SMIL and audio files and
				// their manifest ids.
				string cid = (i + 1).ToString("000");
				// Non-string entries become null rather than being dropped, so each position still
				// lines up with the matching start time.
				var lineIds = (cin["ids"] as JsonArray)?.Select(v => (v as JsonValue)?.TryGetValue<string>(out var t) == true ? t : null).ToList() ?? new();
				var lineObjs = JsonUtil.Objs(cin, "lines").ToList();
				var ch = chapters[i];
				string cname = ch.Title.Length > 0 ? ch.Title : (i + 1).ToString();

				// audio
				var overlays = new List<string>();
				string audioFile = "";
				if (ch.Items.Count > 0) {
					var (audio, starts) = Studio.Shared.ChapterAudioMarked(ch, s, music);
					if (audio.Length > 0) {
						audioFile = "ch" + cid + ".m4a";
						Encode.Aac(audio, Studio.OutRate, Path.Combine(oebps, "audio", audioFile), 96, new List<(string, double)>(), new Encode.Meta());
						// Chapter length in seconds, from the sample count over the output rate.
						double cdur = audio.Length / Studio.OutRate;
						int par = 0;
						// A line ends where the next one starts, and the last ends at the chapter
						// length minus the tail. With starts [0, 2.5], cdur 10 and TailMs 800, the
						// clips are 0–2.5 and 2.5–9.2. Null ids are skipped without advancing par,
						// so the p ids stay consecutive.
						for (int k = 0; k < lineIds.Count && k < starts.Count; k++) {
							string? id = lineIds[k];
							if (id == null) continue;
							double st = starts[k], en = k + 1 < starts.Count ? starts[k + 1] : cdur - s.TailMs / 1000.0;
							// clipEnd is kept at least 0.2 s past clipBegin, so no clip is empty
							// or reversed.
							overlays.Add($"<par id=\"p{++par}\"><text src=\"../text/ch{cid}.xhtml#{Xid(id)}\"/><audio src=\"../audio/{audioFile}\" clipBegin=\"{Clock(st)}\" clipEnd=\"{Clock(Math.Max(st + .2, en))}\"/></par>");
						}
						// Only audio that an overlay plays counts toward the book's duration.
						if (overlays.Count > 0) {
							total += cdur;
							mediaMeta.Add($"<meta property=\"media:duration\" refines=\"#smil{cid}\">{Clock(cdur)}</meta>");
						}
					}
				}

				// text
				var body = new StringBuilder();
				var para = new List<string>();
				// Joins the pending spans into one paragraph and empties the list.
				void Flush() { if (para.Count > 0) { body.Append("<p>" + string.Join(" ", para) + "</p>\n"); para.Clear(); } }
				foreach (var ln in lineObjs) {
					string lid = Xid(JsonUtil.S(ln, "id")), lt = X(JsonUtil.S(ln, "text"));
					// A title line closes any open paragraph and becomes an h1. Other lines
					// collect as spans until one carries paraEnd.
					if (JsonUtil.B(ln, "title", false)) { Flush(); body.Append($"<h1 id=\"{lid}\">{lt}</h1>\n"); }
					else { para.Add($"<span id=\"{lid}\">{lt}</span>"); if (JsonUtil.B(ln, "paraEnd", false)) Flush(); }
				}
				// Lines after the last paraEnd still get a paragraph.
				Flush();
				string xhtmlBody = body.ToString();
				// A chapter with no title line gets its name as a heading.
				if (!xhtmlBody.Contains("<h1")) xhtmlBody = "<h1>" + X(cname) + "</h1>\n" + xhtmlBody;

				File.WriteAllText(Path.Combine(oebps, "text", "ch" + cid + ".xhtml"),
					$"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE html>\n<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\" xml:lang=\"{lang}\" lang=\"{lang}\" dir=\"{dir}\">\n" +
					$"<head><meta charset=\"utf-8\"/><title>{X(cname)}</title><link rel=\"stylesheet\" type=\"text/css\" href=\"../style.css\"/></head>\n<body><section epub:type=\"chapter\">\n{xhtmlBody}</section></body></html>", utf8);

				// The media-overlay value, the SMIL item id and the refines target in mediaMeta
				// all use "smil" plus cid, so they must stay in step.
				if (overlays.Count > 0) {
					File.WriteAllText(Path.Combine(oebps, "smil", "ch" + cid + ".smil"),
						$"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<smil xmlns=\"http://www.w3.org/ns/SMIL\" xmlns:epub=\"http://www.idpf.org/2007/ops\" version=\"3.0\">\n<body><seq id=\"seq{cid}\" epub:textref=\"../text/ch{cid}.xhtml\" epub:type=\"chapter\">\n{string.Join("\n", overlays)}\n</seq></body></smil>", utf8);
					manifest.Add($"<item id=\"ch{cid}\" href=\"text/ch{cid}.xhtml\" media-type=\"application/xhtml+xml\" media-overlay=\"smil{cid}\"/>");
					manifest.Add($"<item id=\"smil{cid}\" href=\"smil/ch{cid}.smil\" media-type=\"application/smil+xml\"/>");
				} else manifest.Add($"<item id=\"ch{cid}\" href=\"text/ch{cid}.xhtml\" media-type=\"application/xhtml+xml\"/>");
				// Every audio file in the zip is declared, with or without an overlay that plays it.
				if (audioFile.Length > 0) manifest.Add($"<item id=\"aud{cid}\" href=\"audio/{audioFile}\" media-type=\"audio/mp4\"/>");
				// Every chapter enters the reading order and the nav, with or without audio.
				spine.Add("<itemref idref=\"ch" + cid + "\"/>");
				navLinks.Add($"<li><a href=\"text/ch{cid}.xhtml\">{X(cname)}</a></li>");
			}

			// nav doc (also the chapter list) and package
			File.WriteAllText(Path.Combine(oebps, "nav.xhtml"),
				$"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE html>\n<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\" xml:lang=\"{lang}\" lang=\"{lang}\" dir=\"{dir}\">\n" +
				$"<head><meta charset=\"utf-8\"/><title>{X(title)}</title></head>\n<body><nav epub:type=\"toc\" id=\"toc\"><h1>{X(title)}</h1><ol>\n{string.Join("\n", navLinks)}\n</ol></nav></body></html>", utf8);

			// The identifier is a new GUID on each export, so two exports of the same book carry
			// different identifiers.
			string opf = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"bookid\" xml:lang=\"{lang}\" dir=\"{dir}\">\n<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n" +
				$"<dc:identifier id=\"bookid\">urn:uuid:{Guid.NewGuid()}</dc:identifier>\n<dc:title>{X(title)}</dc:title>\n" +
				(author.Length == 0 ? "" : "<dc:creator>" + X(author) + "</dc:creator>\n") +
				$"<dc:language>{lang}</dc:language>\n<meta property=\"dcterms:modified\">{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}</meta>\n" +
				(narrator.Length == 0 ? "" : "<meta property=\"media:narrator\">" + X(narrator) + "</meta>\n") +
				$"<meta property=\"media:active-class\">-epub-media-overlay-active</meta>\n<meta property=\"media:duration\">{Clock(total)}</meta>\n{string.Join("\n", mediaMeta)}\n" +
				(coverItem.Length == 0 ? "" : "<meta name=\"cover\" content=\"cover-image\"/>\n") +
				$"</metadata>\n<manifest>\n<item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>\n<item id=\"css\" href=\"style.css\" media-type=\"text/css\"/>\n{coverItem}\n{string.Join("\n", manifest)}\n</manifest>\n" +
				$"<spine page-progression-direction=\"{dir}\">\n{string.Join("\n", spine)}\n</spine>\n</package>";
			File.WriteAllText(Path.Combine(oebps, "package.opf"), opf, utf8);

			// pack: mimetype first and stored - EPUB needs it that way
			string dest = outPath + ".tmp";
			// The mimetype entry is created before any other entry.
			using (var fs = new FileStream(dest, FileMode.Create))
			using (var zip = new ZipArchive(fs, ZipArchiveMode.Create)) {
				using (var w = new StreamWriter(zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open(), new UTF8Encoding(false))) w.Write("application/epub+zip");
				foreach (var f in Directory.GetFiles(tmp, "*", SearchOption.AllDirectories)) {
					// Backslashes become slashes, so Windows paths turn into zip entry names.
					string rel = Path.GetRelativePath(tmp, f).Replace('\\', '/');
					if (rel == "mimetype") continue;
					// AAC and JPEG data is already compressed, so those entries are stored as is.
					zip.CreateEntryFromFile(f, rel, rel.EndsWith(".m4a") || rel.EndsWith(".jpg") ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
				}
			}
			// Replaces any existing file at outPath only once the zip has been fully written.
			File.Move(dest, outPath, true);
		} finally {
			// A failed cleanup of the temp folder is ignored and does not hide the export result.
			try { Directory.Delete(tmp, true); } catch { }
		}
	}

	/// <summary>
	/// OnEvent is read when the posted action runs on the UI thread, not when Send is called.
	/// </summary>
	void Send(JsonObject o) => Ui.Post(() => OnEvent?.Invoke(o));
}
