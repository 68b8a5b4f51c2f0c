using System;
using System.Windows;
using VALBEREL.Models;

namespace VALBEREL.Services;

/// <summary>
/// Тема оформления: словарь Themes/Dark.xaml или Themes/Light.xaml первым в ресурсах приложения (App.xaml),
/// выбор хранится в Settings.Theme.
/// </summary>
public class ThemeService
{
    public static ThemeService Instance { get; } = new();

    private readonly SettingsService _settingsService = new();

    public AppTheme CurrentTheme { get; private set; } = AppTheme.Dark;

    /// <summary>Словарь темы заменён: окна, которые берут кисти через FindResource, перестраивают их.</summary>
    public event Action<object, AppTheme>? ThemeChanged;

    public void ToggleTheme()
    {
        ApplyTheme(CurrentTheme == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);
        var settings = _settingsService.LoadSettings();
        settings.Theme = CurrentTheme.ToString();
        _settingsService.SaveSettings(settings);
        _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
    }

    /// <summary>Подключает словарь темы (при запуске и после синхронизации — сохранённую тему).</summary>
    public void ApplyTheme(AppTheme theme)
    {
        Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/src/Themes/{theme}.xaml")
        };
        CurrentTheme = theme;
        ThemeChanged?.Invoke(this, theme);
    }
}
