using System;

namespace VALBEREL.Models;

/// <summary>
/// Голосовой сниппет: произнесённый Trigger заменяется на ExpandedText.
/// </summary>
public class Snippet
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Trigger { get; set; } = "";
    public string ExpandedText { get; set; } = "";
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? LastUsedAt { get; set; }
}
