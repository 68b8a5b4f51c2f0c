using VALBEREL.Services;
using Xunit;

namespace VALBEREL.Tests;

[Collection("server")] // общий файл с тестом повтора диктовки
public class ClipboardHistoryServiceTests
{
    [Fact]
    public void CopiesAndTranscriptionsAreKeptNewestFirstAndPersisted()
    {
        var history = new ClipboardHistoryService();
        var added = new List<ClipboardEntry>();
        history.EntryAdded += added.Add;

        history.AddUserCopy("скопировано");
        history.AddTranscription("распознано");
        history.AddUserCopy("скопировано"); // повторное уведомление о том же копировании

        var reloaded = new ClipboardHistoryService();
        Assert.Equal(new[] { ("скопировано", ClipboardSource.Clipboard), ("распознано", ClipboardSource.Transcription) },
            reloaded.History.Select(e => (e.Text, e.Source)));
        Assert.Equal(3, added.Count);
        Assert.Equal("скопировано", reloaded.LastUserCopied.Text);

        reloaded.Remove(reloaded.History.Take(1));
        Assert.Null(new ClipboardHistoryService().LastUserCopied.Text);
        Assert.Equal("распознано", Assert.Single(new ClipboardHistoryService().History).Text);

        for (int i = 0; i < 105; i++)
            reloaded.AddTranscription($"текст {i}");
        var kept = new ClipboardHistoryService().History;
        Assert.Equal(100, kept.Count);
        Assert.Equal("текст 104", kept[0].Text);

        reloaded.Clear();
        Assert.Empty(new ClipboardHistoryService().History);
    }
}
