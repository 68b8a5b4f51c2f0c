// Стенд сервера VALBEREL: транскрибация присланных файлов. Задание проходит queued → processing → done само,
// по прошедшему времени; его текст — тот же вычисленный «транскрипт», что и при диктовке.
namespace VALBEREL.Server;

internal static class FileEndpoints
{
    public static void Map(WebApplication app, ServerState s)
    {
        app.MapGet("/transcribe-file/limits", (HttpRequest req) =>
        {
            var a = s.Authorize(req);
            if (a == null) return StandInServer.Unauthorized();
            lock (s.Sync)
            {
                var used = MinutesUsedToday(s, a);
                return Results.Json(new
                {
                    feature_enabled = true, daily_minutes_limit = a.DailyFileMinutesLimit, daily_minutes_used = used,
                    daily_minutes_remaining = Math.Max(0, a.DailyFileMinutesLimit - used),
                    max_file_size_mb = s.MaxFileSizeMb, service_available = true,
                });
            }
        });

        app.MapPost("/transcribe-file", async (HttpRequest req) =>
        {
            var a = s.Authorize(req);
            if (a == null) return StandInServer.Unauthorized();
            var file = req.HasFormContentType ? (await req.ReadFormAsync()).Files["file"] : null;
            if (file == null || file.Length == 0) return StandInServer.Error(400, "no_file", "Файл не получен");
            if (file.Length > s.MaxFileSizeMb * 1024L * 1024)
                return StandInServer.Error(413, "file_too_large", $"Файл больше {s.MaxFileSizeMb} МБ");

            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var data = buffer.ToArray();
            // Имя может не отражать формат (видео приходит как Ogg Opus под исходным именем): формат — по содержимому.
            var text = DictationEndpoints.Describe(data, Path.GetExtension(file.FileName).TrimStart('.'));
            var seconds = (int)Math.Round(DictationEndpoints.Duration(data) ?? 0);
            lock (s.Sync)
            {
                var minutes = (seconds + 59) / 60;
                if (a.DailyFileMinutesLimit > 0 && MinutesUsedToday(s, a) + minutes > a.DailyFileMinutesLimit)
                    return StandInServer.Error(429, "daily_limit", "Дневной лимит минут транскрибации файлов исчерпан");
                var job = new FileJob
                {
                    Id = ServerState.NewToken()[..12], AccountId = a.Id, Filename = file.FileName,
                    DurationSeconds = seconds, Text = text, CreatedAt = DateTime.UtcNow,
                };
                s.Jobs.Add(job);
                return Results.Json(job.ToJson(DateTime.UtcNow));
            }
        });

        app.MapGet("/transcribe-file/list", (HttpRequest req) =>
        {
            var a = s.Authorize(req);
            if (a == null) return StandInServer.Unauthorized();
            var now = DateTime.UtcNow;
            lock (s.Sync)
                return Results.Json(new { jobs = s.Jobs.Where(j => j.AccountId == a.Id).Reverse().Select(j => j.ToJson(now)).ToList() });
        });

        app.MapGet("/transcribe-file/{id}", (string id, HttpRequest req) =>
        {
            var a = s.Authorize(req);
            if (a == null) return StandInServer.Unauthorized();
            lock (s.Sync)
                return s.Jobs.FirstOrDefault(j => j.Id == id && j.AccountId == a.Id) is { } job
                    ? Results.Json(job.ToJson(DateTime.UtcNow))
                    : StandInServer.Error(404, "not_found", "Задание не найдено");
        });
    }

    private static int MinutesUsedToday(ServerState s, Account a) =>
        (s.Jobs.Where(j => j.AccountId == a.Id && j.CreatedAt.Date == DateTime.UtcNow.Date).Sum(j => j.DurationSeconds) + 59) / 60;
}
