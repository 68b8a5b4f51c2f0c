using System;
using System.Collections.Generic;
using System.Linq;
using VALBEREL.Models;

namespace VALBEREL.Services;

/// <summary>Голосовые сниппеты в %LOCALAPPDATA%\Valberel\snippets.json, синхронизируются с сервером.</summary>
public class SnippetService : SyncedListService<Snippet>
{
    public static SnippetService Instance { get; } = new();

    internal SnippetService() : base("snippets.json", () => SyncService.Instance.PushSnippetsAsync()) { }

    public IEnumerable<Snippet> Snippets => Snapshot();

    /// <summary>Сниппеты, в триггере, тексте или описании которых есть query (без учёта регистра); пустой запрос — все.</summary>
    public List<Snippet> SearchSnippets(string query)
    {
        query = query.Trim();
        return Snapshot().Where(s => query.Length == 0 ||
                                     s.Trigger.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                     s.ExpandedText.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                     (s.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
    }

    public void AddSnippet(string trigger, string expandedText, string? description) =>
        Change(list => list.Add(new Snippet { Trigger = trigger, ExpandedText = expandedText, Description = description }));

    public void UpdateSnippet(string id, string trigger, string expandedText, string? description) =>
        Change(list =>
        {
            var snippet = list.FirstOrDefault(s => s.Id == id);
            if (snippet != null) (snippet.Trigger, snippet.ExpandedText, snippet.Description) = (trigger, expandedText, description);
        });

    public void DeleteSnippet(string id) => Change(list => list.RemoveAll(s => s.Id == id));
}
