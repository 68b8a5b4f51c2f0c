using System;

namespace VALBEREL.Services;

/// <summary>
/// Запись истории буфера обмена: скопированный пользователем текст или результат транскрипции
/// (в том числе неудачная транскрипция из очереди повторов — IsFailed, FailedId).
/// </summary>
public class ClipboardEntry
{
    public string Text { get; set; } = "";
    public string DisplayText { get; set; } = "";
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public ClipboardSource Source { get; set; }
    public bool IsFailed { get; set; }
    public string? FailedId { get; set; }
    public string? ErrorMessage { get; set; }
    public double DurationSeconds { get; set; }
    public bool IsSelected { get; set; }
}

public enum ClipboardSource
{
    Clipboard,
    Transcription
}
