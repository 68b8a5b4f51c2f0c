// Стенд сервера VALBEREL: манифест обновления и загрузка zip — из пакета, данного при запуске (или State.Update);
// без пакета манифест предлагает версию 0.0.0, то есть ничего новее.
namespace VALBEREL.Server;

internal static class UpdateEndpoints
{
    public static void Map(WebApplication app, ServerState s)
    {
        app.MapGet("/updates/app/manifest.json", (HttpRequest req) => s.Update is { } u
            ? Results.Json(new
            {
                version = u.Version, download_url = StandInServer.BaseOf(req) + "/updates/app/app.zip",
                file_size = u.Zip.LongLength, sha256 = u.Sha256, release_notes = u.ReleaseNotes,
            })
            : Results.Json(new { version = "0.0.0" }));

        app.MapGet("/updates/app/app.zip", () => s.Update is { } u ? Results.Bytes(u.Zip, "application/zip", "app.zip") : Results.NotFound());
    }
}
