using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VALBEREL.Models;

namespace VALBEREL.Services;

/// <summary>Что набрать вместо триггера: стереть Backspaces символов, набрать Text, вернуть каретку на CaretLeft влево ({cursor}).</summary>
internal readonly record struct TextExpansionTyping(int Backspaces, string Text, int CaretLeft);

/// <summary>
/// Клавиатурные подстановки: список в %LOCALAPPDATA%\Valberel\text_expansions.json, включение — Settings.EnableTextExpansion.
/// Локальные изменения уходят на сервер через SyncService. Хук клавиатуры Windows — в TextExpansionService.Hook.cs
/// (только в приложении); здесь — то, что собирается и в тестах.
/// </summary>
public partial class TextExpansionService
{
    private readonly object _lock = new();
    private Task _push = Task.CompletedTask;
    private readonly SettingsService _settingsService;
    private Store _store;

    private static string FilePath => Path.Combine(SettingsService.DataFolder, "text_expansions.json");

    public TextExpansionService(SettingsService settingsService)
    {
        _settingsService = settingsService;
        _store = SettingsService.ReadJson<Store>(FilePath) ?? new Store();
    }

    /// <summary>Подстановки включены (Settings.EnableTextExpansion); изменение ставит или снимает хук и уходит на сервер.</summary>
    public bool IsEnabled
    {
        get => _settingsService.LoadSettings().EnableTextExpansion;
        set
        {
            var settings = _settingsService.LoadSettings();
            settings.EnableTextExpansion = value;
            _settingsService.SaveSettings(settings);
            OnEnabledChanged();
            _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
        }
    }

    /// <summary>Сервер точно знает поле expanded_text_windows (после первого получения с него).</summary>
    public bool WindowsTextFieldKnown
    {
        get { lock (_lock) return _store.WindowsTextFieldKnown; }
    }

    public IReadOnlyList<TextExpansionItem> Items
    {
        get { lock (_lock) return _store.Items.ToList(); }
    }

    public TextExpansionItem? GetItem(string id)
    {
        lock (_lock) return _store.Items.FirstOrDefault(i => i.Id == id);
    }

    public void AddItem(TextExpansionItem item) => Change(items => items.Add(item));

    /// <summary>Заменяет запись с тем же Id.</summary>
    public void UpdateItem(TextExpansionItem item) =>
        Change(items =>
        {
            int index = items.FindIndex(i => i.Id == item.Id);
            if (index >= 0) items[index] = item;
        });

    public void DeleteItem(string id) => Change(items => items.RemoveAll(i => i.Id == id));

    /// <summary>Заменяет список данными с сервера (обратно не отправляет); Id и статистика использования остаются от записи с тем же триггером.</summary>
    public void ReplaceAllFromSync(List<TextExpansionItem> items)
    {
        lock (_lock)
        {
            foreach (var item in items)
            {
                var local = _store.Items.FirstOrDefault(i => i.Trigger == item.Trigger);
                if (local == null) continue;
                (item.Id, item.CreatedAt, item.LastUsedAt, item.UsageCount) = (local.Id, local.CreatedAt, local.LastUsedAt, local.UsageCount);
            }
            _store.Items = items;
            SettingsService.WriteJson(FilePath, _store);
        }
    }

    public void MarkWindowsTextFieldKnown()
    {
        lock (_lock)
        {
            _store.WindowsTextFieldKnown = true;
            SettingsService.WriteJson(FilePath, _store);
        }
    }

    /// <summary>
    /// Текст для набора по совпавшему триггеру: текст для Windows, если задан, иначе общий; плейсхолдеры заполнены
    /// ({clipboard} — readClipboard, читается только при нужде), {cursor} — где останется каретка.
    /// </summary>
    internal static TextExpansionTyping Expand(TextExpansionMatch match, DateTime now, Func<string> readClipboard)
    {
        var item = match.Item;
        var text = string.IsNullOrEmpty(item.ExpandedTextWindows) ? item.ExpandedText : item.ExpandedTextWindows;
        var clipboard = text.Contains("{clipboard}") ? readClipboard().Replace("\r\n", "\n") : "";
        string Fill(string s) => s
            .Replace("{datetime}", now.ToString("g")).Replace("{date}", now.ToString("d")).Replace("{time}", now.ToString("t"))
            .Replace("{year}", now.ToString("yyyy")).Replace("{month}", now.ToString("MM")).Replace("{day}", now.ToString("dd"))
            .Replace("{weekday}", now.ToString("dddd")).Replace("{hour}", now.ToString("HH")).Replace("{minute}", now.ToString("mm"))
            .Replace("{clipboard}", clipboard);

        var parts = text.Replace("\r\n", "\n").Split("{cursor}", 2);
        var before = Fill(parts[0]);
        var after = parts.Length > 1 ? Fill(parts[1].Replace("{cursor}", "")) : "";
        return new TextExpansionTyping(match.TriggerLength, before + after, new StringInfo(after).LengthInTextElements);
    }

    /// <summary>Засчитывает срабатывание (на сервер не уходит).</summary>
    private void CountUse(TextExpansionItem item)
    {
        lock (_lock)
        {
            item.UsageCount++;
            item.LastUsedAt = DateTime.Now;
            SettingsService.WriteJson(FilePath, _store);
        }
    }

    partial void OnEnabledChanged();

    private void Change(Action<List<TextExpansionItem>> change)
    {
        lock (_lock)
        {
            change(_store.Items);
            SettingsService.WriteJson(FilePath, _store);
            // Отправки идут по очереди, последняя несёт последнее состояние
            _push = _push.ContinueWith(_ => SyncService.Instance.PushTextExpansionsAsync(), TaskScheduler.Default).Unwrap();
        }
    }

    // Содержимое text_expansions.json
    private class Store
    {
        public bool WindowsTextFieldKnown { get; set; }
        public List<TextExpansionItem> Items { get; set; } = new();
    }
}
