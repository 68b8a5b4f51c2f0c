using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace VALBEREL.Tests;

[Collection("updater-result")]
public class UpdaterProgramTests
{
    private static int RunUpdater(params string[] args)
    {
        var main = Assembly.Load("VALBEREL.Updater").GetType("VALBEREL.Updater.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        return (int)main.Invoke(null, new object[] { args })!;
    }

    private static string[] ResultLines() =>
        File.ReadAllLines(Path.Combine(TestEnvironment.LogsDir, "updater-result.txt"));

    private static string MakeZip(string dir, params (string name, string content)[] entries)
    {
        string zip = Path.Combine(dir, "update.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            var entry = archive.CreateEntry(name);
            entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16; // исполняемый на Linux
            using var w = new StreamWriter(entry.Open());
            w.Write(content);
        }
        return zip;
    }

    [Fact]
    public void AppliesPackageAfterProcessExitAndRelaunchesApp()
    {
        string work = TestEnvironment.NewTempDir();
        string appDir = Directory.CreateDirectory(Path.Combine(work, "app")).FullName;
        File.WriteAllText(Path.Combine(appDir, "VALBEREL.exe"), "old");
        File.WriteAllText(Path.Combine(appDir, "data.txt"), "old data");
        string started = Path.Combine(work, "started.txt");
        string zip = MakeZip(work,
            ("VALBEREL.exe", $"#!/bin/sh\necho relaunched > '{started}'\n"),
            ("data/new.txt", "new data"));

        using var running = Process.Start("sleep", "1")!;
        int code = RunUpdater(zip, appDir, running.Id.ToString());

        Assert.Equal(0, code);
        Assert.True(running.HasExited);
        Assert.StartsWith("#!/bin/sh", File.ReadAllText(Path.Combine(appDir, "VALBEREL.exe")));
        Assert.Equal("new data", File.ReadAllText(Path.Combine(appDir, "data", "new.txt")));
        Assert.Equal("old data", File.ReadAllText(Path.Combine(appDir, "data.txt")));
        var result = ResultLines();
        Assert.Equal("ok", result[0]);
        Assert.Equal("copied=2;skipped=0", result[3]);
        for (int i = 0; i < 50 && !(File.Exists(started) && new FileInfo(started).Length > 0); i++) Thread.Sleep(100);
        Assert.Equal("relaunched", File.ReadAllText(started).Trim());
    }

    [Fact]
    public void RefusesBadArgumentsMissingZipAndPackageWithoutExe()
    {
        string work = TestEnvironment.NewTempDir();
        string appDir = Directory.CreateDirectory(Path.Combine(work, "app")).FullName;
        File.WriteAllText(Path.Combine(appDir, "VALBEREL.exe"), "old");

        Assert.Equal(1, RunUpdater("a.zip", appDir));
        Assert.Equal("bad_args", ResultLines()[0]);

        Assert.Equal(1, RunUpdater("a.zip", appDir, "not-a-pid"));
        Assert.Equal("bad_args", ResultLines()[0]);

        Assert.Equal(1, RunUpdater(Path.Combine(work, "missing.zip"), appDir, "999999"));
        Assert.Equal("zip_missing", ResultLines()[0]);

        string zip = MakeZip(work, ("other.txt", "x"));
        Assert.Equal(1, RunUpdater(zip, appDir, "999999"));
        Assert.Equal("bad_package", ResultLines()[0]);
        Assert.Equal(new[] { "VALBEREL.exe" }, Directory.GetFiles(appDir).Select(Path.GetFileName));
        Assert.Equal("old", File.ReadAllText(Path.Combine(appDir, "VALBEREL.exe")));
    }
}
