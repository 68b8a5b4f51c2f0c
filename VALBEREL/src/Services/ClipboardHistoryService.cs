using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VALBEREL.Services;

/// <summary>
/// История буфера обмена: тексты, скопированные пользователем, и транскрипции; новые сверху, не больше MaxEntries,
/// хранится в %LOCALAPPDATA%\Valberel\clipboard_history.json.
/// Слушатель буфера Windows и запись в буфер — в ClipboardHistoryService.Listener.cs (только в приложении).
/// </summary>
public partial class ClipboardHistoryService
{
    private const int MaxEntries = 100;
    private const int DisplayLength = 200;

    private readonly object _lock = new();
    private readonly List<ClipboardEntry> _history;

    private static string HistoryPath => Path.Combine(SettingsService.DataFolder, "clipboard_history.json");

    /// <summary>Новая запись (может прийти из любого потока).</summary>
    public event Action<ClipboardEntry>? EntryAdded;

    public ClipboardHistoryService()
    {
        _history = SettingsService.ReadJson<List<ClipboardEntry>>(HistoryPath) ?? new List<ClipboardEntry>();
        StartListener();
    }

    // Слушатель буфера обмена Windows (в приложении; в тестах его нет)
    partial void StartListener();

    /// <summary>Записи, новые сверху (копия списка, сами записи общие).</summary>
    public List<ClipboardEntry> History
    {
        get { lock (_lock) return _history.ToList(); }
    }

    /// <summary>Последний текст, скопированный пользователем (не приложением), и когда; (null, null) — нет такого.</summary>
    public (string? Text, DateTime? Timestamp) LastUserCopied
    {
        get
        {
            lock (_lock)
            {
                var last = _history.FirstOrDefault(e => e.Source == ClipboardSource.Clipboard);
                return (last?.Text, last?.Timestamp);
            }
        }
    }

    /// <summary>Распознанный текст — в историю.</summary>
    public void AddTranscription(string text) => Add(text, ClipboardSource.Transcription);

    /// <summary>Текст, который пользователь скопировал в другой программе.</summary>
    internal void AddUserCopy(string text) => Add(text, ClipboardSource.Clipboard);

    public void Remove(IEnumerable<ClipboardEntry> entries)
    {
        var toRemove = entries.ToHashSet();
        lock (_lock)
        {
            _history.RemoveAll(toRemove.Contains);
            Save();
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _history.Clear();
            Save();
        }
    }

    private void Add(string text, ClipboardSource source)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        var preview = text.Trim().Replace("\r\n", " ").Replace('\n', ' ');
        var entry = new ClipboardEntry
        {
            Text = text,
            DisplayText = preview.Length > DisplayLength ? preview[..DisplayLength] + "…" : preview,
            Source = source
        };
        lock (_lock)
        {
            // Тот же текст ещё раз (Windows присылает и несколько уведомлений на одно копирование) — поднимается наверх
            _history.RemoveAll(e => e.Source == source && e.Text == text);
            _history.Insert(0, entry);
            if (_history.Count > MaxEntries)
                _history.RemoveRange(MaxEntries, _history.Count - MaxEntries);
            Save();
        }
        EntryAdded?.Invoke(entry);
    }

    private void Save() => SettingsService.WriteJson(HistoryPath, _history);

    private static void Log(string message)
    {
        try
        {
            SettingsService.AppendLog(SettingsService.GetLogFilePath("VALBEREL_debug.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] CLIPBOARD: {message}\n");
        }
        catch { }
    }
}
