using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Valnovik.Common;

/// <summary>What the shared pieces need to know of one product: its names, version and icon.</summary>
public sealed record ProductInfo(
    string Name, string DisplayName, string Id, string Version, string Publisher, string ExeName, string? IconPath);

/// <summary>Where one product lives for the current user: the program under local application data,
/// its working data beside it, and its settings under roaming application data.</summary>
public sealed class AppPaths
{
    public string InstallDir { get; private set; } = "";
    public string LocalDataDir { get; private set; } = "";
    public string SettingsDir { get; private set; } = "";
    public string InstalledExe => Path.Combine(InstallDir, _exe + ".exe");
    private string _exe = "";

    public static AppPaths ForCurrentUser(ProductInfo p)
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new AppPaths
        {
            InstallDir = Path.Combine(local, "Programs", p.Name),
            LocalDataDir = Path.Combine(local, p.Name),
            SettingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), p.Name),
            _exe = p.ExeName,
        };
    }
}

public static class ValnovikApp
{
    /// <summary>Visual styles and GDI text rendering, set once before the first window.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>Keeps one copy of the program in the user's install folder and always runs that one.</summary>
public static class SelfInstall
{
    private const string Stamp = "version.txt";

    /// <summary>True when this is the installed copy and should go on; false when the installed copy
    /// ran in its place (or could not be started) and this one should end.</summary>
    public static bool Run(ProductInfo p, string[] args)
    {
        AppPaths paths = AppPaths.ForCurrentUser(p);
        string here = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        string install = Path.GetFullPath(paths.InstallDir).TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(here, install, StringComparison.OrdinalIgnoreCase)) return true;
        string stamp = Path.Combine(install, Stamp);
        // A copy of the same version is left as it is, so a start from elsewhere costs no copying.
        if (!File.Exists(paths.InstalledExe) || !File.Exists(stamp) || File.ReadAllText(stamp).Trim() != p.Version)
        {
            foreach (string f in Directory.GetFiles(here, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(install, f.Substring(here.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
            }
            // Written last, so an interrupted copy is taken up again at the next start.
            File.WriteAllText(stamp, p.Version);
        }
        // The installed copy works in its own folder, so a file named relative to this start is passed
        // in full; this start waits for it, so the display and the terminal stay with it.
        using Process copy = Process.Start(new ProcessStartInfo(paths.InstalledExe,
            string.Join(" ", args.Select(a => "\"" + (File.Exists(a) || Directory.Exists(a) ? Path.GetFullPath(a) : a) + "\"")))
        { UseShellExecute = false, WorkingDirectory = install });
        copy.WaitForExit();
        return false;
    }
}

/// <summary>One running copy per user: the claim is a listening socket on the loopback address, on a
/// port of the product's own, and a later start asks the holder to come forward by connecting to it.</summary>
public sealed class SingleInstance : IDisposable
{
    private readonly TcpListener _listener;
    private SingleInstance(TcpListener l) { _listener = l; }

    private static int Port(ProductInfo p)
    {
        // FNV-1a of the id and the user, so two users or two products do not meet on one port.
        uint h = 2166136261;
        foreach (char c in p.Id + "|" + Environment.UserName) h = (h ^ c) * 16777619;
        return 20000 + (int)(h % 20000);
    }

    public static bool IsRunning(ProductInfo p)
    {
        TcpListener l = new(IPAddress.Loopback, Port(p));
        try { l.Start(); l.Stop(); return false; }
        catch (SocketException) { return true; }
    }

    /// <summary>Null when another copy holds the claim; that copy is then asked to come forward.</summary>
    public static SingleInstance? Claim(ProductInfo p)
    {
        TcpListener l = new(IPAddress.Loopback, Port(p)) { ExclusiveAddressUse = true };
        try { l.Start(); return new SingleInstance(l); }
        catch (SocketException) { }
        try
        {
            using TcpClient c = new();
            c.Connect(IPAddress.Loopback, Port(p));
            c.GetStream().WriteByte(1);
        }
        catch (SocketException) { }
        return null;
    }

    /// <summary>Runs action on the form's thread each time a later start asks.</summary>
    public void BringForwardOnRequest(Form form, Action action)
    {
        Thread t = new(() =>
        {
            while (true)
            {
                try
                {
                    using TcpClient c = _listener.AcceptTcpClient();
                    // Only a start that asks counts; a bare connection is ignored.
                    if (c.GetStream().ReadByte() == 1 && form.IsHandleCreated) form.BeginInvoke(action);
                }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }
                catch (IOException) { }
            }
        }) { IsBackground = true };
        t.Start();
    }

    public void Dispose() => _listener.Stop();
}
