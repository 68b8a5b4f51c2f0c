// Стенд (stand-in) собственного сервера VALBEREL — НЕ настоящий сервер: минимальное ASP.NET Core-приложение
// с состоянием в памяти (ServerState). Тесты поднимают его в своём процессе (StandInServer.StartAsync) на
// 127.0.0.1 со свободным портом; Program.cs запускает то же приложение из командной строки.
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;

namespace VALBEREL.Server;

public sealed class StandInOptions
{
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(15);
    public string? UpdateZipPath { get; set; }
    public string? UpdateVersion { get; set; }
    public string? UpdateReleaseNotes { get; set; }
    public int MaxFileSizeMb { get; set; } = 25;
}

public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string BaseUrl { get; }
    public ServerState State { get; }

    private StandInServer(WebApplication app, ServerState state, string baseUrl)
    {
        _app = app;
        State = state;
        BaseUrl = baseUrl;
    }

    public static async Task<StandInServer> StartAsync(StandInOptions? options = null)
    {
        var app = Build([], options ?? new StandInOptions(), out var state, quiet: true);
        app.Urls.Add("http://127.0.0.1:0");
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new StandInServer(app, state, address.TrimEnd('/'));
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    internal static WebApplication Build(string[] args, StandInOptions options, out ServerState state, bool quiet = false)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(StandInServer).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        if (quiet) builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Большие загрузки (base64-аудио, файлы) доходят до обработчика, чтобы отказ пришёл с сообщением.
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        builder.Services.Configure<FormOptions>(f => f.MultipartBodyLengthLimit = long.MaxValue);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
        });

        var app = builder.Build();
        var s = state = new ServerState(options);
        s.MailSent = m => app.Logger.LogInformation("Письмо для {To}: {Subject}\n{Body}", m.To, m.Subject, m.Body);

        app.MapGet("/health", () => Results.Json(new { status = "ok" }));
        app.MapPost("/errors/report", (ErrorReport report) =>
        {
            lock (s.Sync) s.Reports.Add(report);
            return Results.Json(new { success = true });
        });
        AuthEndpoints.Map(app, s);
        DictationEndpoints.Map(app, s);
        SyncEndpoints.Map(app, s);
        FileEndpoints.Map(app, s);
        UpdateEndpoints.Map(app, s);
        return app;
    }

    /// <summary>Ошибка в общем виде сервера: {"detail":{"error":код,"message":текст}}.</summary>
    internal static IResult Error(int status, string code, string message, string? email = null)
    {
        var detail = new Dictionary<string, string> { ["error"] = code, ["message"] = message };
        if (email != null) detail["email"] = email;
        return Results.Json(new { detail }, statusCode: status);
    }

    internal static IResult Unauthorized() => Error(401, "unauthorized", "Требуется авторизация");

    /// <summary>Адрес сервера, как его видит клиент (для ссылок в письмах и адреса загрузки обновления).</summary>
    internal static string BaseOf(HttpRequest req) => $"{req.Scheme}://{req.Host}";
}
