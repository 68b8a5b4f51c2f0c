using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VALBEREL.Services;

/// <summary>
/// Отчёты об ошибках на сервер: POST {base}/errors/report. Report не блокирует и не бросает —
/// отправка идёт в фоне. Выключается настройкой SendErrorReports (SetEnabled).
/// </summary>
public static class ErrorReportService
{
    private static readonly string LogFilePath = SettingsService.GetLogFilePath("VALBEREL_debug.log");
    private static readonly string AppVersion = typeof(ErrorReportService).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static volatile bool _enabled = true; // App задаёт из Settings.SendErrorReports при запуске

    public static void SetEnabled(bool enabled) => _enabled = enabled;

    public static void Report(string category, string code, string message, Dictionary<string, object?> context)
    {
        if (!_enabled) return;
        try
        {
            var json = JsonConvert.SerializeObject(new
            {
                category,
                code,
                message,
                context,
                app_version = AppVersion,
                platform = "windows"
            });
            _ = Task.Run(() => SendAsync(code, json));
        }
        catch (Exception ex)
        {
            Log($"Report {category}/{code} не отправлен: {ex.Message}");
        }
    }

    private static async Task SendAsync(string code, string json)
    {
        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await HttpClient.PostAsync(TranscriptionService.ApiBaseUrl + "/errors/report", content);
            Log($"Report {code}: {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            Log($"Report {code} не отправлен: {ex.Message}");
        }
    }

    private static void Log(string message)
    {
        try { SettingsService.AppendLog(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ERROR_REPORT: {message}\n"); } catch { }
    }
}
