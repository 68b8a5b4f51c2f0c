using VALBEREL.Services;
using Xunit;

namespace VALBEREL.Tests;

[Collection("server")] // общий файл с тестом повтора диктовки
public class RetryQueueServiceTests
{
    [Fact]
    public void QueuedRecordingSurvivesNewInstanceAndIsRemovedWithItsAudio()
    {
        var item = new RetryQueueService().AddToQueue(new byte[] { 1, 2, 3 }, "ogg", "Таймаут", 4.5);

        var reloaded = new RetryQueueService();
        var saved = Assert.Single(reloaded.GetQueue(), q => q.Id == item.Id);
        Assert.Equal("Таймаут", saved.LastError);
        Assert.Equal(4.5, saved.DurationSeconds);
        string audioPath = reloaded.GetAudioPath(saved);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(audioPath));

        reloaded.MarkAttemptFailed(item.Id, "Ошибка сервера");
        Assert.Equal(2, Assert.Single(new RetryQueueService().GetQueue(), q => q.Id == item.Id).AttemptCount);

        reloaded.RemoveFromQueue(item.Id);
        Assert.DoesNotContain(new RetryQueueService().GetQueue(), q => q.Id == item.Id);
        Assert.False(File.Exists(audioPath));
    }
}
