// Стенд сервера VALBEREL: синхронизация настроек, словаря, сниппетов и текстовых подстановок по аккаунту.
// Хранит то, что прислал PUT, и отдаёт в тех формах, что читает SyncService.
using System.Text.Json.Nodes;

namespace VALBEREL.Server;

internal record EntriesBody(List<JsonObject?>? Entries);

internal static class SyncEndpoints
{
    // Запись в форме ответа GET; old — прежняя запись с тем же trigger (для подстановок).
    private static readonly Dictionary<string, Func<JsonObject, JsonObject?, JsonObject>> Shapes = new()
    {
        ["dictionary"] = (e, _) => new()
        {
            ["trigger"] = Str(e, "trigger") ?? "", ["replacement"] = Str(e, "replacement") ?? "", ["category"] = Str(e, "category"),
        },
        ["snippets"] = (e, _) => new()
        {
            ["trigger"] = Str(e, "trigger") ?? "", ["expanded_text"] = Str(e, "expanded_text") ?? "", ["description"] = Str(e, "description"),
        },
        // expanded_text_windows: null в PUT — «сервер оставляет своё значение».
        ["text-expansions"] = (e, old) => new()
        {
            ["trigger"] = Str(e, "trigger") ?? "", ["expanded_text"] = Str(e, "expanded_text") ?? "",
            ["expanded_text_windows"] = Str(e, "expanded_text_windows") ?? Str(old, "expanded_text_windows") ?? "",
            ["description"] = Str(e, "description"),
            ["match_both_layouts"] = Bool(e, "match_both_layouts"), ["is_enabled"] = Bool(e, "is_enabled"),
        },
    };

    public static void Map(WebApplication app, ServerState s)
    {
        // PUT — плоский объект настроек; GET — {"settings": {...} | null, "updated_at": ...}.
        app.MapPut("/sync/settings", (JsonObject body, HttpRequest req) => WithAccount(s, req, a =>
        {
            (a.Settings, a.SettingsUpdatedAt) = (body, DateTime.UtcNow);
            return new JsonObject { ["success"] = true };
        }));
        app.MapGet("/sync/settings", (HttpRequest req) => WithAccount(s, req, a =>
            new JsonObject { ["settings"] = a.Settings?.DeepClone(), ["updated_at"] = a.SettingsUpdatedAt }));

        foreach (var (kind, shape) in Shapes)
        {
            app.MapPut("/sync/" + kind, (EntriesBody body, HttpRequest req) => WithAccount(s, req, a =>
            {
                var old = a.Synced.GetValueOrDefault(kind) ?? [];
                var entries = (body.Entries ?? []).OfType<JsonObject>()
                    .Select(e => shape(e, old.OfType<JsonObject>().FirstOrDefault(o => Str(o, "trigger") == Str(e, "trigger"))));
                a.Synced[kind] = new JsonArray(entries.ToArray<JsonNode?>());
                return new JsonObject { ["success"] = true };
            }));
            app.MapGet("/sync/" + kind, (HttpRequest req) => WithAccount(s, req, a =>
                new JsonObject { ["entries"] = a.Synced.GetValueOrDefault(kind)?.DeepClone() ?? new JsonArray() }));
        }
    }

    private static IResult WithAccount(ServerState s, HttpRequest req, Func<Account, JsonObject> action)
    {
        var a = s.Authorize(req);
        if (a == null) return StandInServer.Unauthorized();
        lock (s.Sync) return Results.Json(action(a));
    }

    private static string? Str(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<string>(out var str) ? str : null;

    private static bool Bool(JsonObject o, string key) =>
        o[key] is not JsonValue v || !v.TryGetValue<bool>(out var b) || b;
}
