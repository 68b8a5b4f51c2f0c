using System.Globalization;
using VALBEREL.Models;
using VALBEREL.Services;
using Xunit;

namespace VALBEREL.Tests;

public class TextExpansionInputTests
{
    private static readonly TextExpansionItem Item = new() { Trigger = ";adr", ExpandedText = "Москва", MatchBothLayouts = true };

    private static TextExpansionMatch? Type(TextExpansionInputState state, string text, nint window = 1, TextExpansionItem? item = null)
    {
        TextExpansionMatch? match = null;
        foreach (char c in text)
            match = state.Process(TextExpansionInputAction.Character, c, 1000, window, new[] { item ?? Item });
        return match;
    }

    [Fact]
    public void ExpandsTriggerTypedInEitherLayout()
    {
        var state = new TextExpansionInputState();
        var plain = Type(state, "text ;adr");
        Assert.Same(Item, plain?.Item);
        Assert.Equal(4, plain?.TriggerLength);

        Assert.Equal("жфвк", Item.AlternateTrigger);
        Assert.Equal(4, Type(state, "жфвк")?.TriggerLength);

        var oneLayout = new TextExpansionItem { Trigger = ";adr" };
        Assert.Null(Type(new TextExpansionInputState(), "жфвк", item: oneLayout));
    }

    [Fact]
    public void BufferResetsOnWindowChangeBackspaceAndReset()
    {
        var state = new TextExpansionInputState();
        Type(state, ";ad", window: 1);
        Assert.Null(Type(state, "r", window: 2));

        Type(state, ";adx");
        state.Process(TextExpansionInputAction.Backspace, null, 1000, 1, new[] { Item });
        Assert.NotNull(Type(state, "r"));

        Type(state, ";ad");
        state.Process(TextExpansionInputAction.Reset, null, 1000, 1, new[] { Item });
        Assert.Null(Type(state, "r"));
    }

    [Fact]
    public void MatchExpandsToWindowsTextWithPlaceholdersAndCaretElseCommonText()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
        try
        {
            var now = new DateTime(2024, 3, 5, 9, 7, 0);
            var item = new TextExpansionItem
            {
                Trigger = ";sig", ExpandedText = "общий",
                ExpandedTextWindows = "{date} {time} ({weekday}, {day}.{month}.{year} {hour}:{minute})\r\nИтог: {cursor}!{clipboard}{cursor}"
            };
            var match = Type(new TextExpansionInputState(), "ok ;sig", item: item)!.Value;
            Assert.Equal(new TextExpansionTyping(4, "05.03.2024 09:07 (вторник, 05.03.2024 09:07)\nИтог: !буфер\n👍", 8),
                TextExpansionService.Expand(match, now, () => "буфер\r\n👍"));

            item.ExpandedTextWindows = "";
            item.ExpandedText = "{datetime}";
            Assert.Equal(new TextExpansionTyping(4, "05.03.2024 09:07", 0),
                TextExpansionService.Expand(match, now, () => throw new InvalidOperationException("буфер не нужен")));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
