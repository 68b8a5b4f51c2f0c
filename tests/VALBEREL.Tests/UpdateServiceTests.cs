using System.IO.Compression;
using System.Security.Cryptography;
using VALBEREL.Models;
using VALBEREL.Server;
using VALBEREL.Services;
using Xunit;

namespace VALBEREL.Tests;

// Версия тестовой сборки — 2.0.0, как у приложения (UpdateService читает версию своей сборки).
[Collection("server")]
public class UpdateServiceTests(ServerFixture fx)
{
    private static readonly byte[] Zip = MakeZip();

    private static byte[] MakeZip()
    {
        using var ms = new MemoryStream();
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create))
        using (var entry = archive.CreateEntry("VALBEREL.exe", CompressionLevel.NoCompression).Open())
            entry.Write(RandomNumberGenerator.GetBytes(100_000));
        return ms.ToArray();
    }

    [Fact]
    public async Task NewerPackageIsOfferedDownloadedAndVerified()
    {
        fx.State.Update = new UpdatePackage(Zip, "2.0.1", "Исправления");
        using var svc = new UpdateService();
        UpdateInfo? offered = null;
        svc.UpdateAvailable += (_, info) => offered = info;

        Assert.True(await svc.CheckForUpdatesAsync());
        Assert.Equal(UpdateState.Available, svc.State);
        Assert.Equal(("2.0.1", "Исправления", Zip.LongLength, fx.State.Update.Sha256),
            (offered!.Version, offered.ReleaseNotes, offered.FileSize, offered.Sha256));

        var progress = new List<int>();
        svc.DownloadProgressChanged += (_, p) => progress.Add(p);
        Assert.True(await svc.DownloadUpdateAsync());
        Assert.Equal(UpdateState.ReadyToInstall, svc.State);
        Assert.True(progress.Count > 5);
        Assert.Equal(progress.Order(), progress);
        Assert.Equal(100, progress[^1]);
        Assert.Equal(Zip, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "VALBEREL_Update", "update.zip")));
    }

    [Fact]
    public async Task WrongChecksumEndsInErrorAndNoPackageIsUpToDate()
    {
        fx.State.Update = new UpdatePackage(Zip, "2.0.1", null) with { Sha256 = "00" };
        using var svc = new UpdateService();
        Assert.True(await svc.CheckForUpdatesAsync());
        Assert.False(await svc.DownloadUpdateAsync());
        Assert.Equal(UpdateState.Error, svc.State);
        Assert.Contains("контрольная сумма", svc.LastError);

        fx.State.Update = null;
        Assert.False(await svc.CheckForUpdatesAsync());
        Assert.Equal(UpdateState.UpToDate, svc.State);
    }
}
