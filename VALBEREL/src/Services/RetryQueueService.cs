using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALBEREL.Models;

namespace VALBEREL.Services;

/// <summary>
/// Очередь неудачных транскрипций для повтора: записи лежат в %LOCALAPPDATA%\Valberel\RetryQueue\,
/// список — в retry_queue.json рядом.
/// </summary>
public class RetryQueueService
{
    public static RetryQueueService Instance { get; } = new();

    private readonly object _lock = new();
    private readonly List<RetryQueueItem> _queue;

    private static string QueuePath => Path.Combine(SettingsService.DataFolder, "retry_queue.json");
    private static string AudioFolder => Path.Combine(SettingsService.DataFolder, "RetryQueue");

    /// <summary>Очередь изменилась (может прийти из любого потока).</summary>
    public event Action? QueueChanged;

    internal RetryQueueService()
    {
        _queue = SettingsService.ReadJson<List<RetryQueueItem>>(QueuePath) ?? new List<RetryQueueItem>();
    }

    public List<RetryQueueItem> GetQueue()
    {
        lock (_lock) return _queue.ToList();
    }

    /// <summary>Сохраняет запись (format: ogg / mp3 / wav) и ставит её в очередь.</summary>
    public RetryQueueItem AddToQueue(byte[] audio, string format, string? error, double durationSeconds)
    {
        var item = new RetryQueueItem { AudioFormat = format, LastError = error, DurationSeconds = durationSeconds, AttemptCount = 1 };
        item.AudioFileName = $"{item.Id}.{format}";
        Directory.CreateDirectory(AudioFolder);
        File.WriteAllBytes(GetAudioPath(item), audio);
        lock (_lock)
        {
            _queue.Add(item);
            Save();
        }
        QueueChanged?.Invoke();
        return item;
    }

    /// <summary>Ещё одна неудачная попытка повтора.</summary>
    public void MarkAttemptFailed(string id, string? error)
    {
        lock (_lock)
        {
            var item = _queue.FirstOrDefault(q => q.Id == id);
            if (item == null) return;
            item.AttemptCount++;
            item.LastError = error;
            Save();
        }
        QueueChanged?.Invoke();
    }

    /// <summary>Убирает запись из очереди вместе с сохранённым звуком; неизвестный id игнорируется.</summary>
    public void RemoveFromQueue(string id)
    {
        RetryQueueItem? item;
        lock (_lock)
        {
            item = _queue.FirstOrDefault(q => q.Id == id);
            if (item == null) return;
            _queue.Remove(item);
            Save();
        }
        try { File.Delete(GetAudioPath(item)); }
        catch (Exception ex) { Log($"Не удалось удалить {item.AudioFileName}: {ex.Message}"); }
        QueueChanged?.Invoke();
    }

    /// <summary>Полный путь к сохранённой записи (для повтора).</summary>
    public string GetAudioPath(RetryQueueItem item) => Path.Combine(AudioFolder, item.AudioFileName);

    private void Save() => SettingsService.WriteJson(QueuePath, _queue);

    private static void Log(string message)
    {
        try
        {
            SettingsService.AppendLog(SettingsService.GetLogFilePath("VALBEREL_debug.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] RETRY_QUEUE: {message}\n");
        }
        catch { }
    }
}
