using System;

namespace VALBEREL.Models;

/// <summary>
/// Неудачная транскрипция в очереди повторов; запись лежит в папке RetryQueue под AudioFileName.
/// </summary>
public class RetryQueueItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string AudioFileName { get; set; } = "";
    public string AudioFormat { get; set; } = "wav";
    public double DurationSeconds { get; set; }
    public int AttemptCount { get; set; }
    public string? LastError { get; set; }
}
