using VALBEREL.Models;
using VALBEREL.Services;
using Xunit;

namespace VALBEREL.Tests;

[Collection("server")] // settings.json общий с тестами синхронизации
public class SettingsServiceTests
{
    private static string SettingsPath => Path.Combine(TestEnvironment.DataHome, "Valberel", "settings.json");

    [Fact]
    public void SettingsSurviveSaveAndNewService()
    {
        var service = new SettingsService();
        var s = service.LoadSettings();
        s.ToneStyle = ToneStyle.Formal;
        s.AudioDuckingMode = DuckingMode.Full;
        s.RecognitionLanguage = "English";
        s.PerAppStyles["telegram.exe"] = ToneStyle.Readable;
        s.SavedPrompts.Add(new SavedPrompt { Name = "Письмо", Prompt = "Сделай письмо" });
        s.BuiltinToneOverrides["neutral"] = "Custom prompt";
        service.SaveSettings(s);

        var loaded = new SettingsService().LoadSettings();
        Assert.Equal(ToneStyle.Formal, loaded.ToneStyle);
        Assert.Equal(DuckingMode.Full, loaded.AudioDuckingMode);
        Assert.Equal("English", loaded.RecognitionLanguage);
        Assert.Equal(ToneStyle.Readable, loaded.PerAppStyles["telegram.exe"]);
        Assert.Equal("Письмо", Assert.Single(loaded.SavedPrompts).Name);
        Assert.Equal("Custom prompt", loaded.BuiltinToneOverrides["neutral"]);
    }

    [Fact]
    public void MissingBrokenOrNullFilledFileGivesDefaults()
    {
        var contents = new string?[]
        {
            null,
            "{ not json",
            "{\"SavedPrompts\":null,\"PostProcessTabOrder\":null,\"HiddenBuiltinTones\":null,\"PerAppStyles\":null," +
            "\"BuiltinToneExtraRules\":null,\"BuiltinToneOverrides\":null,\"BuiltinTonePromptTranslationCache\":null," +
            "\"RecognitionLanguage\":null,\"DuckingLevel\":40}"
        };
        foreach (var content in contents)
        {
            if (content == null) File.Delete(SettingsPath); else File.WriteAllText(SettingsPath, content);

            var s = new SettingsService().LoadSettings();
            Assert.NotNull(s.SavedPrompts);
            Assert.NotNull(s.PostProcessTabOrder);
            Assert.NotNull(s.HiddenBuiltinTones);
            Assert.NotNull(s.PerAppStyles);
            Assert.NotNull(s.BuiltinToneExtraRules);
            Assert.NotNull(s.BuiltinToneOverrides);
            Assert.NotNull(s.BuiltinTonePromptTranslationCache);
            Assert.Equal("Russian", s.RecognitionLanguage);
            Assert.Equal(content == null || content.StartsWith("{ not") ? 75 : 40, s.DuckingLevel);
            Assert.True(s.ShowOverlay && s.PlaySoundOnStart && s.SendErrorReports);
        }
    }

    [Fact]
    public void HistoryIsNewestFirstAndDeleteAndClearWork()
    {
        var service = new SettingsService();
        int changes = 0;
        service.HistoryChanged += () => changes++;
        service.ClearHistory();

        var first = service.AddToHistory("первая запись");
        Thread.Sleep(5);
        var second = service.AddToHistory("вторая запись");
        Assert.Equal(new[] { second.Id, first.Id }, new SettingsService().LoadHistory().Select(h => h.Id));

        service.DeleteFromHistory("unknown-id");
        service.DeleteFromHistory(first.Id);
        Assert.Equal(second.Id, Assert.Single(service.LoadHistory()).Id);

        service.ClearHistory();
        Assert.Empty(service.LoadHistory());
        Assert.Equal(5, changes);
    }
}
