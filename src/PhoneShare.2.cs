using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using QRCoder;
using static SelnoLor.JsonUtil;

namespace SelnoLor;

/// <summary>Ad-hoc LAN share, tiny and self-contained. One book file served on the LAN behind an
/// unguessable token URL; the QR encodes it. Stops after 30 minutes or when stopped.</summary>
internal sealed class PhoneShare
{
    internal static readonly PhoneShare Shared = new();

    private TcpListener? _listener;
    private string? _file, _token = "";
    private CancellationTokenSource? _cts;

    /// <summary>The wi-fi / ethernet address of this machine, or null when there is no network.
    /// The phone has to reach it, so this is not localhost or a VPN.</summary>
    internal static string? LanIP()
    {
        string? best = null;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            if (nic.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) ||
                nic.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase)) continue;   // not the LAN the phone is on
            // only an interface that actually has a way out of this machine
            var props = nic.GetIPProperties();
            if (props.GatewayAddresses.Count == 0) continue;
            foreach (var ua in props.UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var ip = ua.Address.ToString();
                if (ip.StartsWith("169.254")) continue;                                              // a self-assigned address means the network is not up
                // prefer the wireless adapter
                if (best == null || nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) best = ip;
            }
        }
        return best;
    }

    /// <summary>Start serving <paramref name="path"/>. Returns { ok, link, qr (png path), name } or
    /// { ok:false, reason:"network" } when there is no wi-fi / network to serve on,
    /// { ok:false, reason:"server" } when serving fails.</summary>
    internal JsonObject Start(string path, string qrTo)
    {
        Stop();
        var ip = LanIP();
        if (ip == null) return new JsonObject { ["ok"] = false, ["reason"] = "network" };
        try
        {
            _file = path;
            // 16 hex characters, which is 64 random bits, from a new GUID. Every request must
            // start with this token.
            _token = Guid.NewGuid().ToString("N")[..16];                // unguessable per share; the URL is the share
            // Port 0 lets the system pick any free port, which is then read back into the link.
            _listener = new TcpListener(IPAddress.Any, 0);
            _listener.Start();
            var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            var link = $"http://{ip}:{port}/{_token}/{Uri.EscapeDataString(Path.GetFileName(path))}";
            using (var gen = new QRCodeGenerator())
            using (var code = gen.CreateQrCode(link, QRCodeGenerator.ECCLevel.M))
                File.WriteAllBytes(qrTo, new PngByteQRCode(code).GetGraphic(10));
            // The share stops on its own 30 minutes after it starts.
            _cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            var ct = _cts.Token;
            var listener = _listener;
            // Stopping the listener makes a pending accept throw, which ends the loop below.
            ct.Register(() => { try { listener.Stop(); } catch (Exception) { } });
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    TcpClient c;
                    try { c = await listener.AcceptTcpClientAsync(ct); }
                    catch (Exception) { break; }
                    // Each client is served on its own task, so a slow download does not block new
                    // connections.
                    _ = Task.Run(() => Serve(c));
                }
            });
            return new JsonObject { ["ok"] = true, ["link"] = link, ["qr"] = qrTo, ["name"] = Path.GetFileName(path) };
        }
        catch (Exception) { Stop(); return new JsonObject { ["ok"] = false, ["reason"] = "server" }; }
    }

    internal void Stop()
    {
        _cts?.Cancel(); _cts = null;
        try { _listener?.Stop(); } catch (Exception) { }
        _listener = null; _file = null;
    }

    private void Serve(TcpClient c)
    {
        using (c)
        try
        {
            var st = c.GetStream(); st.ReadTimeout = 15000;
            // Only the first read is parsed, so just the request line is used. The 15-second
            // timeout keeps a silent client from holding its task open.
            var buf = new byte[16384]; var n = st.Read(buf, 0, buf.Length);
            var req = Encoding.UTF8.GetString(buf, 0, Math.Max(0, n));
            var path = req.Split(' ').Skip(1).FirstOrDefault() ?? "";   // GET /<token>/<name> -> that path
            // Read once into a local, because Stop can clear the field while a request is being
            // served.
            var file = _file;
            if (file == null || !path.StartsWith("/" + _token + "/") || !File.Exists(file))
            {
                var no = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 9\r\nConnection: close\r\n\r\nNot found");
                st.Write(no); return;
            }
            var ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
            string ct = ext switch { "m4b" or "m4a" => "audio/mp4", "mp3" => "audio/mpeg", "wav" => "audio/wav",
                "flac" => "audio/flac", "epub" => "application/epub+zip", "mp4" => "video/mp4", "zip" => "application/zip", _ => "application/octet-stream" };
            var name = Path.GetFileName(file);
            // The plain filename replaces non-ASCII characters and quotes with '_'; filename*
            // carries the full UTF-8 name.
            var nameSafe = new string(name.Select(ch => ch < 128 && ch != '"' ? ch : '_').ToArray());
            var len = new FileInfo(file).Length;
            var head = "HTTP/1.1 200 OK\r\nContent-Type: " + ct + "\r\nContent-Length: " + len +
                "\r\nContent-Disposition: attachment; filename=\"" + nameSafe + "\"; filename*=UTF-8''" + Uri.EscapeDataString(name) +
                "\r\nConnection: close\r\n\r\n";
            st.Write(Encoding.ASCII.GetBytes(head));
            using (var f = File.OpenRead(file)) f.CopyTo(st, 256 * 1024);
        }
        catch (Exception) { }
    }
}
