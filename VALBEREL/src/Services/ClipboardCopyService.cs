using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace VALBEREL.Services;

/// <summary>
/// Копирование текста в буфер обмена с повторами: другая программа может ненадолго держать буфер открытым.
/// Чтение текста из буфера.
/// </summary>
public static class ClipboardCopyService
{
    private const int Attempts = 5;

    /// <summary>false — буфер так и остался занят (причина в логе).</summary>
    public static bool TryCopyText(string text)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (ExternalException ex)
            {
                if (attempt == Attempts)
                {
                    Log("не удалось скопировать: " + ex.Message);
                    return false;
                }
                Thread.Sleep(50 * attempt);
            }
        }
    }

    /// <summary>Текст из буфера обмена; нет текста или буфер занят другой программой — пустая строка.</summary>
    public static string ReadText()
    {
        try
        {
            return Clipboard.ContainsText() ? Clipboard.GetText() : "";
        }
        catch (ExternalException ex)
        {
            Log("не удалось прочитать: " + ex.Message);
            return "";
        }
    }

    private static void Log(string message) =>
        SettingsService.AppendLog(SettingsService.GetLogFilePath("VALBEREL_debug.log"),
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] CLIPBOARD: {message}\n");
}
