/*
 * Serves the page's licence requests, picked by an op field. It can read or write a JSON licence
 * file in the settings folder, report a hashed device identity, open a licence-site page in the
 * default browser, or relay POST calls to the licence API. Handle is the entry point, and Device
 * and Post are its helpers. Most file and network failures come back as null, false or status 0
 * instead of being thrown.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelnoLor;

/// <summary>
/// Licence desk for the page.
///
///  - Persists the licence the website handed over, so it stays available across restarts offline.
///  - Fingerprints THIS computer anonymously (a hash of the machine id).
///  - Opens the licence website and forwards licence API requests to it.
/// </summary>
static class Licence
{
    /// <summary>
    /// Shared client used by every Post. A request over 20 seconds throws, and Post's catch turns
    /// that into status 0.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Computed on each access, so it follows the current settings folder.
    /// </summary>
    private static string File => Path.Combine(Program.Paths.SettingsDir, "licence.json");

    /// <summary>Op = what the page asked for: load / save / open / device / post.</summary>
    public static async Task<JsonNode?> Handle(JsonObject m)
    {
        // An absent op gives null, which reaches default and returns null.
        switch (m["op"]?.GetValue<string>())
        {
            case "load":
                // A missing file and unparsable JSON both return null, so the page cannot tell
                // them apart.
                try { return System.IO.File.Exists(File) ? JsonNode.Parse(System.IO.File.ReadAllText(File)) : null; } catch { return null; }
            case "save":
                try
                {
                    // The folder is created first because WriteAllText does not create missing
                    // directories.
                    Directory.CreateDirectory(Program.Paths.SettingsDir);
                    // An absent value is written as the literal null, which a later load parses
                    // back to null.
                    System.IO.File.WriteAllText(File, m["value"]?.ToJsonString() ?? "null");
                    return true;
                }
                catch { return false; }
            case "device":
                return Device();
            case "open":
            {
                var url = m["url"]?.GetValue<string>() ?? "";
                // Only URLs starting with the licence site's fixed prefix are opened. The
                // comparison is ordinal, so a prefix in different case is refused.
                if (!url.StartsWith("https://licence.example/", StringComparison.Ordinal)) return false;
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            case "post":
                return await Post(m["path"]?.GetValue<string>() ?? "", m["body"]);
            default:
                return null;
        }
    }

        private static JsonObject Device()
    {
        // A hash of the machine id, never a serial or a name.
        string guid = "";
        try { using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"); guid = k?.GetValue("MachineGuid") as string ?? ""; } catch { }
        // Falls back to the computer name when no guid was read, which keeps the id stable for
        // that name.
        if (guid.Length == 0) guid = "no-guid-" + Environment.MachineName;
        // The guid gets a fixed prefix before SHA-256, and the digest becomes 64 lowercase hex
        // characters.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("valnovik-device:" + guid))).ToLowerInvariant();
        var test = false;
        // The id keeps the first 32 of those characters after "win-", giving 36 characters.
        return new JsonObject { ["id"] = "win-" + id[..32], ["name"] = Environment.MachineName, ["test"] = test };
    }

    static async Task<JsonObject> Post(string path, JsonNode? body)
    {
        // Paths outside the licence API prefix, or containing "..", get status 0, and no request
        // is sent.
        if (!path.StartsWith("/api/licence/", StringComparison.Ordinal) || path.Contains("..")) return new JsonObject { ["status"] = 0 };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://licence.example" + path);
            req.Content = new StringContent(body?.ToJsonString() ?? "{}", Encoding.UTF8, "application/json");
            req.Headers.UserAgent.ParseAdd("SelnoLor/1.0.67 (Windows; VALNOVIK)");
            using var res = await Http.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            JsonNode? parsed = null;
            // A non-JSON reply leaves parsed null. Error status codes still arrive here, because
            // SendAsync does not throw on them.
            try { parsed = JsonNode.Parse(text); } catch { }
            return new JsonObject { ["status"] = (int)res.StatusCode, ["body"] = parsed };
        }
        catch { return new JsonObject { ["status"] = 0 }; }
    }
}
