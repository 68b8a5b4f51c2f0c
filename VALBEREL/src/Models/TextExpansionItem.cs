using System;
using System.Linq;
using Newtonsoft.Json;

namespace VALBEREL.Models;

/// <summary>
/// Клавиатурная подстановка: набранный Trigger заменяется на текст.
/// ExpandedText — общий текст, ExpandedTextWindows — отдельный текст для Windows ("" — нет).
/// </summary>
public class TextExpansionItem
{
    private const string EnglishKeys = "`qwertyuiop[]asdfghjkl;'zxcvbnm,.~QWERTYUIOP{}ASDFGHJKL:\"ZXCVBNM<>";
    private const string RussianKeys = "ёйцукенгшщзхъфывапролджэячсмитьбюЁЙЦУКЕНГШЩЗХЪФЫВАПРОЛДЖЭЯЧСМИТЬБЮ";

    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Trigger { get; set; } = "";
    public string ExpandedText { get; set; } = "";
    public string? ExpandedTextWindows { get; set; }
    public string? Description { get; set; }
    public bool MatchBothLayouts { get; set; }
    public bool IsEnabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? LastUsedAt { get; set; }
    public int UsageCount { get; set; }

    // Триггер, набранный в другой раскладке (ЙЦУКЕН ↔ QWERTY)
    [JsonIgnore]
    public string? AlternateTrigger => MatchBothLayouts ? GetAlternateLayout(Trigger) : null;

    /// <summary>
    /// Переводит текст между русской (ЙЦУКЕН) и английской (QWERTY) раскладками по клавишам.
    /// Символы вне раскладок остаются как есть.
    /// </summary>
    public static string GetAlternateLayout(string text)
    {
        return new string(text.Select(c =>
        {
            int i = EnglishKeys.IndexOf(c);
            if (i >= 0) return RussianKeys[i];
            i = RussianKeys.IndexOf(c);
            return i >= 0 ? EnglishKeys[i] : c;
        }).ToArray());
    }
}

// Что пришло с клавиатуры для TextExpansionInputState.Process
public enum TextExpansionInputAction
{
    Character,
    Backspace,
    Reset,
    Ignore
}
