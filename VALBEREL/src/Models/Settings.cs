using System.Collections.Generic;

namespace VALBEREL.Models;

/// <summary>
/// Настройки приложения (settings.json в %LOCALAPPDATA%\Valberel\). Горячие клавиши — в Settings.Hotkeys.cs (типы WPF).
/// Все коллекции создаются сразу и после загрузки не бывают null.
/// </summary>
public partial class Settings
{
    // Общие
    public bool AutoStart { get; set; }
    public bool ShowOverlay { get; set; } = true;
    public bool HideOverlayWhenIdle { get; set; }
    public string OverlayDockEdge { get; set; } = "bottom"; // край экрана мини-бара записи
    public double? OverlayAnchorX { get; set; }             // место, куда мини-бар перетащили (null — у края по умолчанию)
    public double? OverlayAnchorY { get; set; }
    public int OverlayDuration { get; set; } = 1500;
    public bool PlaySoundOnStart { get; set; } = true;
    public bool PlaySoundOnStop { get; set; } = true;
    public int SoundVolume { get; set; } = 50;
    public bool SendErrorReports { get; set; } = true;
    public string Theme { get; set; } = "Dark";
    public string? InterfaceLanguage { get; set; } // null — ещё не выбран (первый запуск)

    // Распознавание
    public string RecognitionLanguage { get; set; } = "Russian";
    public string TranslateLanguage { get; set; } = "en";
    public TranscriptionProvider Provider { get; set; } = TranscriptionProvider.OpenAIWhisper;
    public ToneStyle ToneStyle { get; set; } = ToneStyle.Neutral;
    public bool ReplaceProfanity { get; set; }
    public int TranscriptionRetryCount { get; set; } = 1;
    public bool UseStreamingChunks { get; set; } = true;
    public bool EnableRealtimeStreaming { get; set; }
    public ChunkAssemblyMode ChunkAssemblyMode { get; set; } = ChunkAssemblyMode.Chrono;
    public TextInsertMethod InsertMethod { get; set; }
    public bool AutoSwitchLayoutAfterTranscription { get; set; }
    public bool EnableTextExpansion { get; set; } = true;

    // Звук и микрофон
    public string SelectedMicrophone { get; set; } = "";
    public string AudioQuality { get; set; } = "standard"; // economy / standard / best
    public bool AudioQualityUserSelected { get; set; }
    public DuckingMode AudioDuckingMode { get; set; } = DuckingMode.Partial;
    public int DuckingLevel { get; set; } = 75;

    // Стили по приложениям: имя exe в нижнем регистре → стиль
    public bool PerAppStylesEnabled { get; set; }
    public Dictionary<string, ToneStyle> PerAppStyles { get; set; } = new();

    // Окно пост-обработки
    public double PostProcessWindowWidth { get; set; }
    public double PostProcessWindowHeight { get; set; }
    public List<SavedPrompt> SavedPrompts { get; set; } = new();
    public List<string> PostProcessTabOrder { get; set; } = new();
    public List<string> HiddenBuiltinTones { get; set; } = new();
    public Dictionary<string, string> BuiltinToneExtraRules { get; set; } = new();
    public Dictionary<string, string> BuiltinToneOverrides { get; set; } = new();
    public Dictionary<string, string> BuiltinTonePromptTranslationCache { get; set; } = new();
}
