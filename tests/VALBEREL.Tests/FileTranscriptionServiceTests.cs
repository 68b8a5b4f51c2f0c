using NAudio.Wave;
using VALBEREL.Services;
using Xunit;

namespace VALBEREL.Tests;

[Collection("server")]
public class FileTranscriptionServiceTests(ServerFixture fx)
{
    private static string MakeWav(int seconds)
    {
        string path = Path.Combine(TestEnvironment.NewTempDir(), "запись.wav");
        using var w = new WaveFileWriter(path, new WaveFormat(16000, 16, 1));
        w.Write(new byte[32000 * seconds], 0, 32000 * seconds);
        return path;
    }

    [Fact]
    public async Task UploadedFileBecomesDoneJobWithText()
    {
        await fx.SignInNewAccountAsync();
        var svc = new FileTranscriptionService(AuthService.Instance);
        var limits = (await svc.GetLimitsAsync())!;
        Assert.True(limits.FeatureEnabled && limits.ServiceAvailable);
        Assert.Equal((30, 30, 25), (limits.DailyMinutesLimit, limits.DailyMinutesRemaining, limits.MaxFileSizeMb));

        string wav = MakeWav(2);
        var (job, error) = await svc.UploadAsync(wav, FileTranscriptionService.MapLanguageToCode("Русский"));
        Assert.Null(error);
        Assert.True(job!.IsActive);
        FileTranscriptionService.FileJob? done = null;
        for (int i = 0; i < 50 && done?.IsDone != true; i++)
        {
            await Task.Delay(200);
            done = (await svc.GetJobsAsync())!.Single();
        }
        Assert.Equal((job.Id, "запись.wav", 2, 100), (done!.Id, done.Filename, done.DurationSeconds, done.Progress));
        Assert.Equal($"Распознано: wav, {new FileInfo(wav).Length} байт, 2.0 с", done.DisplayText);
    }

    [Fact]
    public async Task OversizeUploadGetsServerMessageAndSignedOutGetsNothing()
    {
        await fx.SignInNewAccountAsync();
        var svc = new FileTranscriptionService(AuthService.Instance);
        fx.State.MaxFileSizeMb = 0;
        try { Assert.Equal((null, "Файл больше 0 МБ"), await svc.UploadAsync(MakeWav(1), "auto")); }
        finally { fx.State.MaxFileSizeMb = 25; }

        AuthService.Instance.Logout();
        Assert.Null(await svc.GetLimitsAsync());
        Assert.Null(await svc.GetJobsAsync());
        Assert.Equal((null, "Требуется авторизация"), await svc.UploadAsync(MakeWav(1), "auto"));
    }
}
