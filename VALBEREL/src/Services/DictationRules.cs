using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using VALBEREL.Models;

namespace VALBEREL.Services;

/// <summary>
/// Правила диктовки без WPF и Windows (собираются и в тестах): текст из фрагментов потоковой записи,
/// стиль для программы, в которую диктуют, раскладка по тексту, повтор записи из очереди.
/// Сама диктовка (клавиши, запись, вставка) — в DictationController.
/// </summary>
public static class DictationRules
{
    // На краю окна с перекрытием слово может быть обрезано и не совпасть с тем же словом соседнего окна
    private const int EdgeWords = 1;

    /// <summary>
    /// Текст фрагментов по порядку номеров, пустые пропускаются; каждый обрезается по краям, и они склеиваются
    /// через пробел (переводы строк внутри фрагмента остаются). overlap — окна с перекрытием:
    /// слова, повторённые на стыке двух окон, остаются один раз.
    /// </summary>
    public static string JoinChunks(IEnumerable<(int Seq, string? Text)> chunks, bool overlap)
    {
        var texts = chunks.OrderBy(c => c.Seq).Select(c => (c.Text ?? "").Trim()).Where(t => t.Length > 0).ToList();
        if (!overlap) return string.Join(" ", texts);
        var joined = texts.FirstOrDefault() ?? "";
        foreach (var next in texts.Skip(1)) joined = AppendOverlapping(joined, next);
        return joined;
    }

    // Самый длинный повтор конца текста в начале следующего окна (с точностью до обрезанного слова на краю)
    // заменяется следующим окном. Слова — только для сравнения: остальной текст остаётся как был.
    private static string AppendOverlapping(string joined, string next)
    {
        var words = Regex.Matches(joined, @"\S+");
        var nextWords = Regex.Matches(next, @"\S+");
        for (int len = Math.Min(words.Count, nextWords.Count); len > 0; len--)
            for (int skipEnd = 0; skipEnd <= EdgeWords; skipEnd++)
                for (int skipStart = 0; skipStart <= EdgeWords; skipStart++)
                {
                    int from = words.Count - skipEnd - len;
                    if (from < 0 || skipStart + len > nextWords.Count) continue;
                    if (!Enumerable.Range(0, len).All(k => Word(words[from + k].Value) == Word(nextWords[skipStart + k].Value))) continue;
                    return joined.Substring(0, words[from].Index) + next.Substring(nextWords[skipStart].Index);
                }
        return joined + " " + next;
    }

    private static string Word(string token) => new string(token.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>Стиль для программы (имя exe): правило из PerAppStyles, когда они включены, иначе общий ToneStyle.</summary>
    public static ToneStyle ToneFor(Settings settings, string? exeName) =>
        settings.PerAppStylesEnabled && exeName != null && settings.PerAppStyles.TryGetValue(exeName.ToLowerInvariant(), out var tone)
            ? tone
            : settings.ToneStyle;

    /// <summary>Раскладка по письму текста: кириллица — русская (0x0419), латиница — английская (0x0409), иначе null.</summary>
    public static int? LayoutFor(string text)
    {
        int cyrillic = text.Count(c => c is >= '\u0400' and <= '\u04FF');
        int latin = text.Count(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z');
        return cyrillic == 0 && latin == 0 ? null : cyrillic >= latin ? 0x0419 : 0x0409;
    }

    /// <summary>
    /// Повтор записи из очереди: успех — текст в историю и в историю буфера (как транскрипция), запись
    /// убирается из очереди; неудача — ещё одна попытка с ошибкой. Возвращает текст или null.
    /// </summary>
    public static async Task<string?> RetryQueuedAsync(RetryQueueItem item, RetryQueueService queue,
        TranscriptionService transcription, SettingsService settings, ClipboardHistoryService clipboardHistory)
    {
        var result = await transcription.TranscribeAsync(await File.ReadAllBytesAsync(queue.GetAudioPath(item)), item.AudioFormat);
        if (!result.Success || string.IsNullOrWhiteSpace(result.Text))
        {
            queue.MarkAttemptFailed(item.Id, result.Error ?? "Не удалось распознать речь");
            return null;
        }
        settings.AddToHistory(result.Text, item.DurationSeconds);
        clipboardHistory.AddTranscription(result.Text);
        queue.RemoveFromQueue(item.Id);
        return result.Text;
    }
}
