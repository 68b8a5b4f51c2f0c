namespace VALBEREL.Models;

// Имена совпадают с тегами XAML и (в нижнем регистре) с названиями стилей на сервере.
public enum ToneStyle
{
    None,
    Neutral,
    Readable,
    Concise,
    Summary,
    Theses,
    Formal,
    Casual,
    Cultured
}

// Синхронизируется числом: None = 0, Partial = 1, Full = 2.
public enum DuckingMode
{
    None,
    Partial,
    Full
}

public enum TranscriptionProvider
{
    GroqOpenAI,
    GroqCerebras,
    GroqOnly,
    OpenAIWhisper,
    OpenAIWhisperFull,
    Deepgram
}

// Сборка текста из фрагментов: по порядку или с перекрытием («ускоренная сборка»).
public enum ChunkAssemblyMode
{
    Chrono,
    Overlap
}

// Способ вставки текста (синхронизируется числом).
public enum TextInsertMethod
{
    Paste,
    Typing
}

public enum AppTheme
{
    Dark,
    Light
}
