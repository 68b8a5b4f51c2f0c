using System.Net;
using System.Net.Sockets;
using System.Text;
using NAudio.Wave;
using VALBEREL.Models;
using VALBEREL.Server;
using VALBEREL.Services;
using Xunit;

namespace VALBEREL.Tests;

[Collection("server")]
public class TranscriptionServiceTests(ServerFixture server)
{
    private readonly TranscriptionService _service = new(new SettingsService(), AuthService.Instance);
    private static AuthService Auth => AuthService.Instance;

    private static byte[] Wav(double seconds)
    {
        var ms = new MemoryStream();
        var samples = new byte[(int)(32000 * seconds)];
        using (var writer = new WaveFileWriter(ms, new WaveFormat(16000, 16, 1))) writer.Write(samples, 0, samples.Length);
        return ms.ToArray();
    }

    private static string Heard(byte[] wav, string seconds) => $"Распознано: wav, {wav.Length} байт, {seconds} с";

    [Fact]
    public async Task DictationReturnsTranscriptAndRefreshesWeeklyWords()
    {
        var email = await server.SignInNewAccountAsync();
        byte[] one = Wav(1), half = Wav(0.5), two = Wav(2);

        var result = await _service.TranscribeAsync(one);
        Assert.Equal((true, Heard(one, "1.0")), (result.Success, result.Text));
        Assert.Equal(server.State.FindAccount(email)!.WeeklyWordsUsed, Auth.CurrentUser!.WeeklyWordsUsed);
        Assert.Equal("[en] " + Heard(half, "0.5"), (await _service.TranscribeAsync(half, "wav", null, "en")).Text);

        var joined = await _service.TranscribeChunksAsync([one, half, two]);
        Assert.Equal($"{Heard(one, "1.0")} {Heard(half, "0.5")} {Heard(two, "2.0")}", joined.Text);
    }

    [Fact]
    public async Task DictionaryAndSnippetsSyncedToTheAccountShowInTheNextDictation()
    {
        await server.SignInNewAccountAsync();
        var wav = Wav(1);
        DictionaryService.Instance.ReplaceAll([new DictionaryEntry { Word = "bytes", Pronunciation = "БАЙТ" }]);
        SnippetService.Instance.ReplaceAll([new Snippet { Trigger = "распознано", ExpandedText = "Heard" }]);
        await SyncService.Instance.PushDictionaryAsync();
        await SyncService.Instance.PushSnippetsAsync();
        Assert.Equal($"Heard: wav, {wav.Length} bytes, 1.0 с", (await _service.TranscribeAsync(wav)).Text);
    }

    [Fact]
    public async Task ExpiredTokenIsRefreshedAndRevokedSessionSignsOut()
    {
        await server.SignInNewAccountAsync();
        var wav = Wav(0.5);
        var first = Auth.GetAccessToken();
        server.State.ExpireAccessTokens(); // сервер отвечает 401 → refresh → повтор
        Assert.True((await _service.TranscribeAsync(wav)).Success);
        var second = Auth.GetAccessToken();
        Auth.AuthState.Token!.ExpiresAt = DateTime.UtcNow.AddSeconds(-1); // клиент сам видит истёкший токен
        Assert.True((await _service.TranscribeAsync(wav)).Success);
        Assert.Equal(3, new[] { first, second, Auth.GetAccessToken() }.Distinct().Count());

        Environment.SetEnvironmentVariable("VALBEREL_API_BASE_URL", "http://127.0.0.1:1");
        try { Assert.False(await Auth.RefreshTokenAsync()); }
        finally { Environment.SetEnvironmentVariable("VALBEREL_API_BASE_URL", server.Server.BaseUrl); }
        Assert.True(Auth.IsAuthenticated); // временный сбой: старый токен остаётся

        Auth.AuthState.Token!.RefreshToken = "revoked";
        server.State.ExpireAccessTokens();
        Assert.Equal("Сессия истекла. Пожалуйста, войдите снова.", (await _service.TranscribeAsync(wav)).Error);
        Assert.False(Auth.IsAuthenticated);
        Assert.Equal("Требуется авторизация для использования транскрипции", (await _service.TranscribeAsync(wav)).Error);
    }

    [Fact]
    public async Task TextEndpointsCommandModeAndWeeklyLimit()
    {
        var email = await server.SignInNewAccountAsync();
        var wav = Wav(0.5);
        Assert.Equal("Ну это хорошо", await _service.PostProcessTextAsync("Ну э это это хорошо", "neutral"));
        Assert.Equal("[English] Привет", await _service.TranslateArbitraryTextAsync("Привет", "English"));
        Assert.Equal("Выделенный текст — " + Heard(wav, "0.5"), (await _service.ProcessCommandAsync(wav, "wav", "Выделенный текст")).Text);

        server.State.FindAccount(email)!.WeeklyWordsUsed = ServerState.FreeWeeklyWords;
        Assert.Equal("Достигнут лимит слов на неделю. Обновите тариф для продолжения.", (await _service.TranscribeAsync(wav)).Error);

        server.State.ExpireAccessTokens(); // сервер отказывает — пост-обработка отдаёт сырой текст
        Assert.Equal("Ну э это хорошо", await _service.PostProcessTextAsync("Ну э это хорошо", "neutral"));
    }

    [Fact]
    public async Task LongTranscriptionOutlastsTheShortProxyProbe()
    {
        await server.SignInNewAccountAsync();
        var result = await ThroughUpstreamAsync(async (_, response) =>
        {
            await Task.Delay(TimeSpan.FromSeconds(16)); // дольше пробы прокси (15 с), короче таймаута клиента (60 с)
            await ReplyAsync(response, 200, "application/json", """{"success":true,"text":"Долгая запись"}""");
        }, () => _service.TranscribeAsync(Wav(1)));
        Assert.Equal((true, "Долгая запись"), (result.Success, result.Text));
    }

    [Fact]
    public async Task CommandModeRetriesAGatewayErrorWithHtmlBody()
    {
        await server.SignInNewAccountAsync();
        var result = await ThroughUpstreamAsync((n, response) => n == 1
                ? ReplyAsync(response, 502, "text/html", "<html><body>502 Bad Gateway</body></html>")
                : ReplyAsync(response, 200, "application/json", """{"success":true,"text":"Готово"}"""),
            () => _service.ProcessCommandAsync(Wav(0.5), "wav", "Текст"));
        Assert.Equal((true, "Готово"), (result.Success, result.Text));
    }

    /// <summary>Вместо стенда — сервер, который на запрос номер n (с 1) отвечает answer.</summary>
    private async Task<T> ThroughUpstreamAsync<T>(Func<int, HttpListenerResponse, Task> answer, Func<Task<T>> call)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}";
        free.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        var requests = 0;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var n = Interlocked.Increment(ref requests);
                _ = Task.Run(() => answer(n, context.Response));
            }
        });
        Environment.SetEnvironmentVariable("VALBEREL_API_BASE_URL", url);
        try { return await call(); }
        finally { Environment.SetEnvironmentVariable("VALBEREL_API_BASE_URL", server.Server.BaseUrl); }
    }

    private static async Task ReplyAsync(HttpListenerResponse response, int status, string contentType, string body)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
        response.Close();
    }
}
