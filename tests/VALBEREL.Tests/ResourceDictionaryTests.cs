using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace VALBEREL.Tests;

/// <summary>Темы и строки держат каждый ключ, который ищет код (XML, без WPF).</summary>
public class ResourceDictionaryTests
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    // Ключ и запасной текст (после ?? или 2-м аргументом): в нём видны {n}, что форматирует вызывающий.
    private static readonly Regex CodeLookup = new(@"\b(?:FindResource|TryFindResource|GetLocalizedString|Res)\(""(\w+)""(?=\s*[,)])(?:\)[^"";]*?\?\?\s*|,\s*)?(?:""([^""]*)"")?");
    private static readonly Regex SetReference = new(@"SetResourceReference\([^;]*");
    private static readonly Regex XamlReference = new(@"\{(?:Dynamic|Static)Resource\s+(\w+)\}");

    private static HashSet<string> Placeholders(string text) => Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).ToHashSet();

    private static HashSet<string> LocalKeys(string xaml) => Regex.Matches(File.ReadAllText(xaml), @"x:Key=""(\w+)""").Select(m => m.Groups[1].Value).ToHashSet();

    // Ключ → значение, со слитыми словарями (Source).
    private static Dictionary<string, string> Keys(string file)
    {
        var root = XDocument.Load(file).Root!;
        var keys = root.Elements().Where(e => e.Attribute(X + "Key") != null).ToDictionary(e => e.Attribute(X + "Key")!.Value, e => e.Value);
        foreach (var source in root.Descendants(root.Name).Select(e => (string?)e.Attribute("Source")).OfType<string>())
            foreach (var (key, value) in Keys(Path.Combine(Path.GetDirectoryName(file)!, source))) keys[key] = value;
        return keys;
    }

    // Ключ → {n}, которые форматирует вызывающий; ключи из своего же XAML не в счёт.
    private static Dictionary<string, HashSet<string>> LookedUpKeys(string src)
    {
        var found = new Dictionary<string, HashSet<string>>();
        void Add(string key, string? fallback, HashSet<string> local)
        {
            if (local.Contains(key)) return;
            if (!found.TryGetValue(key, out var set)) found[key] = set = new();
            set.UnionWith(Placeholders(fallback ?? ""));
        }
        foreach (var file in Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories))
        {
            var text = File.ReadAllText(file);
            var local = file.EndsWith(".xaml.cs") ? LocalKeys(file[..^3]) : new();
            foreach (Match m in CodeLookup.Matches(text)) Add(m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null, local);
            foreach (Match m in SetReference.Matches(text))
                foreach (Match k in Regex.Matches(m.Value, @"""(\w+)""")) Add(k.Groups[1].Value, null, local);
        }
        foreach (var file in Directory.GetFiles(src, "*.xaml", SearchOption.AllDirectories))
            foreach (Match m in XamlReference.Matches(File.ReadAllText(file))) Add(m.Groups[1].Value, null, LocalKeys(file));
        return found;
    }

    [Fact]
    public void EveryDictionaryHoldsEveryKeyTheCodeLooksUp()
    {
        var sln = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(sln.FullName, "VALBEREL.sln"))) sln = sln.Parent!;
        var src = Path.Combine(sln.FullName, "VALBEREL", "src");

        // Словарь на каждый язык LanguageDialog, с ключами и {n} русского.
        var codes = Regex.Matches(File.ReadAllText(Path.Combine(src, "Views", "LanguageDialog.xaml.cs")), @"\(""(\w+)"", ""[^""]+"", ""[^""]+""\)")
            .Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(15, codes.Count);
        var strings = codes.ToDictionary(c => c, c => Keys(Path.Combine(src, "Localization", $"Strings.{c}.xaml")));
        var ru = strings["ru"];
        foreach (var (code, dict) in strings)
        {
            Assert.Equal(ru.Keys.Order(), dict.Keys.Order());
            foreach (var (key, value) in ru)
                Assert.True(Placeholders(value).SetEquals(Placeholders(dict[key])), $"Strings.{code}.xaml: {key} — не те {{n}}");
        }

        var themes = new[] { "Dark", "Light" }.ToDictionary(t => t, t => Keys(Path.Combine(src, "Themes", t + ".xaml")));
        Assert.Equal(themes["Dark"].Keys.Order(), themes["Light"].Keys.Order());

        var looked = LookedUpKeys(src);
        Assert.Contains("TabOverflowMenu", looked.Keys);
        foreach (var (key, formatted) in looked)
        {
            if (ru.TryGetValue(key, out var value))
                Assert.True(formatted.SetEquals(Placeholders(value)), $"{key}: не те {{n}}");
            else
                foreach (var (theme, dict) in themes) Assert.True(dict.ContainsKey(key), $"{key} нет ни в строках, ни в {theme}");
        }
    }
}
