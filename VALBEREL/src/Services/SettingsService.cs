using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Newtonsoft.Json;
using VALBEREL.Models;

namespace VALBEREL.Services;

/// <summary>
/// Настройки и история транскрипций в %LOCALAPPDATA%\Valberel\ (JSON), логи в %LOCALAPPDATA%\Valberel\Logs\.
/// Статические члены — общий лог и действующее качество звука для текущего микрофона.
/// </summary>
public class SettingsService
{
    private static readonly object FileLock = new();
    private static readonly object LogLock = new();

    // Null в JSON не затирает значения по умолчанию, списки из файла заменяют (а не дополняют) созданные в конструкторе
    private static readonly JsonSerializerSettings LoadJsonSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        ObjectCreationHandling = ObjectCreationHandling.Replace
    };

    private readonly List<HistoryItem> _processingItems = new();

    internal static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valberel");

    private static string SettingsPath => Path.Combine(DataFolder, "settings.json");
    private static string HistoryPath => Path.Combine(DataFolder, "history.json");
    private static readonly string LogFilePath = GetLogFilePath("VALBEREL_debug.log");

    /// <summary>История или список распознаваемых записей изменились (может прийти из любого потока).</summary>
    public event Action? HistoryChanged;

    // ==================== НАСТРОЙКИ ====================

    /// <summary>Сохранённые настройки; нет файла или он повреждён — настройки по умолчанию.</summary>
    public Settings LoadSettings() => ReadJson<Settings>(SettingsPath) ?? new Settings();

    public void SaveSettings(Settings settings)
    {
        WriteJson(SettingsPath, settings);
        // Окно настроек сразу после сохранения читает EffectiveAudioQuality для выбранного микрофона
        RefreshEffectiveAudioQuality(settings, settings.SelectedMicrophone);
    }

    /// <summary>Автозапуск с Windows через HKCU\...\Run.</summary>
    [SupportedOSPlatform("windows")]
    public void SetAutoStart(bool enabled)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (enabled)
                key.SetValue("VALBEREL", $"\"{Environment.ProcessPath}\"");
            else
                key.DeleteValue("VALBEREL", false);
        }
        catch (Exception ex)
        {
            Log($"SetAutoStart({enabled}) error: {ex.Message}");
        }
    }

    // ==================== ИСТОРИЯ ====================

    /// <summary>История транскрипций, новые сверху.</summary>
    public List<HistoryItem> LoadHistory() =>
        (ReadJson<List<HistoryItem>>(HistoryPath) ?? new List<HistoryItem>()).OrderByDescending(h => h.CreatedAt).ToList();

    public HistoryItem AddToHistory(string text, double durationSeconds = 0)
    {
        var item = new HistoryItem { Text = text, DurationSeconds = durationSeconds };
        lock (FileLock)
        {
            var history = LoadHistory();
            history.Insert(0, item);
            WriteJson(HistoryPath, history);
        }
        HistoryChanged?.Invoke();
        return item;
    }

    /// <summary>Удаляет запись; неизвестный id (например, из очереди повторов) игнорируется.</summary>
    public void DeleteFromHistory(string id)
    {
        lock (FileLock)
        {
            var history = LoadHistory();
            if (history.RemoveAll(h => h.Id == id) == 0) return;
            WriteJson(HistoryPath, history);
        }
        HistoryChanged?.Invoke();
    }

    public void ClearHistory()
    {
        WriteJson(HistoryPath, new List<HistoryItem>());
        HistoryChanged?.Invoke();
    }

    /// <summary>Записи, которые сейчас распознаются (показываются над историей).</summary>
    public List<HistoryItem> GetProcessingItems()
    {
        lock (_processingItems) return _processingItems.ToList();
    }

    public HistoryItem AddProcessingItem(double durationSeconds)
    {
        var item = new HistoryItem { Text = "Распознавание…", DurationSeconds = durationSeconds };
        lock (_processingItems) _processingItems.Add(item);
        HistoryChanged?.Invoke();
        return item;
    }

    public void RemoveProcessingItem(string id)
    {
        lock (_processingItems) _processingItems.RemoveAll(h => h.Id == id);
        HistoryChanged?.Invoke();
    }

    // ==================== ЛОГИ ====================

    /// <summary>Полный путь к файлу в папке логов. Не бросает исключений (вызывается из статических инициализаторов).</summary>
    public static string GetLogFilePath(string fileName)
    {
        var folder = Path.Combine(DataFolder, "Logs");
        try { Directory.CreateDirectory(folder); } catch { }
        return Path.Combine(folder, fileName);
    }

    /// <summary>Дописывает готовую строку в лог; потокобезопасно.</summary>
    public static void AppendLog(string path, string text)
    {
        lock (LogLock) File.AppendAllText(path, text);
    }

    // ==================== КАЧЕСТВО ЗВУКА ====================

    /// <summary>Действующее качество: economy / standard / best.</summary>
    public static string EffectiveAudioQuality { get; private set; } = "standard";

    /// <summary>Качество «best» включено автоматически для микрофона веб-камеры.</summary>
    public static bool IsWebcamAutoProfileActive { get; private set; }

    /// <summary>Битрейт Opus, бит/с.</summary>
    public static int OpusBitrate => EffectiveAudioQuality switch
    {
        "economy" => 16000,
        "best" => 64000,
        _ => 32000
    };

    public static bool IsWebcamMicrophone(string? micName)
    {
        var name = (micName ?? "").ToLowerInvariant();
        return name.Contains("cam") || name.Contains("brio") || name.Contains("камер");
    }

    /// <summary>
    /// Пересчитывает качество для открытого микрофона: веб-камера получает «best» автоматически,
    /// если пользователь не выбрал качество сам.
    /// </summary>
    public static void RefreshEffectiveAudioQuality(Settings settings, string? micName)
    {
        IsWebcamAutoProfileActive = !settings.AudioQualityUserSelected && IsWebcamMicrophone(micName);
        EffectiveAudioQuality = IsWebcamAutoProfileActive ? "best" : settings.AudioQuality;
    }

    // ==================== ФАЙЛЫ ====================

    private static void Log(string message)
    {
        try { AppendLog(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] SETTINGS: {message}\n"); } catch { }
    }

    internal static T? ReadJson<T>(string path) where T : class
    {
        lock (FileLock)
        {
            if (!File.Exists(path)) return null;
            try
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), LoadJsonSettings);
            }
            catch (Exception ex)
            {
                Log($"Не удалось прочитать {Path.GetFileName(path)}: {ex.Message}");
                return null;
            }
        }
    }

    internal static void WriteJson(string path, object value)
    {
        lock (FileLock)
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}
