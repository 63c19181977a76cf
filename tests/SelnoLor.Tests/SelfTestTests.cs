/*
 * Runs the built program's self-test end to end inside fresh network and mount namespaces, then
 * checks the report it leaves behind. The test writes a shell script into a temporary folder and
 * runs it under unshare. The script gives the namespace loopback, a veth pair and a default route.
 * It serves the engine mirror over HTTP on loopback and runs the program headless under xvfb-run,
 * pointed at that mirror.
 */
using System.Diagnostics;

namespace SelnoLor.Tests;

/// <summary>`SelnoLor.exe --selftest DIR` end to end, in a network namespace of
/// its own (the send-to-phone server), with the engine mirror served there and the download allowed.</summary>
public class SelfTestTests
{
    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        string repo = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "stubs", "engine-mirror"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
        string dir = Path.Combine(Path.GetTempPath(), "kb-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string script = Path.Combine(dir, "run.sh");
        File.WriteAllText(script, string.Join("\n",
            "mount -t sysfs sysfs /sys; ip link set lo up; ip link add v0 type veth peer name v1; ip addr add 10.77.0.2/24 dev v0",
            "ip link set v0 up; ip link set v1 up; ip route add default via 10.77.0.1 dev v0",
            "python3 -m http.server --bind 127.0.0.1 8765 --directory \"$1\" >/dev/null 2>&1 & sleep 1",
            "KB_ENGINES_BASE=http://127.0.0.1:8765/ KB_ENGINE_TEST=1 xvfb-run -a mono \"$2\" --selftest \"$3\" </dev/null; r=$?",
            "kill $!; exit $r"));
        // The script's $1, $2 and $3 are the mirror folder, the program and the folder the report
        // goes to.
        ProcessStartInfo psi = new("unshare", $"--net --mount sh \"{script}\" \"{Path.Combine(repo, "stubs", "engine-mirror")}\" \"{Path.Combine(AppContext.BaseDirectory, "SelnoLor.exe")}\" \"{dir}\"")
        { UseShellExecute = false };
        using Process p = Process.Start(psi);
        // Fifteen minutes in milliseconds; the report is read only once the process has exited.
        Assert.True(p.WaitForExit(900000));
        string report = File.ReadAllText(Path.Combine(dir, "selftest-report.txt"));
        Assert.DoesNotContain("FAIL", report);
        Assert.Contains("narrated t1", report);
        // The link must carry the address the script gives v0, not loopback.
        Assert.Contains("send to phone: link http://10.77.0.2:", report);
        Assert.EndsWith("KBAS-SELFTEST ALL PASS", report.TrimEnd());
        Assert.Equal(0, p.ExitCode);
    }
}
