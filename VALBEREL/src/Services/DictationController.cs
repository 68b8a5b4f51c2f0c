using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using VALBEREL.Models;
using VALBEREL.Views;

namespace VALBEREL.Services;

/// <summary>
/// Диктовка: горячие клавиши (хук WH_KEYBOARD_LL — запись удержанием видит и отпускание, и одиночный модификатор),
/// запись, распознавание, вставка текста в окно, где стоял фокус; повтор неудачных записей; командный режим
/// (та же клавиша записи с Shift); окно пост-обработки текста. Создаётся App. Правила без WPF — в DictationRules.
/// </summary>
public sealed class DictationController : IDisposable
{
    private enum Mode { Dictate, Translate, Command }

    // Текущая запись: от нажатия до получения звука
    private sealed class Session
    {
        public Mode Mode;
        public Key HoldKey;              // Key.None — запись по переключению
        public IntPtr Target;            // окно, в котором был фокус при нажатии
        public ToneStyle Tone;
        public string? TranslateTo;
        public bool Overlap;
        public Func<byte[]?> Stop = () => null;
        public Task Started = Task.CompletedTask;
        public bool Stopping;
        public readonly Stopwatch Clock = Stopwatch.StartNew();
        public readonly SortedDictionary<int, Task<TranscriptionResult>> Chunks = new(); // фрагменты, отправленные во время речи
    }

    private static readonly string LogFilePath = SettingsService.GetLogFilePath("VALBEREL_debug.log");
    private const int WM_INPUTLANGCHANGEREQUEST = 0x0050;
    private const uint KLF_ACTIVATE = 1;
    private const ushort VK_C = 0x43, VK_V = 0x56;

    private readonly SettingsService _settingsService;
    private readonly TranscriptionService _transcription;
    private readonly ClipboardHistoryService _clipboardHistory;
    private readonly SoundService _sound;

    private Dispatcher _dispatcher = null!;
    private AudioRecorderService _recorder = null!;
    private OverlayWindow _overlay = null!;
    private CommandResultWindow? _commandResult;
    private Settings _hotkeys = new();
    private TextExpansionService.LowLevelKeyboardProc? _hookProc; // делегат живёт, пока стоит хук
    private IntPtr _hook;
    private readonly HashSet<Key> _held = new();       // нажатые сейчас: автоповтор — не новое нажатие
    private readonly HashSet<Key> _swallowed = new();  // нажатия горячих клавиш, не отданные программам
    private Session? _session;
    private IntPtr _lastTarget;

    public DictationController(SettingsService settingsService, TranscriptionService transcriptionService,
                               ClipboardHistoryService clipboardHistory, SoundService soundService)
    {
        _settingsService = settingsService;
        _transcription = transcriptionService;
        _clipboardHistory = clipboardHistory;
        _sound = soundService;
    }

    /// <summary>Нажата клавиша диктовки или команды без входа в аккаунт: App показывает окно входа.</summary>
    public event Action? LoginRequired;

    /// <summary>Успешная диктовка (и повтор): App кладёт текст в меню трея.</summary>
    public event Action<string>? TranscriptReady;

    public string? LastTranscript { get; private set; }

    /// <summary>Один раз, из UI-потока, при запуске: мини-бар, живой рекордер, горячие клавиши.</summary>
    public void Start()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        var settings = _settingsService.LoadSettings();
        LastTranscript = _settingsService.LoadHistory().FirstOrDefault()?.Text; // после перезапуска — из истории
        _overlay = new OverlayWindow
        {
            ShouldHideWhenIdle = () =>
            {
                var s = _settingsService.LoadSettings();
                return !s.ShowOverlay || s.HideOverlayWhenIdle;
            },
            LoadDockEdge = () => _settingsService.LoadSettings().OverlayDockEdge,
            SaveDockEdge = edge => ChangeSettings(s => s.OverlayDockEdge = edge),
            LoadCustomAnchor = () =>
            {
                var s = _settingsService.LoadSettings();
                if (s.OverlayAnchorX != null && s.OverlayAnchorY != null) return (s.OverlayAnchorX.Value, s.OverlayAnchorY.Value);
                else return null;
            },
            SaveCustomAnchor = anchor => ChangeSettings(s => (s.OverlayAnchorX, s.OverlayAnchorY) = (anchor?.X, anchor?.Y))
        };
        _overlay.Show(OverlayState.Idle);

        _recorder = new AudioRecorderService();
        // Уровень и фрагменты приходят из потока захвата звука: его не задерживаем
        _recorder.AudioLevelChanged += level => _dispatcher.BeginInvoke(() => _overlay.UpdateAudioLevel(level));
        _recorder.RecordingError += message => _dispatcher.BeginInvoke(() => OnRecordingError(message));
        _recorder.ChunkReady += OnChunkReady;
        ApplySelectedMicrophone();
        UpdateDuckingMode(settings.AudioDuckingMode, settings.DuckingLevel);

        ReapplyHotkeys();
        _hookProc = HookCallback;
        _hook = TextExpansionService.SetWindowsHookEx(TextExpansionService.WH_KEYBOARD_LL, _hookProc, TextExpansionService.GetModuleHandle(null), 0);
        Log(_hook == IntPtr.Zero ? $"SetWindowsHookEx failed: {Marshal.GetLastWin32Error()}" : "Hotkey hook installed");
    }

    /// <summary>Горячие клавиши (запись удержанием, переключением, перевод, вставка последнего) — заново из настроек.</summary>
    public void ReapplyHotkeys()
    {
        _hotkeys = _settingsService.LoadSettings();
        Log($"Hotkeys: hold {_hotkeys.PushToTalkModifiers}+{_hotkeys.PushToTalkKey}, toggle {_hotkeys.ToggleRecordModifiers}+{_hotkeys.ToggleRecordKey}, " +
            $"translate {_hotkeys.RepeatInsertModifiers}+{_hotkeys.RepeatInsertKey}, paste last {_hotkeys.PasteLastModifiers}+{_hotkeys.PasteLastKey}");
    }

    public void ApplySelectedMicrophone()
    {
        var microphone = _settingsService.LoadSettings().SelectedMicrophone;
        if (!string.IsNullOrEmpty(microphone)) _recorder.SetMicrophone(microphone);
    }

    public void UpdateDuckingMode(DuckingMode mode, int level)
    {
        _recorder.DuckingMode = mode;
        _recorder.DuckingLevel = level;
    }

    /// <summary>После смены ShowOverlay / HideOverlayWhenIdle: мини-бар в простое показывается или прячется заново.</summary>
    public void RefreshOverlayIdle()
    {
        if (_overlay.CurrentState == OverlayState.Idle) _overlay.Show(OverlayState.Idle);
    }

    /// <summary>Вставить последнюю транскрипцию в активное окно (горячая клавиша и пункт трея).</summary>
    public void PasteLast()
    {
        if (LastTranscript != null) _ = InsertAsync(LastTranscript, IntPtr.Zero);
    }

    /// <summary>Повтор неудачной записи из очереди (кнопка «Повторить» в истории и во всплывающем буфере).</summary>
    public async Task RetryAsync(string queueItemId)
    {
        var item = RetryQueueService.Instance.GetQueue().FirstOrDefault(q => q.Id == queueItemId);
        if (item == null) return;
        var text = await DictationRules.RetryQueuedAsync(item, RetryQueueService.Instance, _transcription, _settingsService, _clipboardHistory);
        Log(text == null ? $"Retry {queueItemId} failed" : $"Retry {queueItemId} OK");
        if (text != null) Remember(text);
    }

    // Закрытое окно не показывается снова — каждый раз новое
    public void OpenTextProcessor(string text) => NewTextProcessor().ShowFor(text);

    public void OpenBuiltinStyleEditor(string styleName, string displayName) => NewTextProcessor().OpenStyleEditor(styleName, displayName);

    public void OpenNewCustomStyleEditor() => NewTextProcessor().OpenStyleEditor(null, null);

    private TextProcessorWindow NewTextProcessor() => new(
        (text, tone, prompt, filter, sameLanguage, dontChangeMeaning, extraRules) => _transcription.PostProcessTextAsync(
            text, tone, _settingsService.LoadSettings().InterfaceLanguage ?? "ru", prompt, filter, sameLanguage, dontChangeMeaning, extraRules),
        (text, language, literal) => _transcription.TranslateArbitraryTextAsync(text, language, literal)!,
        text => _ = InsertAsync(text, _lastTarget), // «Заменить» — туда же, куда ушла диктовка
        _settingsService);

    public void Dispose()
    {
        if (_hook != IntPtr.Zero) TextExpansionService.UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _recorder?.Dispose();
        _overlay?.Close();
        _commandResult?.Close();
    }

    // ==================== ГОРЯЧИЕ КЛАВИШИ ====================

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var key = Marshal.PtrToStructure<TextExpansionService.KBDLLHOOKSTRUCT>(lParam);
            bool down = (int)wParam is TextExpansionService.WM_KEYDOWN or TextExpansionService.WM_SYSKEYDOWN;
            // Программный ввод (в том числе наши Ctrl+V и набор) горячими клавишами не считается
            if ((key.flags & TextExpansionService.LLKHF_INJECTED) == 0 && OnKey(KeyInterop.KeyFromVirtualKey((int)key.vkCode), down))
                return (IntPtr)1;
        }
        return TextExpansionService.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    // Действия — после выхода из хука (хук должен отвечать быстро); true — нажатие не отдаётся программам
    private bool OnKey(Key key, bool down)
    {
        if (key == Key.None) return false;
        var h = _hotkeys;
        if (!down)
        {
            _held.Remove(key);
            if (key == h.PushToTalkKey || key == h.RepeatInsertKey)
                _dispatcher.BeginInvoke(() => { if (_session?.HoldKey == key) End(); });
            return _swallowed.Remove(key);
        }
        if (!_held.Add(key)) return _swallowed.Contains(key);

        var mods = CurrentModifiers() & ~ModifierOf(key);
        var hold = Matches(h.PushToTalkKey, h.PushToTalkModifiers, key, mods);
        var toggle = Matches(h.ToggleRecordKey, h.ToggleRecordModifiers, key, mods);
        Action? action;
        if (hold != null) action = () => Begin(hold.Value ? Mode.Command : Mode.Dictate, key);
        else if (Matches(h.RepeatInsertKey, h.RepeatInsertModifiers, key, mods) == false) action = () => Begin(Mode.Translate, key);
        else if (toggle != null) action = () => Toggle(toggle.Value);
        else if (Matches(h.PasteLastKey, h.PasteLastModifiers, key, mods) == false) action = PasteLast;
        else action = null;
        if (action == null) return false;
        _dispatcher.BeginInvoke(action);
        if (ModifierOf(key) != ModifierKeys.None) return false; // одиночный модификатор (RightCtrl) нужен и программам
        _swallowed.Add(key);
        return true;
    }

    // null — не это сочетание; false — ровно оно; true — оно же с добавленным Shift (командный режим)
    private static bool? Matches(Key hotkey, ModifierKeys hotMods, Key key, ModifierKeys mods) =>
        hotkey != key ? null
        : mods == hotMods ? false
        : mods == (hotMods | ModifierKeys.Shift) && !hotMods.HasFlag(ModifierKeys.Shift) ? true
        : null;

    private static ModifierKeys CurrentModifiers() =>
        (TextExpansionService.IsDown(0x11) ? ModifierKeys.Control : 0) |
        (TextExpansionService.IsDown(0x12) ? ModifierKeys.Alt : 0) |
        (TextExpansionService.IsDown(0x10) ? ModifierKeys.Shift : 0) |
        (TextExpansionService.IsDown(0x5B) || TextExpansionService.IsDown(0x5C) ? ModifierKeys.Windows : 0);

    private static ModifierKeys ModifierOf(Key key) => key switch
    {
        Key.LeftCtrl or Key.RightCtrl => ModifierKeys.Control,
        Key.LeftAlt or Key.RightAlt => ModifierKeys.Alt,
        Key.LeftShift or Key.RightShift => ModifierKeys.Shift,
        Key.LWin or Key.RWin => ModifierKeys.Windows,
        _ => ModifierKeys.None
    };

    private void Toggle(bool command)
    {
        if (_session == null) Begin(command ? Mode.Command : Mode.Dictate, Key.None);
        else if (_session.HoldKey == Key.None) End();
    }

    // ==================== ЗАПИСЬ И РАСПОЗНАВАНИЕ ====================

    private void Begin(Mode mode, Key holdKey)
    {
        if (_session != null) return;
        if (!AuthService.Instance.IsAuthenticated) { LoginRequired?.Invoke(); return; }

        var settings = _settingsService.LoadSettings();
        var target = TextExpansionService.GetForegroundWindow();
        // Фрагменты, распознаваемые во время речи: окна с перекрытием, по таймеру (реальное время) или по паузам.
        // Команда уходит одной записью.
        bool chunks = mode != Mode.Command;
        var session = _session = new Session
        {
            Mode = mode,
            HoldKey = holdKey,
            Target = target,
            Tone = DictationRules.ToneFor(settings, ExeName(target)),
            TranslateTo = mode == Mode.Translate ? settings.TranslateLanguage : null,
            Overlap = chunks && settings.ChunkAssemblyMode == ChunkAssemblyMode.Overlap
        };
        Action start;
        if (session.Overlap)
        {
            start = _recorder.StartOverlapStreamingRecording;
            session.Stop = () => _recorder.StopOverlapStreamingRecording();
        }
        else if (chunks && settings.EnableRealtimeStreaming)
        {
            start = _recorder.StartTimerBasedStreamingRecording;
            session.Stop = _recorder.StopTimerBasedStreamingRecording;
        }
        else if (chunks && settings.UseStreamingChunks)
        {
            start = _recorder.StartStreamingRecording;
            session.Stop = _recorder.StopStreamingRecording;
        }
        else
        {
            start = _recorder.StartRecording;
            session.Stop = () => _recorder.StopRecording();
        }

        if (settings.PlaySoundOnStart) _sound.PlayStartSound();
        ShowOverlay(settings, mode == Mode.Command ? OverlayState.CommandRecording : OverlayState.Recording);
        _overlay.SetSticky(holdKey == Key.None);
        Log($"{mode} started ({(holdKey == Key.None ? "toggle" : "hold " + holdKey)}), tone {session.Tone}");
        session.Started = Task.Run(start); // открытие микрофона может занять до 3 с
    }

    private async void End()
    {
        var session = _session;
        if (session == null || session.Stopping) return;
        session.Stopping = true;
        await session.Started;
        var audio = await Task.Run(session.Stop);
        bool silent = _recorder.LastRecordingWasSilent;
        string format = _recorder.LastRecordingFormat;
        _session = null;

        var settings = _settingsService.LoadSettings();
        _overlay.SetSticky(false);
        if (settings.PlaySoundOnStop) _sound.PlayStopSound();
        if (audio == null) return; // микрофон не открылся — ошибка уже показана
        if (silent)
        {
            Log("Silent recording, not sent");
            ShowOverlay(settings, OverlayState.Idle);
            return;
        }

        double duration = session.Clock.Elapsed.TotalSeconds;
        ShowOverlay(settings, OverlayState.Processing);
        if (session.Mode == Mode.Command)
        {
            await RunCommandAsync(settings, audio, format, session.Target);
            return;
        }

        var processing = _settingsService.AddProcessingItem(duration);
        TranscriptionResult result;
        try
        {
            result = session.Chunks.Count > 0
                ? await JoinChunksAsync(session, settings)
                : await _transcription.TranscribeAsync(audio, format, null, session.TranslateTo, session.Tone);
        }
        finally
        {
            _settingsService.RemoveProcessingItem(processing.Id);
        }

        if (!result.Success)
        {
            // Звук остаётся в очереди повторов: «Повторить» в истории
            RetryQueueService.Instance.AddToQueue(audio, format, result.Error, duration);
            Log($"{session.Mode} failed: {result.Error}");
            ShowOverlay(settings, OverlayState.Error, result.Error);
            return;
        }
        if (string.IsNullOrWhiteSpace(result.Text))
        {
            ShowOverlay(settings, OverlayState.Idle);
            return;
        }

        _lastTarget = session.Target;
        await InsertAsync(result.Text, session.Target);
        _settingsService.AddToHistory(result.Text, duration);
        _clipboardHistory.AddTranscription(result.Text);
        Remember(result.Text);
        ShowOverlay(settings, OverlayState.Success);
    }

    // Фрагмент готов (поток захвата, таймера или остановки): сразу на распознавание
    private void OnChunkReady(int seq, byte[] wav)
    {
        var session = _session;
        if (session == null || _recorder.LastRecordingWasSilent) return;
        var task = Task.Run(() => _transcription.TranscribeAsync(wav, "wav", null, null, ToneStyle.None)); // сырой текст: стиль и перевод — после склейки
        lock (session.Chunks) session.Chunks[seq] = task;
    }

    // Тексты фрагментов по порядку; все фрагменты неудачны — ошибка первого. Склеенный текст один раз переводится
    // (режим перевода) или оформляется стилем диктовки.
    private async Task<TranscriptionResult> JoinChunksAsync(Session session, Settings settings)
    {
        List<KeyValuePair<int, Task<TranscriptionResult>>> chunks;
        lock (session.Chunks) chunks = session.Chunks.ToList();
        var results = await Task.WhenAll(chunks.Select(c => c.Value));
        var texts = chunks.Zip(results).Where(c => c.Second.Success).Select(c => (c.First.Key, c.Second.Text)).ToList();
        Log($"Chunks: {texts.Count}/{chunks.Count} recognized{(session.Overlap ? " (overlap)" : "")}");
        if (texts.Count == 0) return results[0];
        var text = DictationRules.JoinChunks(texts, session.Overlap);
        if (session.Mode == Mode.Translate)
        {
            var translated = await _transcription.TranslateArbitraryTextAsync(text, settings.TranslateLanguage);
            if (translated == null) return new TranscriptionResult { Success = false, Error = "Не удалось перевести текст" };
            text = translated;
        }
        else if (session.Tone != ToneStyle.None && settings.Provider != TranscriptionProvider.GroqOnly)
        {
            var tone = session.Tone.ToString().ToLower();
            settings.BuiltinToneOverrides.TryGetValue(tone, out var toneOverride); // стиль, изменённый пользователем
            ShowOverlay(settings, OverlayState.PostProcessing);
            text = await _transcription.PostProcessTextAsync(text, tone, settings.InterfaceLanguage ?? "ru", toneOverride);
        }
        return new TranscriptionResult { Success = true, Text = text };
    }

    // Командный режим: выделенный текст окна + продиктованная инструкция → результат в окне команды
    private async Task RunCommandAsync(Settings settings, byte[] audio, string format, IntPtr target)
    {
        var selected = await CopySelectionAsync(target);
        var result = await _transcription.ProcessCommandAsync(audio, format, selected);
        if (!result.Success)
        {
            Log($"Command failed: {result.Error}");
            ShowOverlay(settings, OverlayState.Error, result.Error);
            return;
        }
        ShowOverlay(settings, OverlayState.Success);
        if (_commandResult == null)
        {
            _commandResult = new CommandResultWindow();
            _commandResult.Closed += (_, _) => _commandResult = null;
        }
        _commandResult.ShowResult(result.Text ?? "");
    }

    private void OnRecordingError(string message)
    {
        Log("Recording error: " + message);
        ShowOverlay(_settingsService.LoadSettings(), OverlayState.Error, message);
    }

    private void ShowOverlay(Settings settings, OverlayState state, string? detail = null)
    {
        if (settings.ShowOverlay) _overlay.Show(state, detail);
    }

    private void Remember(string text)
    {
        LastTranscript = text;
        TranscriptReady?.Invoke(text);
    }

    // ==================== ВСТАВКА ====================

    // target == IntPtr.Zero — активное окно. Буфер обмена с транскрипцией не восстанавливается: прежний текст
    // пользователя остаётся в истории буфера (LastUserCopied).
    private async Task InsertAsync(string text, IntPtr target)
    {
        await ModifiersReleasedAsync();
        if (target != IntPtr.Zero && TextExpansionService.GetForegroundWindow() != target) SetForegroundWindow(target);
        var settings = _settingsService.LoadSettings();
        if (settings.InsertMethod == TextInsertMethod.Typing) TextExpansionService.TypeText(text);
        else if (ClipboardCopyService.TryCopyText(text)) TextExpansionService.PressCtrl(VK_V);
        else Log("Clipboard busy, text not pasted");

        if (settings.AutoSwitchLayoutAfterTranscription && DictationRules.LayoutFor(text) is int layout)
            PostMessage(TextExpansionService.GetForegroundWindow(), WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero,
                LoadKeyboardLayout(layout.ToString("X8"), KLF_ACTIVATE));
    }

    // Выделенный текст окна через Ctrl+C; ничего не выделено (буфер не изменился) — пустая строка
    private static async Task<string> CopySelectionAsync(IntPtr target)
    {
        await ModifiersReleasedAsync();
        if (TextExpansionService.GetForegroundWindow() != target) SetForegroundWindow(target);
        uint before = GetClipboardSequenceNumber();
        TextExpansionService.PressCtrl(VK_C);
        for (int i = 0; i < 25 && GetClipboardSequenceNumber() == before; i++) await Task.Delay(20);
        return GetClipboardSequenceNumber() == before ? "" : ClipboardCopyService.ReadText();
    }

    // Ctrl/Shift/Alt/Win горячей клавиши ещё держат — окно получило бы не Ctrl+V, а другое сочетание (ждём до 2 с)
    private static async Task ModifiersReleasedAsync()
    {
        for (int i = 0; i < 100 && CurrentModifiers() != ModifierKeys.None; i++) await Task.Delay(20);
    }

    private static string? ExeName(IntPtr window)
    {
        TextExpansionService.GetWindowThreadProcessId(window, out var processId);
        try
        {
            return Process.GetProcessById((int)processId).ProcessName + ".exe";
        }
        catch (ArgumentException)
        {
            return null; // процесс уже завершился
        }
    }

    private void ChangeSettings(Action<Settings> change)
    {
        var settings = _settingsService.LoadSettings();
        change(settings);
        _settingsService.SaveSettings(settings);
    }

    private static void Log(string message)
    {
        try { SettingsService.AppendLog(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] DICTATION: {message}\n"); } catch { }
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadKeyboardLayout(string pwszKLID, uint flags);
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();
}
