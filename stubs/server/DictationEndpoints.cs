// Стенд сервера VALBEREL: диктовка, пост-обработка, перевод и командный режим. Моделей здесь нет: ответ
// вычисляется из запроса (формат, размер и длительность аудио; механическая часть нейтрального промпта; метка языка),
// а к диктовке применяются словарь и сниппеты аккаунта, как это делает настоящий сервер.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VALBEREL.Server;

internal record AudioRequest(string? Audio, string? OriginalAudioFormat, string? TranslateTo, string? Context);
internal record TextRequest(string? Text, string? TargetLanguage);

internal static class DictationEndpoints
{
    public static void Map(WebApplication app, ServerState s)
    {
        app.MapPost("/transcribe", (AudioRequest r, HttpRequest req) => Answer(s, req, r, (a, text) =>
        {
            text = ApplyVocabulary(s, a, text);
            return string.IsNullOrWhiteSpace(r.TranslateTo) ? text : $"[{r.TranslateTo}] {text}";
        }));

        // Командный режим: продиктованная инструкция применяется к выделенному тексту.
        app.MapPost("/transcribe/command", (AudioRequest r, HttpRequest req) =>
            Answer(s, req, r, (_, text) => $"{r.Context} — {text}"));

        app.MapPost("/transcribe/postprocess", (TextRequest r, HttpRequest req) =>
            s.Authorize(req) == null ? StandInServer.Unauthorized() : Results.Json(new { success = true, text = CleanFillers(r.Text ?? "") }));

        app.MapPost("/transcribe/translate-text", (TextRequest r, HttpRequest req) =>
            s.Authorize(req) == null ? StandInServer.Unauthorized() : Results.Json(new { success = true, text = $"[{r.TargetLanguage}] {r.Text}" }));
    }

    private static IResult Answer(ServerState s, HttpRequest req, AudioRequest r, Func<Account, string, string> shape)
    {
        var a = s.Authorize(req);
        if (a == null) return StandInServer.Unauthorized();
        byte[] audio;
        try { audio = Convert.FromBase64String(r.Audio ?? ""); }
        catch (FormatException) { audio = []; }
        if (audio.Length == 0) return Results.Json(new { success = false, error = "Нет аудио в запросе" }, statusCode: 400);

        var text = shape(a, Describe(audio, r.OriginalAudioFormat));
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        lock (s.Sync)
        {
            ServerState.RollWeek(a);
            if (a.WeeklyWordsUsed >= a.WeeklyWordsLimit)
                return Results.Json(new { success = false, error = "Достигнут лимит слов на неделю" }, statusCode: 429);
            a.WeeklyWordsUsed += words;
            return Results.Json(new
            {
                success = true, text, error = (string?)null, word_count = words, weekly_words_used = a.WeeklyWordsUsed,
                weekly_words_limit = a.WeeklyWordsLimit, remaining_words = Math.Max(0, a.WeeklyWordsLimit - a.WeeklyWordsUsed),
            });
        }
    }

    /// <summary>Словарь аккаунта (trigger — как слово звучит, replacement — как пишется), затем его сниппеты
    /// (trigger → expanded_text): целые слова без учёта регистра, из синхронизированных списков.</summary>
    private static string ApplyVocabulary(ServerState s, Account a, string text)
    {
        lock (s.Sync)
            foreach (var (kind, field) in new[] { ("dictionary", "replacement"), ("snippets", "expanded_text") })
                foreach (var e in (a.Synced.GetValueOrDefault(kind) ?? []).OfType<JsonObject>())
                {
                    var trigger = (string?)e["trigger"];
                    var replacement = (string?)e[field] ?? "";
                    if (!string.IsNullOrWhiteSpace(trigger))
                        text = Regex.Replace(text, $@"(?<!\w){Regex.Escape(trigger)}(?!\w)", _ => replacement, RegexOptions.IgnoreCase);
                }
        return text;
    }

    /// <summary>Текст «распознавания»: формат, размер и (если известна) длительность полученного аудио.</summary>
    internal static string Describe(byte[] data, string? statedFormat)
    {
        var format = Sniff(data) ?? (string.IsNullOrWhiteSpace(statedFormat) ? "неизвестный формат" : statedFormat.Trim().ToLowerInvariant());
        var text = $"Распознано: {format}, {data.Length} байт";
        return Duration(data) is double d ? text + ", " + d.ToString("0.0", CultureInfo.InvariantCulture) + " с" : text;
    }

    private static string? Sniff(byte[] d) =>
        d.Length >= 12 && Ascii(d, 0, 4) == "RIFF" && Ascii(d, 8, 4) == "WAVE" ? "wav"
        : d.Length >= 4 && Ascii(d, 0, 4) == "OggS" ? "ogg"
        : d.Length >= 3 && (Ascii(d, 0, 3) == "ID3" || (d[0] == 0xFF && (d[1] & 0xE0) == 0xE0)) ? "mp3"
        : null;

    private static string Ascii(byte[] d, int offset, int count) => System.Text.Encoding.ASCII.GetString(d, offset, count);

    /// <summary>Длительность в секундах: WAV — по заголовку RIFF (fmt/data), Ogg Opus — по granule последней страницы.</summary>
    internal static double? Duration(byte[] d)
    {
        var format = Sniff(d);
        if (format == "wav")
        {
            int byteRate = 0;
            for (int pos = 12; pos + 8 <= d.Length;)
            {
                var id = Ascii(d, pos, 4);
                var size = BitConverter.ToUInt32(d, pos + 4);
                if (id == "fmt " && pos + 20 <= d.Length) byteRate = BitConverter.ToInt32(d, pos + 16);
                if (id == "data")
                {
                    var available = d.Length - pos - 8;
                    long dataSize = size == 0 || size > available ? available : size;
                    return byteRate > 0 ? (double)dataSize / byteRate : null;
                }
                var next = pos + 8L + size + (size & 1);
                if (next > d.Length) break;
                pos = (int)next;
            }
            return null;
        }
        if (format == "ogg" && d.AsSpan().IndexOf("OpusHead"u8) >= 0)
        {
            var last = d.AsSpan().LastIndexOf("OggS"u8);
            return last + 14 <= d.Length ? BitConverter.ToInt64(d, last + 6) / 48000.0 : null;
        }
        return null;
    }

    // Механическая часть нейтрального промпта (BuiltinTonePromptDefaults "neutral"): убрать междометия,
    // слова-паразиты и повторы слов подряд.
    private static readonly Regex Fillers = new(
        @"(?<![\w-])(?:you know|i mean|kind of|sort of|basically|like|u+h|u+m+|a+h|h+m+|e+r|э+|э+м+|х+м+|м{2,})(?![\w-])",
        RegexOptions.IgnoreCase);
    private static readonly Regex Doubled = new(@"\b(\w+)(?:\s+\1\b)+", RegexOptions.IgnoreCase);

    internal static string CleanFillers(string text)
    {
        var t = Doubled.Replace(Fillers.Replace(text, ""), "$1");
        t = Regex.Replace(t, @"[ \t]*,(?:[ \t]*,)+", ",");
        t = Regex.Replace(t, @"([.!?])[ \t]*,", "$1");
        t = Regex.Replace(t, @"[ \t]+([,.!?;:])", "$1");
        t = Regex.Replace(t, @"[ \t]{2,}", " ").Trim().TrimStart(',').TrimStart();
        t = Regex.Replace(t, @",([.!?])", "$1");
        return t.Length > 0 && text.TrimStart().Length > 0 && char.IsUpper(text.TrimStart()[0]) ? char.ToUpper(t[0]) + t[1..] : t;
    }
}
