namespace VALBEREL.Models;

public class TranscriptionResult
{
    public bool Success { get; set; }
    public string? Text { get; set; }
    public string? Error { get; set; }

    // Ошибка временная (таймаут, сеть, 5xx/408) — запрос можно повторить
    internal bool IsRetryable;
}
