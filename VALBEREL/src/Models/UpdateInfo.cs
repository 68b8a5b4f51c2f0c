using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace VALBEREL.Models;

/// <summary>
/// Манифест обновления (manifest.json, snake_case).
/// </summary>
public class UpdateInfo
{
    [JsonProperty("version")]
    public string Version { get; set; } = "";

    [JsonProperty("download_url")]
    public string? DownloadUrl { get; set; }

    [JsonProperty("download_urls")]
    public List<string>? DownloadUrls { get; set; }

    [JsonProperty("file_size")]
    public long FileSize { get; set; }

    [JsonProperty("sha256")]
    public string? Sha256 { get; set; }

    [JsonProperty("release_notes")]
    public string? ReleaseNotes { get; set; }

    [JsonIgnore]
    public string FormattedFileSize => FileSize >= 1024 * 1024
        ? $"{FileSize / (1024.0 * 1024.0):F1} МБ"
        : $"{FileSize / 1024.0:F0} КБ";

    // "1.2.3" или "v1.2.3" → Version; null, если строка не версия
    public Version? GetParsedVersion() =>
        System.Version.TryParse(Version.Trim().TrimStart('v', 'V'), out var v) ? v : null;
}

public enum UpdateState
{
    None,
    Checking,
    Available,
    UpToDate,
    Downloading,
    ReadyToInstall,
    Installing,
    Error
}
