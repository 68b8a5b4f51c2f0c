using System;
using Newtonsoft.Json;

namespace VALBEREL.Models;

/// <summary>
/// Запись истории транскрипций (а также распознаваемая сейчас или неудачная запись в списке истории).
/// </summary>
public class HistoryItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Text { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public double DurationSeconds { get; set; }

    // Неудачная транскрипция из очереди повторов
    public bool IsFailed { get; set; }
    public string? ErrorMessage { get; set; }
    public int AttemptCount { get; set; }
    public string? FailedAudioFileName { get; set; }

    [JsonIgnore]
    public bool IsSelected { get; set; }

    [JsonIgnore]
    public string FormattedDate => CreatedAt.ToString("dd.MM.yyyy HH:mm");

    [JsonIgnore]
    public int WordCount => Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    // Группы по дням: ключ — сколько дней назад (по возрастанию = новые группы сверху)
    [JsonIgnore]
    public int DateGroupSortKey => (DateTime.Today - CreatedAt.Date).Days;

    [JsonIgnore]
    public string DateGroup => DateGroupSortKey switch
    {
        0 => "Сегодня",
        1 => "Вчера",
        _ => CreatedAt.ToString("dd.MM.yyyy")
    };
}
