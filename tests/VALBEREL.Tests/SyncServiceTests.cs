using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using VALBEREL.Models;
using VALBEREL.Services;
using Xunit;

namespace VALBEREL.Tests;

[Collection("server")]
public class SyncServiceTests(ServerFixture server)
{
    private static SyncService Sync => SyncService.Instance;

    [Fact]
    public async Task DataPushedByOneClientIsPulledByAFreshOneAndNothingGoesOutSignedOut()
    {
        var email = await server.SignInNewAccountAsync();
        var settingsService = new SettingsService();
        var s = settingsService.LoadSettings();
        (s.RecognitionLanguage, s.ToneStyle, s.SoundVolume) = ("English", ToneStyle.Formal, 33);
        s.HiddenBuiltinTones = ["formal"];
        settingsService.SaveSettings(s);
        var expansions = new TextExpansionService(settingsService);
        Sync.SetTextExpansionService(expansions);
        expansions.IsEnabled = false;
        expansions.AddItem(new TextExpansionItem { Trigger = ";sig", ExpandedText = "С уважением", ExpandedTextWindows = "", MatchBothLayouts = true });
        DictionaryService.Instance.ReplaceAll([new DictionaryEntry { Word = "Kubernetes", Pronunciation = "кубернетис" }]);
        SnippetService.Instance.ReplaceAll([new Snippet { Trigger = "адрес", ExpandedText = "ул. Ленина, 1", Description = "дом" }]);
        await Sync.PushDictionaryAsync();
        await Sync.PushSnippetsAsync();
        await ServerHas("settings", "settings.enableTextExpansion", "false");
        await ServerHas("text-expansions", "entries", """[{"trigger":";sig","expanded_text":"С уважением","expanded_text_windows":"","description":null,"match_both_layouts":true,"is_enabled":true}]""");

        // Новый клиент: всё локальное пусто
        settingsService.SaveSettings(new Settings());
        DictionaryService.Instance.ReplaceAll([]);
        SnippetService.Instance.ReplaceAll([]);
        File.Delete(Path.Combine(TestEnvironment.DataHome, "Valberel", "text_expansions.json"));
        var fresh = new TextExpansionService(settingsService);
        Sync.SetTextExpansionService(fresh);
        int pulled = 0;
        Action onPulled = () => pulled++;
        Sync.SettingsPulled += onPulled;
        await Sync.PullAllAsync();

        s = settingsService.LoadSettings();
        Assert.Equal(("English", ToneStyle.Formal, 33, false, "formal", 1),
            (s.RecognitionLanguage, s.ToneStyle, s.SoundVolume, s.EnableTextExpansion, s.HiddenBuiltinTones.Single(), pulled));
        var word = Assert.Single(DictionaryService.Instance.Entries);
        Assert.Equal(("Kubernetes", "кубернетис", "General"), (word.Word, word.Pronunciation, word.Category));
        var snippet = Assert.Single(SnippetService.Instance.Snippets);
        Assert.Equal(("адрес", "ул. Ленина, 1", "дом"), (snippet.Trigger, snippet.ExpandedText, snippet.Description));
        var reloaded = new TextExpansionService(settingsService);
        var item = Assert.Single(reloaded.Items);
        Assert.Equal((";sig", "С уважением", "", true, true), (item.Trigger, item.ExpandedText, item.ExpandedTextWindows, item.MatchBothLayouts, item.IsEnabled));
        Assert.True(reloaded.WindowsTextFieldKnown && !reloaded.IsEnabled);

        AuthService.Instance.Logout();
        DictionaryService.Instance.AddEntry("VALBEREL", "валберел", "Names");
        await Sync.PushDictionaryAsync();
        await Sync.PullAllAsync();
        Sync.SettingsPulled -= onPulled;
        Assert.Equal(1, pulled);
        Assert.True((await AuthService.Instance.LoginAsync(email, "secret-1")).Item1);
        await ServerHas("dictionary", "entries", """[{"trigger":"кубернетис","replacement":"Kubernetes","category":null}]""");
    }

    [Fact]
    public async Task DictionaryAndSnippetChangesArePersistedSearchableAndReachTheServer()
    {
        await server.SignInNewAccountAsync();
        var dictionary = DictionaryService.Instance;
        dictionary.ReplaceAll([]);
        dictionary.AddEntry("Kubernetes", "кубернетис", "Terms");
        dictionary.AddEntry("VALBEREL", "валберел", "General");
        dictionary.AddEntry("Gone", "гон", "Terms");
        var k8s = Assert.Single(dictionary.SearchEntries(" КУБЕР"));
        Assert.Equal(3, dictionary.SearchEntries("").Count);
        dictionary.UpdateEntry(k8s.Id, "K8s", "кубер", "Names");
        dictionary.DeleteEntry(Assert.Single(dictionary.SearchEntries("gone")).Id);
        await ServerHas("dictionary", "entries", """[{"trigger":"кубер","replacement":"K8s","category":"Names"},{"trigger":"валберел","replacement":"VALBEREL","category":null}]""");
        Assert.Equal(["K8s", "VALBEREL"], new DictionaryService().Entries.Select(e => e.Word));

        var snippets = SnippetService.Instance;
        snippets.ReplaceAll([]);
        snippets.AddSnippet("адрес", "ул. Ленина, 1", "дом");
        snippets.AddSnippet("подпись", "С уважением", null);
        var address = Assert.Single(snippets.SearchSnippets("ДОМ"));
        Assert.Equal(2, snippets.SearchSnippets("").Count);
        snippets.UpdateSnippet(address.Id, "адрес", "ул. Мира, 2", null);
        snippets.DeleteSnippet(Assert.Single(snippets.SearchSnippets("уважением")).Id);
        await ServerHas("snippets", "entries", """[{"trigger":"адрес","expanded_text":"ул. Мира, 2","description":null}]""");
        Assert.Equal("ул. Мира, 2", Assert.Single(new SnippetService().Snippets).ExpandedText);
    }

    // Ждёт, пока отправленное в фоне дойдёт до стенда: GET /sync/{kind}, значение по пути token
    private async Task ServerHas(string kind, string token, string expectedJson)
    {
        var expected = JToken.Parse(expectedJson);
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AuthService.Instance.GetAccessToken());
        JToken? actual = null;
        for (int i = 0; i < 50 && !JToken.DeepEquals(actual, expected); i++)
        {
            if (i > 0) await Task.Delay(100);
            actual = JObject.Parse(await http.GetStringAsync($"{server.Server.BaseUrl}/sync/{kind}")).SelectToken(token);
        }
        Assert.Equal(expected.ToString(), actual?.ToString());
    }
}
