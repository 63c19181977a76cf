/*
 * Tests for shared start-up and utility code. They cover JSON number reading, the single-instance
 * claim, self-install into a per-user folder, cancelling chapter rendering on the shared Studio,
 * natural file-name order, and sending files to the trash. Tests that use XDG_DATA_HOME point it
 * at a new temporary folder and restore the old value in a finally block, so installs and trash
 * stay out of the real user folders.
 */
using System.Text.Json.Nodes;
using Valnovik.Common;

namespace SelnoLor.Tests;

/// <summary>The shared library's start-up pieces, JSON numbers, the cancel an EPUB export's chapter
/// rendering obeys, natural file order and the trash.</summary>
public class BuildTests
{
    [Fact]
    public void NumberWithoutDefaultIsZero()
    {
        // D reads both a JSON number and a numeric string, and gives 0 for a missing key.
        JsonObject o = new() { ["a"] = 2.5, ["b"] = "3.5" };
        Assert.Equal(2.5, JsonUtil.D(o, "a"));
        Assert.Equal(3.5, JsonUtil.D(o, "b"));
        Assert.Equal(0, JsonUtil.D(o, "missing"));
    }

    [Fact]
    public void SecondClaimIsRefusedWhileTheFirstHoldsIt()
    {
        // A fresh GUID in the identifier keeps this claim from clashing with any other run.
        ProductInfo p = new("ClaimTest", "ClaimTest", "claim-test-" + Guid.NewGuid().ToString("N"), "1", "", "ClaimTest", null);
        Assert.False(SingleInstance.IsRunning(p));
        using (SingleInstance first = SingleInstance.Claim(p))
        {
            Assert.NotNull(first);
            Assert.True(SingleInstance.IsRunning(p));
            // While the first claim is held, IsRunning is true and a second Claim returns null.
            Assert.Null(SingleInstance.Claim(p));
        }
        using SingleInstance again = SingleInstance.Claim(p);
        Assert.NotNull(again);
    }

    [Fact]
    public void SelfInstallCopiesIntoAnEmptyInstallDirAndLeavesACurrentOneAlone()
    {
        string home = Path.Combine(Path.GetTempPath(), "kb-install-" + Guid.NewGuid().ToString("N"));
        string before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // AppPaths builds the install folder under XDG_DATA_HOME, as the StartsWith check below
        // confirms.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            ProductInfo p = new("SelnoLor", "SelnoLor", "selnolor", Program.Version, "", "SelnoLor", null);
            AppPaths paths = AppPaths.ForCurrentUser(p);
            Assert.StartsWith(home, paths.InstallDir);
            string work = Path.Combine(home, "work");
            Directory.CreateDirectory(work);
            // The installed copy is started with the same arguments, a relative path in full, and waited
            // for: the encoder check has written its report into this start's folder when Run returns.
            string cwd = Environment.CurrentDirectory;
            // With the current folder set to home, the relative "work" argument names home/work.
            Environment.CurrentDirectory = home;
            // Run returns false in this case. The installed copy, the library beside it and the
            // report in work must all exist afterwards.
            try { Assert.False(SelfInstall.Run(p, new[] { "--videotest", "work", "sw-a" })); }
            finally { Environment.CurrentDirectory = cwd; }
            Assert.True(File.Exists(paths.InstalledExe));
            Assert.True(File.Exists(Path.Combine(paths.InstallDir, "NAudio.Core.dll")));
            Assert.True(File.Exists(Path.Combine(work, "videotest-sw-a.txt")));

            // The same version is not copied again.
            File.Delete(Path.Combine(paths.InstallDir, "NAudio.Core.dll"));
            // The installed version matches, so nothing is copied: the deleted DLL stays missing.
            // This call passes work as a full path.
            Assert.False(SelfInstall.Run(p, new[] { "--videotest", work, "sw-a" }));
            Assert.False(File.Exists(Path.Combine(paths.InstallDir, "NAudio.Core.dll")));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); }
    }

    [Fact]
    public void CancelStopsTheChapterRenderingOfAnEpubExport()
    {
        string wav = Path.Combine(Path.GetTempPath(), "kb-cancel-" + Guid.NewGuid().ToString("N") + ".wav");
        // One second of silence at 24000 Hz, enough to make non-empty chapter audio.
        AudioIO.WriteWav(new float[24000], 24000, wav, 16);
        var (s, chapters) = Studio.Parse(new JsonObject
        {
            ["chapters"] = new JsonArray(new JsonObject { ["title"] = "One", ["items"] = new JsonArray(new JsonObject { ["path"] = wav }) })
        });
        Studio studio = Studio.Shared;
        // Studio.Shared is shared state, so any earlier cancel is cleared first. Otherwise the
        // first check could see empty audio.
        studio.ResetCancel();
        Assert.NotEmpty(studio.ChapterAudioMarked(chapters[0], s, null).Audio);
        studio.Cancel();
        // After Cancel, ChapterAudioMarked gives empty audio. ResetCancel must be called before
        // rendering works again.
        Assert.Empty(studio.ChapterAudioMarked(chapters[0], s, null).Audio);
        studio.ResetCancel();
        // ChapterAudio follows the same cancel flag as ChapterAudioMarked.
        Assert.NotEmpty(studio.ChapterAudio(chapters[0], s, null));
    }
}

/// <summary>The program's Windows API callers, through the stand-in library under Mono.</summary>
public class WindowsApiTests
{
    [Fact]
    public void FileNamesSortInHumanOrder()
    {
        string[] names = { "chapter-10.txt", "Chapter-7.txt", "chapter-26.txt", "chapter-007b.txt" };
        // The order ignores case and compares digit runs by value. So 7 and 007 tie and the bare
        // name sorts first, then 10 before 26, which a plain string sort would put the other way.
        Assert.Equal(new[] { "Chapter-7.txt", "chapter-007b.txt", "chapter-10.txt", "chapter-26.txt" }, names.OrderBy(n => n, new NaturalOrder()));
    }

    [Fact]
    public void RecycledFileGoesToTheTrash()
    {
        string trash = Path.Combine(Path.GetTempPath(), "kb-trash-" + Guid.NewGuid().ToString("N"));
        string before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The trash is placed under XDG_DATA_HOME, at Trash/files.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", trash);
        try
        {
            string f = Path.Combine(Path.GetTempPath(), "kb-old-book-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(f, "{}");
            Assert.True(Recycle.Send(f));
            Assert.True(File.Exists(Path.Combine(trash, "Trash", "files", Path.GetFileName(f))));
            // The file has already been moved, so sending it again returns false.
            Assert.False(Recycle.Send(f));
            // Busy keys and the processor count go through the same library without throwing.
            Busy.Set("test", true);
            Busy.Set("test", false);
            // Only a range of 2 to 8 is accepted for the thread count.
            Assert.InRange(Sys.Threads, 2, 8);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); }
    }
}
