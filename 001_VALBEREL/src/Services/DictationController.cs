using System;
using System.Threading.Tasks;
using VALBEREL.Models;

namespace VALBEREL.Services;

/// <summary>
/// Диктовка: горячие клавиши, запись, распознавание, вставка текста; повтор неудачных записей;
/// командный режим; окно пост-обработки текста. Создаётся App.
/// </summary>
public sealed class DictationController : IDisposable
{
    public DictationController(SettingsService settingsService, TranscriptionService transcriptionService,
                               ClipboardHistoryService clipboardHistory, SoundService soundService)
    {
        throw new NotImplementedException();
    }

    public void Start() => throw new NotImplementedException();

    public event Action? LoginRequired;
    public event Action<string>? TranscriptReady;

    public string? LastTranscript => throw new NotImplementedException();

    public void ReapplyHotkeys() => throw new NotImplementedException();
    public void ApplySelectedMicrophone() => throw new NotImplementedException();
    public void UpdateDuckingMode(DuckingMode mode, int level) => throw new NotImplementedException();
    public void RefreshOverlayIdle() => throw new NotImplementedException();
    public void PasteLast() => throw new NotImplementedException();
    public Task RetryAsync(string queueItemId) => throw new NotImplementedException();
    public void OpenTextProcessor(string text) => throw new NotImplementedException();
    public void OpenBuiltinStyleEditor(string styleName, string displayName) => throw new NotImplementedException();
    public void OpenNewCustomStyleEditor() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
