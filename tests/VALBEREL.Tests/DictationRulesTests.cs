using NAudio.Wave;
using VALBEREL.Models;
using VALBEREL.Services;
using Xunit;

namespace VALBEREL.Tests;

[Collection("server")]
public class DictationRulesTests(ServerFixture server)
{
    [Fact]
    public void ChunkTextsJoinInOrderAndOverlapRepeatsStayOnce()
    {
        Assert.Equal("раз\nдва три", DictationRules.JoinChunks([(3, "три"), (1, "раз\nдва "), (4, "")], overlap: false));

        Assert.Equal("раз\nдва три четыре\nпять шесть",
            DictationRules.JoinChunks([(2, "три четыре\nпять шесть"), (1, "раз\nдва три четыре")], overlap: true));
        // Обрезанное на краю окна слово, другой регистр и знаки; повтор дальше в окне остаётся
        Assert.Equal("мы пошли в магазин и купили хлеб, в магазин",
            DictationRules.JoinChunks([(1, "мы пошли в Магазин."), (5, "шли в магазин и купили хлеб, в магазин")], overlap: true));
        Assert.Equal("один два", DictationRules.JoinChunks([(1, "один"), (2, "два")], overlap: true));
    }

    [Fact]
    public void ToneFollowsForegroundProgramAndLayoutFollowsScript()
    {
        var s = new Settings { ToneStyle = ToneStyle.Formal, PerAppStyles = { ["telegram.exe"] = ToneStyle.Readable } };
        Assert.Equal(ToneStyle.Formal, DictationRules.ToneFor(s, "Telegram.exe")); // правила выключены
        s.PerAppStylesEnabled = true;
        Assert.Equal(ToneStyle.Readable, DictationRules.ToneFor(s, "Telegram.exe"));
        Assert.Equal(ToneStyle.Formal, DictationRules.ToneFor(s, "notepad.exe"));
        Assert.Equal(ToneStyle.Formal, DictationRules.ToneFor(s, null));

        Assert.Equal(0x0419, DictationRules.LayoutFor("Привет, Code"));
        Assert.Equal(0x0409, DictationRules.LayoutFor("Hello, мир"));
        Assert.Null(DictationRules.LayoutFor("42 — 7"));
    }

    [Fact]
    public async Task QueuedRecordingRetriedIntoHistoryOrCountedAsFailedAttempt()
    {
        await server.SignInNewAccountAsync();
        var settings = new SettingsService();
        var clipboard = new ClipboardHistoryService();
        var queue = new RetryQueueService();
        var transcription = new TranscriptionService(settings, AuthService.Instance);
        var wav = new MemoryStream();
        using (var writer = new WaveFileWriter(wav, new WaveFormat(16000, 16, 1))) writer.Write(new byte[16000], 0, 16000);

        var item = queue.AddToQueue(wav.ToArray(), "wav", "Таймаут", 0.5);
        var text = await DictationRules.RetryQueuedAsync(item, queue, transcription, settings, clipboard);
        Assert.Equal($"Распознано: wav, {wav.ToArray().Length} байт, 0.5 с", text);
        Assert.DoesNotContain(new RetryQueueService().GetQueue(), q => q.Id == item.Id);
        Assert.Equal((text, 0.5), settings.LoadHistory().Select(h => (h.Text, h.DurationSeconds)).First());
        Assert.Equal((text, ClipboardSource.Transcription), (clipboard.History[0].Text, clipboard.History[0].Source));
        clipboard.Clear(); // тест истории буфера начинает с пустой

        item = queue.AddToQueue(wav.ToArray(), "wav", "Таймаут", 0.5);
        AuthService.Instance.Logout();
        Assert.Null(await DictationRules.RetryQueuedAsync(item, queue, transcription, settings, clipboard));
        var failed = Assert.Single(new RetryQueueService().GetQueue(), q => q.Id == item.Id);
        Assert.Equal((2, "Требуется авторизация для использования транскрипции"), (failed.AttemptCount, failed.LastError));
        queue.RemoveFromQueue(item.Id);
    }
}
