/*
 * A named prompt with two option flags; ToString returns only Name, so string conversions show the
 * name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VALBEREL.Models;

public class SavedPrompt
{
    public string Name { get; set; } = "";
    public string Prompt { get; set; } = "";
    public bool SameLanguage { get; set; } = true;
    public bool DontChangeMeaning { get; set; }

    public override string ToString() => Name;
}
