using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using QRCoder;

namespace SelnoLor;

/// <summary>
/// "Send to phone" — puts a file on your phone with no cable. The app starts a tiny
/// page server on the LAN and shows its QR; the phone downloads over Wi-Fi. Nothing
/// leaves the local network.
///
/// When the Windows firewall blocks inbound for the app, one elevated netsh run
/// replaces that with a local-subnet allow rule.
/// </summary>
internal sealed class PhoneShare
{
    internal static readonly PhoneShare Shared = new();
    private TcpListener? _listener;
    private string? _file;
    private string _token = "";
    private CancellationTokenSource? _cts;

    internal static string? LanIP()
    {
        string? pick = null;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            if (nic.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
                || nic.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase))
                continue;
            var props = nic.GetIPProperties();
            if (props.GatewayAddresses.Count == 0) continue; // skip adapters with no real network
            foreach (var a in props.UnicastAddresses)
            {
                if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var ip = a.Address.ToString();
                // Link-local addresses mean no DHCP lease, so a phone couldn't reach them.
                if (ip.StartsWith("169.254")) continue;
                // A later Wi-Fi address replaces an earlier pick, and otherwise the first usable
                // address is kept.
                if (pick == null || nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    pick = ip; // prefer a real Wi-Fi LAN interface
            }
        }
        return pick;
    }

    /// <summary>
    /// True when an enabled inbound block rule for this program covers an active
    /// profile that has the firewall turned on. Any failure to read the firewall
    /// counts as not blocked.
    /// </summary>
    internal static bool Blocked()
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            var fwType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (exe.Length == 0 || fwType == null) return false;
            dynamic fp = Activator.CreateInstance(fwType)!;
            int active = (int)fp.CurrentProfileTypes;
            int guarded = 0; // active profile bits with the firewall on
            foreach (int bit in new[] { 1, 2, 4 }) // Domain, Private, Public
            {
                if ((active & bit) == 0) continue;
                bool isOn = true;
                // If the per-profile state can't be read, the profile counts as on, which leans
                // toward reporting a block.
                try { isOn = (bool)fp.FirewallEnabled[bit]; } catch { }
                if (isOn) guarded |= bit;
            }
            if (guarded == 0) return false; // firewall off on every active profile
            foreach (var rule in fp.Rules)
            {
                string? app = rule.ApplicationName as string;
                if (app != null &&
                    string.Equals(Environment.ExpandEnvironmentVariables(app), exe,
                        StringComparison.OrdinalIgnoreCase))
                {
                    int protocol = (int)rule.Protocol;
                    // Direction 1 is inbound, Action 0 is block, and protocol 6 is TCP while 256
                    // is any protocol.
                    if ((bool)rule.Enabled && (int)rule.Direction == 1 && (int)rule.Action == 0 &&
                        (protocol == 6 || protocol == 256) &&
                        ((int)rule.Profiles & guarded) != 0)
                        return true; // inbound block rule for this program
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Program-scoped inbound allow, applied as one elevated step — the user sees a
    /// single Windows consent prompt. Returns whether the program is no longer blocked.
    /// </summary>
    internal static bool Allow()
    {
        var exe = Environment.ProcessPath ?? "";
        if (exe.Length == 0) return false;
        try
        {
            // Drop any existing inbound rules for the program, then allow it from the
            // local subnet on both private and public networks.
            var fireRule = $"/d /s /c \"netsh advfirewall firewall delete rule name=all dir=in program=\"{exe}\" & " +
                $"netsh advfirewall firewall add rule name=\"SelnoLor (Send to phone)\" dir=in " +
                $"action=allow program=\"{exe}\" profile=private,public remoteip=localsubnet enable=yes\"";
            var psi = new ProcessStartInfo("cmd.exe", fireRule)
            {
                Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) return false;
            p.WaitForExit(60000);
        }
        catch { return false; } // declined UAC or no rights
        // The result comes from reading the firewall again, not from netsh's exit code, which is
        // not available through the shell launch.
        return !Blocked();
    }

    /// <summary>
    /// Serve <paramref name="path"/> at a token URL for up to 30 minutes; hands back the
    /// link + a QR PNG. Pass <paramref name="blocked"/> when the firewall state is already
    /// known to avoid re-querying it.
    /// </summary>
    internal JsonObject Start(string path, string qrTo, bool? blocked = null)
    {
        // Only one share exists at a time, so starting a new one kills the previous link.
        Stop();
        var ip = LanIP();
        if (ip == null) return new JsonObject { ["ok"] = false, ["reason"] = "network" };
        // The path is returned so the caller can run Allow and then retry the same file.
        if (blocked ?? Blocked()) return new JsonObject { ["ok"] = false, ["reason"] = "firewall", ["path"] = path };
        try
        {
            _file = path;
            // The token is the first 16 of the GUID's 32 hex digits. It is the only secret in the
            // link, and any request whose path does not begin with it gets a 404.
            _token = Guid.NewGuid().ToString("N")[..16];
            // Port 0 lets the OS choose a free port, which is read back below.
            _listener = new TcpListener(IPAddress.Any, 0);
            _listener.Start();
            var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            var url = $"http://{ip}:{port}/{_token}/{Uri.EscapeDataString(Path.GetFileName(path))}";
            using (var gen = new QRCodeGenerator())
            using (var data = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.M))
                File.WriteAllBytes(qrTo, new PngByteQRCode(data).GetGraphic(10));

            _cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            var ct = _cts.Token;
            var listener = _listener;
            // The callback stops the local copy rather than the field, so it still shuts this
            // listener when the 30 minutes run out, even after Stop has cleared the field or a
            // later Start has replaced it. A stopped listener makes the pending accept throw,
            // which ends the loop.
            ct.Register(() => { try { listener.Stop(); } catch { } });
            Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    TcpClient c;
                    try { c = await listener.AcceptTcpClientAsync(ct); }
                    catch { break; } // listener stopped
                    // Each client gets its own task, so a long download doesn't hold up further
                    // accepts.
                    _ = Task.Run(() => Serve(c));
                }
            });
            return new JsonObject { ["ok"] = true, ["link"] = url, ["qr"] = qrTo, ["name"] = Path.GetFileName(path) };
        }
        catch
        {
            Stop();
            return new JsonObject { ["ok"] = false, ["reason"] = "server" };
        }
    }

    internal void Stop()
    {
        _cts?.Cancel(); _cts = null;
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _file = null; // the link 404s from here on
    }

    private void Serve(TcpClient c)
    {
        using (c)
        {
            try
            {
                var st = c.GetStream();
                // A client that connects but never sends anything is dropped after 15 seconds.
                st.ReadTimeout = 15_000;
                var buf = new byte[16384];
                var n = st.Read(buf, 0, buf.Length);
                // Takes the second space-separated token of the request line. For example, "GET
                // /0123456789abcdef/a.mp3 HTTP/1.1" gives "/0123456789abcdef/a.mp3". A read of 0
                // bytes gives "", which is a 404.
                var reqPath = Encoding.UTF8.GetString(buf, 0, Math.Max(0, n)).Split(' ').Skip(1).FirstOrDefault() ?? "";
                // Copied once, so a Stop after this point does not cut off a transfer that has
                // already passed the check.
                var file = _file;
                // Only the token prefix is compared, so any name after it serves the same file.
                if (file == null || !reqPath.StartsWith("/" + _token + "/") || !File.Exists(file))
                {
                    var nf = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 9\r\nConnection: close\r\n\r\nNot found");
                    st.Write(nf);
                    return;
                }
                var ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
                var ctype = ext switch
                {
                    "m4b" or "m4a" => "audio/mp4", "mp3" => "audio/mpeg", "wav" => "audio/wav", "flac" => "audio/flac",
                    "epub" => "application/epub+zip", "mp4" => "video/mp4", "zip" => "application/zip",
                    _ => "application/octet-stream",
                };
                var name = Path.GetFileName(file);
                // RFC 6266: a non-ASCII filename won't always decode from a quoted ASCII
                // fallback — strip non-ASCII there and carry the real name as UTF-8 in filename*.
                var fallback = new string(name.Select(ch => ch < 128 && ch != '"' ? ch : '_').ToArray());
                var len = new FileInfo(file).Length;
                var hdr = $"HTTP/1.1 200 OK\r\nContent-Type: {ctype}\r\nContent-Length: {len}\r\n" +
                          $"Content-Disposition: attachment; filename=\"{fallback}\"; filename*=UTF-8''{Uri.EscapeDataString(name)}\r\n" +
                          "Connection: close\r\n\r\n";
                st.Write(Encoding.ASCII.GetBytes(hdr));
                using var fs = File.OpenRead(file);
                fs.CopyTo(st, 256 * 1024);
            }
            catch { } // client dropped mid-transfer — they just retry
        }
    }
}
