using System;
using System.Collections.Generic;

namespace VALBEREL.Models;

/// <summary>
/// Слово словаря: то, что слышится (Pronunciation), заменяется на Word.
/// </summary>
public class DictionaryEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Word { get; set; } = "";
    public string Pronunciation { get; set; } = "";
    public string Category { get; set; } = "General";
}

public static class DictionaryCategory
{
    public static IEnumerable<string> DefaultCategories { get; } = new[] { "General", "Names", "Terms", "Abbreviations" };
}
