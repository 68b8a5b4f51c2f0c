using System;
using System.Globalization;
using System.Windows;
using VALBEREL.Models;

namespace VALBEREL.Services;

/// <summary>
/// Язык интерфейса: словарь Localization/Strings.&lt;код&gt;.xaml вторым в ресурсах приложения (App.xaml),
/// выбор хранится в Settings.InterfaceLanguage.
/// </summary>
public class LocalizationService
{
    public static LocalizationService Instance { get; } = new();

    private readonly SettingsService _settingsService = new();

    public CultureInfo CurrentLanguage { get; private set; } = new("ru");

    /// <summary>Двухбуквенный код языка ("ru", "en", …) — тот же, что в тегах списка языков и в настройках.</summary>
    public static string GetLanguageCode(CultureInfo language) => language.TwoLetterISOLanguageName;

    public void SetLanguageByCode(string code)
    {
        // Словари есть только для языков интерфейса из окна выбора языка (код мог прийти и с сервера)
        if (!BuiltinTonePromptDefaults.InterfaceLanguageNames.ContainsKey(code))
        {
            SettingsService.AppendLog(SettingsService.GetLogFilePath("VALBEREL_debug.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] LOCALIZATION: нет словаря для языка '{code}'\n");
            return;
        }

        Application.Current.Resources.MergedDictionaries[1] = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/src/Localization/Strings.{code}.xaml")
        };
        CurrentLanguage = new CultureInfo(code);

        var settings = _settingsService.LoadSettings();
        if (settings.InterfaceLanguage == code) return;
        settings.InterfaceLanguage = code;
        _settingsService.SaveSettings(settings);
        _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
    }
}
