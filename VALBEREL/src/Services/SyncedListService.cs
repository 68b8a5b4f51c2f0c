using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace VALBEREL.Services;

/// <summary>
/// Список в JSON-файле под %LOCALAPPDATA%\Valberel\ (словарь, сниппеты). Каждое локальное изменение сохраняется
/// и уходит на сервер через SyncService; ReplaceAll (данные с сервера) обратно не отправляет.
/// </summary>
public abstract class SyncedListService<T>
{
    private readonly object _lock = new();
    private readonly string _path;
    private readonly Func<Task> _push;
    private List<T> _items;
    private Task _pushing = Task.CompletedTask;

    protected SyncedListService(string fileName, Func<Task> push)
    {
        _path = Path.Combine(SettingsService.DataFolder, fileName);
        _push = push;
        _items = SettingsService.ReadJson<List<T>>(_path) ?? new List<T>();
    }

    protected List<T> Snapshot()
    {
        lock (_lock) return _items.ToList();
    }

    /// <summary>Заменяет список данными с сервера; обратно не отправляет.</summary>
    public void ReplaceAll(List<T> items)
    {
        lock (_lock)
        {
            _items = items;
            SettingsService.WriteJson(_path, _items);
        }
    }

    protected void Change(Action<List<T>> change)
    {
        lock (_lock)
        {
            change(_items);
            SettingsService.WriteJson(_path, _items);
            // Отправки идут по очереди, последняя несёт последнее состояние
            _pushing = _pushing.ContinueWith(_ => _push(), TaskScheduler.Default).Unwrap();
        }
    }
}
