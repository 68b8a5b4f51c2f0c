using System;
using System.Collections.Generic;
using System.Linq;
using VALBEREL.Models;

namespace VALBEREL.Services;

/// <summary>Пользовательский словарь в %LOCALAPPDATA%\Valberel\dictionary.json, синхронизируется с сервером.</summary>
public class DictionaryService : SyncedListService<DictionaryEntry>
{
    public static DictionaryService Instance { get; } = new();

    internal DictionaryService() : base("dictionary.json", () => SyncService.Instance.PushDictionaryAsync()) { }

    public IEnumerable<DictionaryEntry> Entries => Snapshot();

    /// <summary>Слова, в написании или произношении которых есть query (без учёта регистра); пустой запрос — все.</summary>
    public List<DictionaryEntry> SearchEntries(string query)
    {
        query = query.Trim();
        return Snapshot().Where(e => query.Length == 0 ||
                                     e.Word.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                     e.Pronunciation.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public void AddEntry(string word, string pronunciation, string category) =>
        Change(list => list.Add(new DictionaryEntry { Word = word, Pronunciation = pronunciation, Category = category }));

    public void UpdateEntry(string id, string word, string pronunciation, string category) =>
        Change(list =>
        {
            var entry = list.FirstOrDefault(e => e.Id == id);
            if (entry != null) (entry.Word, entry.Pronunciation, entry.Category) = (word, pronunciation, category);
        });

    public void DeleteEntry(string id) => Change(list => list.RemoveAll(e => e.Id == id));
}
