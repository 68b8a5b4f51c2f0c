/*
 * Sends recorded audio and text to a remote speech server over HTTP and turns its JSON replies
 * into TranscriptionResult values or plain strings. Each call first gets a bearer token through
 * GetAccessTokenAsync, then builds a JSON body and sends it through SendWithProxyFallbackAsync.
 * That method tries the system-proxy client under a short probe deadline; on a loopback-proxy
 * failure it switches every later request of this instance to a direct client. The audio methods
 * wrap a single-attempt method in a retry loop that repeats only results marked IsRetryable, and
 * multi-chunk audio is sent concurrently and joined in order. Progress and failures go to a debug
 * log, and successful audio replies push weekly word counts to AuthService.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALBEREL.Models;

namespace VALBEREL.Services;

/// <summary>
/// Each instance owns its two HttpClients and the bypass flag, so connection pools and the proxy
/// decision last as long as the instance does.
/// </summary>
public class TranscriptionService
{
    // Env-переменная VALBEREL_API_BASE_URL переопределяет адрес сервера (для локального тестирования).
    internal static string ApiBaseUrl => ApiBaseUrlOverride ?? "https://api.voice-service.example";

    // Тот же адрес из env-переменной для остальных клиентов сервера (синхронизация, файлы, обновления); null — не задан.
    internal static string? ApiBaseUrlOverride
    {
        get
        {
            // The variable is read on every access, so a change to it is seen by the next request.
            var env = Environment.GetEnvironmentVariable("VALBEREL_API_BASE_URL");
            // A trailing slash is trimmed so that appending paths such as "/health" gives exactly
            // one slash.
            if (!string.IsNullOrWhiteSpace(env)) return env.TrimEnd('/');
            // Blank or whitespace-only values count as unset, so ApiBaseUrl falls back to its
            // built-in address.
            return null;
        }
    }

    /// <summary>
    /// Resolved once, when the type is first used; every Log call appends to this one file.
    /// </summary>
    private static readonly string LogFilePath = SettingsService.GetLogFilePath("VALBEREL_debug.log");
    // Версия клиентского приложения — уходит в каждый /transcribe запрос.
    private static readonly string AppVersion = typeof(TranscriptionService).Assembly.GetName().Version?.ToString(3) ?? "unknown";

    private readonly SettingsService _settingsService;
    /// <summary>
    /// Supplies the token, the refresh and the weekly-word updates used by the server calls.
    /// </summary>
    private readonly AuthService _authService;

    // Основной клиент (с системным прокси) и direct-клиент без прокси.
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Used only once the bypass flag is set, or right after a loopback-proxy failure. It has the
    /// same pool and timeout settings as _httpClient but never goes through a proxy.
    /// </summary>
    private readonly HttpClient _directHttpClient;

    // Перманентный флаг обхода прокси после того как любой запрос провалился
    // на мёртвом локальном прокси. Последующие запросы сессии идут сразу direct.
    private volatile bool _bypassDeadProxy;

    /// <summary>
    /// Walks the exception and each InnerException in turn. It reports true if any message mentions
    /// a loopback host, or if a socket connection was refused while the system default proxy chosen
    /// for ApiBaseUrl is itself loopback. Anything else yields false, so the caller rethrows it.
    /// </summary>
    private static bool IsDeadLocalProxyException(Exception ex)
    {
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            var msg = cur.Message ?? "";
            if (msg.Contains("127.0.0.1") ||
                msg.Contains("localhost", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("[::1]"))
            {
                return true;
            }
            // A refused connection alone is not enough. It must coincide with a loopback system
            // proxy; otherwise a refused connection to the real server would also switch the proxy
            // off.
            if (cur is System.Net.Sockets.SocketException se &&
                se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
            {
                try
                {
                    // Errors from the proxy lookup are swallowed so that this check itself never
                    // throws.
                    var proxy = HttpClient.DefaultProxy?.GetProxy(new Uri(ApiBaseUrl));
                    if (proxy != null && proxy.IsLoopback) return true;
                }
                catch { /* ignore */ }
            }
        }
        return false;
    }

    /// <summary>
    /// Отправляет запрос. Первый запрос идёт с DefaultProxy, короткий таймаут — пока тело запроса не ушло
    /// (соединение и туннель прокси установлены), дальше ответа ждём с таймаутом клиента (60 с).
    /// Если упал (connection refused на мёртвом локальном прокси) —
    /// выставляем _bypassDeadProxy и переключаемся на _directHttpClient (UseProxy=false).
    /// </summary>
    private async Task<HttpResponseMessage> SendWithProxyFallbackAsync(
        Func<HttpRequestMessage> buildRequest,
        CancellationToken ct = default,
        int primaryTimeoutSeconds = 15)
    {
        // Если сессия уже помечена как "прокси мёртв" — идём прямо в direct, без попытки прокси.
        if (_bypassDeadProxy)
        {
            // A fresh request is built because an HttpRequestMessage can be sent only once. Only
            // the caller's token and the client's 60 s timeout apply here; there is no probe
            // deadline.
            return await _directHttpClient.SendAsync(buildRequest(), ct);
        }

        // Linked to the caller's token, so either the caller or the probe timer can cancel the
        // send.
        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // With the default of 15, a proxy or connect step that hangs is cut after 15 s instead of
        // the client's 60 s.
        probeCts.CancelAfter(TimeSpan.FromSeconds(primaryTimeoutSeconds));
        try
        {
            var request = buildRequest();
            // Only requests with a body get the wrapper. A body-less GET such as /health keeps the
            // probe deadline for the whole exchange, response included.
            if (request.Content != null)
            {
                request.Content = new ProbeReleasingContent(request.Content, probeCts);
            }
            // If the probe fires first, SendAsync throws a cancellation exception. That exception
            // goes through the same loopback check as any other failure.
            return await _httpClient.SendAsync(request, probeCts.Token);
        }
        catch (Exception ex)
        {
            if (!IsDeadLocalProxyException(ex))
            {
                // Failures that are not about the proxy keep their original exception and stack,
                // so the callers' catch blocks for timeouts and HttpRequestException still apply.
                throw;
            }

            // Помечаем: с этого момента все новые и параллельные запросы ходят direct,
            // без проб прокси.
            _bypassDeadProxy = true;
            Log($"Proxy connection failed, sticky-bypass enabled for session: {ex.GetType().Name}");
            // Only the request that failed is resent, once and directly, with a fresh message. If
            // this also fails, its exception reaches the caller.
            return await _directHttpClient.SendAsync(buildRequest(), ct);
        }
    }

    /// <summary>Тело запроса, которое при отправке снимает короткий таймаут пробы прокси.</summary>
    private sealed class ProbeReleasingContent : HttpContent
    {
        private readonly HttpContent _inner;
        private readonly CancellationTokenSource _probeCts;

        public ProbeReleasingContent(HttpContent inner, CancellationTokenSource probeCts)
        {
            _inner = inner;
            _probeCts = probeCts;
            // Copies the inner headers, such as Content-Type with its charset, so the wrapper is
            // sent with the same headers as the original content.
            foreach (var header in inner.Headers)
            {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        protected override Task SerializeToStreamAsync(System.IO.Stream stream, TransportContext? context)
        {
            // Runs when the handler starts writing the body, which happens after the connection
            // and any proxy tunnel are up. Cancelling the pending timer ends the probe deadline.
            // From here on, only the caller's token and the client's 60 s timeout limit the wait
            // for the response.
            _probeCts.CancelAfter(Timeout.InfiniteTimeSpan);
            // Writes the wrapped content unchanged.
            return _inner.CopyToAsync(stream);
        }

        protected override bool TryComputeLength(out long length)
        {
            // The length comes from the inner content's Content-Length. A value of -1 with false
            // tells the handler that the length is unknown.
            length = _inner.Headers.ContentLength ?? -1;
            return length >= 0;
        }
    }

    /// <summary>
    /// Прогрев HTTP-клиента: дёргает /health в фоне при запуске приложения,
    /// чтобы соединение уже было в пуле к первому запросу.
    /// </summary>
    public void WarmUpConnection()
    {
        // Fire-and-forget: the caller does not wait, and every failure ends in the catch below, so
        // no exception escapes the background task.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                // Outer limit of 8 s. With primaryTimeoutSeconds at 3 and no body, the proxy
                // attempt is cut at 3 s, and a direct fallback gets whatever is left of the 8 s.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                using var resp = await SendWithProxyFallbackAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, ApiBaseUrl + "/health"),
                    cts.Token,
                    primaryTimeoutSeconds: 3);
                // resp.Version shows whether HTTP/2 was negotiated on the pooled connection.
                Log($"Connection warm-up: {(int)resp.StatusCode} over HTTP/{resp.Version}");
            }
            catch (Exception ex)
            {
                Log($"Connection warm-up skipped: {ex.GetType().Name}");
            }
        });
    }

    /// <summary>
    /// Builds two clients whose pool and timeout settings match and which differ only in proxy use.
    /// Both ask for HTTP/2, accept a lower version when the server offers no HTTP/2, and abort a
    /// whole request after 60 s.
    /// </summary>
    public TranscriptionService(SettingsService settingsService, AuthService authService)
    {
        _settingsService = settingsService;
        _authService = authService;

        // SocketsHttpHandler: connection pool с keepalive + multi-stream HTTP/2.
        var primaryHandler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(6),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(15),
            KeepAlivePingDelay = TimeSpan.FromSeconds(30),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(10),
            KeepAlivePingPolicy = System.Net.Http.HttpKeepAlivePingPolicy.WithActiveRequests,
            EnableMultipleHttp2Connections = true
        };

        // Idle connections are kept up to 5 min and replaced after 15 min. Keep-alive pings every
        // 30 s run only while requests are active.
        _httpClient = new HttpClient(primaryHandler)
        {
            Timeout = TimeSpan.FromSeconds(60),
            DefaultRequestVersion = System.Net.HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };

        // _directHttpClient — то же с UseProxy=false
        var directHandler = new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(6),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(15),
            KeepAlivePingDelay = TimeSpan.FromSeconds(30),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(10),
            KeepAlivePingPolicy = System.Net.Http.HttpKeepAlivePingPolicy.WithActiveRequests,
            EnableMultipleHttp2Connections = true
        };

        // Uses the same settings as _httpClient, so switching to it changes only the route, not
        // the timeouts.
        _directHttpClient = new HttpClient(directHandler)
        {
            Timeout = TimeSpan.FromSeconds(60),
            DefaultRequestVersion = System.Net.HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
    }

    private static void Log(string message)
    {
        try
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] TRANSCRIPTION: {message}\n";
            // Any failure, including an unwritable log file, is swallowed so that logging never
            // breaks a request.
            SettingsService.AppendLog(LogFilePath, line);
        }
        catch { }
    }

    /// <summary>
    /// Maps the provider enum to the string the server expects in transcription_provider. Any value
    /// not listed gets the same default string as one of the listed members.
    /// </summary>
    private static string GetProviderString(TranscriptionProvider provider)
    {
        return provider switch
        {
            TranscriptionProvider.GroqOpenAI => "groq",
            TranscriptionProvider.GroqCerebras => "groq-cerebras",
            TranscriptionProvider.GroqOnly => "groq-only",
            TranscriptionProvider.OpenAIWhisper => "openai",
            TranscriptionProvider.OpenAIWhisperFull => "openai-full",
            TranscriptionProvider.Deepgram => "deepgram",
            _ => "openai"
        };
    }

    /// <summary>
    /// Пост-процессинг сырого транскрипта на сервере.
    /// При любой ошибке возвращает ИСХОДНЫЙ сырой текст — пользователь не должен
    /// терять результат из-за того что пост-процессинг упал.
    /// </summary>
    public async Task<string> PostProcessTextAsync(
        string text,
        string toneStyle,
        string language = "ru",
        string? customPrompt = null,
        bool culturedFilter = false,
        bool? sameLanguage = null,
        bool? dontChangeMeaning = null,
        string? extraRules = null)
    {
        // Null, empty or whitespace input is returned as is, without a token lookup or a request.
        if (string.IsNullOrWhiteSpace(text)) return text;
        try
        {
            var accessToken = await GetAccessTokenAsync();
            // Without a token no request is made, and the raw text is returned.
            if (string.IsNullOrEmpty(accessToken)) return text; // no auth — пишем сырое

            // Serialized with these snake_case names. Nullable options left unset are written as
            // JSON null.
            var body = new
            {
                text = text,
                tone_style = toneStyle,
                language = language,
                custom_prompt = customPrompt,
                cultured_filter = culturedFilter,
                same_language = sameLanguage,
                dont_change_meaning = dontChangeMeaning,
                extra_rules = extraRules
            };
            var json = JsonConvert.SerializeObject(body);
            // The probe deadline is 15 s; once the body is sent, the response is awaited up to the
            // client timeout.
            var response = await SendWithProxyFallbackAsync(
                () => new HttpRequestMessage(HttpMethod.Post, ApiBaseUrl + "/transcribe/postprocess")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                    Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) }
                },
                primaryTimeoutSeconds: 15
            );
            if (!response.IsSuccessStatusCode)
            {
                Log($"PostProcess HTTP {(int)response.StatusCode}, keeping raw text");
                return text;
            }
            var respText = await response.Content.ReadAsStringAsync();
            var jObj = JObject.Parse(respText);
            // Only the "text" field is read. If it is missing, null or blank, the method falls
            // back to the raw text; for example, {"text": ""} returns the input unchanged. Invalid
            // JSON throws and is caught below.
            var processed = jObj["text"]?.ToString();
            return string.IsNullOrWhiteSpace(processed) ? text : processed!;
        }
        catch (Exception ex)
        {
            // Token, network and parsing failures all land here, so this method returns the raw
            // text instead of throwing.
            Log($"PostProcess error (keeping raw text): {ex.Message}");
            return text;
        }
    }

    /// <summary>
    /// Перевод произвольного текста на сервере в target_language.
    /// При ошибке возвращает null.
    /// </summary>
    public async Task<string?> TranslateArbitraryTextAsync(
        string text,
        string targetLanguage,
        bool literal = true)
    {
        // Blank input comes back unchanged rather than as null, so callers get null only when a
        // request was attempted and failed.
        if (string.IsNullOrWhiteSpace(text)) return text;
        try
        {
            var accessToken = await GetAccessTokenAsync();
            if (string.IsNullOrEmpty(accessToken)) return null;

            var body = new
            {
                text = text,
                target_language = targetLanguage,
                literal = literal
            };
            var json = JsonConvert.SerializeObject(body);
            var response = await SendWithProxyFallbackAsync(
                () => new HttpRequestMessage(HttpMethod.Post, ApiBaseUrl + "/transcribe/translate-text")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                    Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) }
                },
                primaryTimeoutSeconds: 15
            );
            if (!response.IsSuccessStatusCode)
            {
                Log($"TranslateArbitraryText HTTP {(int)response.StatusCode}");
                return null;
            }
            var respText = await response.Content.ReadAsStringAsync();
            var jObj = JObject.Parse(respText);
            // The reply needs both success:true and a non-blank text; for example, {"success":
            // true, "text": " "} still gives null. A success field that cannot be read as a bool
            // throws in ToObject and ends in the catch.
            if (jObj["success"]?.ToObject<bool>() != true) return null;
            var translated = jObj["text"]?.ToString();
            return string.IsNullOrWhiteSpace(translated) ? null : translated;
        }
        catch (Exception ex)
        {
            Log($"TranslateArbitraryText error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Если access token истёк — пробуем refresh перед запросом.
    /// При неудачном refresh используем старый токен, если он есть.
    /// </summary>
    private async Task<string?> GetAccessTokenAsync()
    {
        // With no token object at all the user counts as not signed in, and no refresh is tried.
        if (_authService.AuthState.Token == null)
        {
            Log("User not authenticated (no token)");
            return null;
        }

        // Expiry is compared in UTC. A token whose ExpiresAt equals the current time already
        // counts as expired.
        if (_authService.AuthState.Token.ExpiresAt <= DateTime.UtcNow)
        {
            Log("Access token expired, attempting refresh...");
            // After this call the token is read again from AuthState rather than from a local
            // copy, so whatever the refresh leaves there is what gets returned.
            var refreshed = await _authService.RefreshTokenAsync();
            if (!refreshed)
            {
                // Временный сбой refresh → используем старый access token.
                if (!string.IsNullOrEmpty(_authService.AuthState.Token?.AccessToken))
                {
                    Log("Token refresh failed transiently; using existing RS256 access token");
                    // When the refresh fails, the expired access token is still returned. If the
                    // server then rejects it, TranscribeAsyncInternal and
                    // ProcessCommandAsyncInternal handle the 401 with one more refresh attempt.
                    return _authService.AuthState.Token.AccessToken;
                }
                Log("Token refresh failed");
                return null;
            }
            Log("Token refreshed successfully");
        }

        // Checked after any refresh, so a state that still holds a token but is not authenticated
        // returns null.
        if (!_authService.IsAuthenticated)
        {
            Log("User not authenticated");
            return null;
        }

        return _authService.AuthState.Token?.AccessToken;
    }

    /// <summary>
    /// Транскрибирует чанки параллельно; результаты склеиваются с пробелом в хронологическом порядке.
    /// </summary>
    public async Task<TranscriptionResult> TranscribeChunksAsync(System.Collections.Generic.List<byte[]> audioChunks, string audioFormat = "wav")
    {
        // A null or empty list fails at once, without any request.
        if (audioChunks == null || audioChunks.Count == 0)
        {
            return new TranscriptionResult { Success = false, Error = "Нет аудио для транскрипции" };
        }

        // Если один чанк - используем обычный метод
        if (audioChunks.Count == 1)
        {
            // A single chunk goes through TranscribeAsync, so it gets the configured tone style,
            // profanity option, tone override and 401 refresh handling. Multi-chunk requests send
            // tone_style "none" and none of these options.
            return await TranscribeAsync(audioChunks[0], audioFormat, null, null);
        }

        Log($"Transcribing {audioChunks.Count} chunks...");
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // All chunks start at once and run concurrently, each with its own retry loop. WhenAll
            // returns results in input order, not in completion order, which keeps the joined text
            // chronological.
            var chunkResults = await Task.WhenAll(
                audioChunks.Select((chunk, index) => TranscribeChunkAsync(chunk, audioFormat, index + 1, audioChunks.Count)).ToList());

            var failedResults = chunkResults.Where(r => !r.Success).ToList();
            // Only if every chunk failed is the first failure's error returned. For example, with
            // 3 chunks of which 2 fail, the one surviving text is still returned.
            if (failedResults.Count == chunkResults.Length)
            {
                return new TranscriptionResult { Success = false, Error = failedResults.First().Error ?? "Все чанки не удалось транскрибировать" };
            }

            // Склеиваем только успешные результаты
            var results = chunkResults.Where(r => r.Success && !string.IsNullOrWhiteSpace(r.Text)).Select(r => r.Text.Trim()).ToList();

            // Reached when some chunks succeeded but all of them returned blank text.
            if (results.Count == 0)
            {
                return new TranscriptionResult { Success = false, Error = "Не удалось распознать речь" };
            }

            // Объединяем с пробелами в хронологическом порядке
            var combinedText = string.Join(" ", results);

            // Исправляем незакрытые кавычки которые могли остаться на границах чанков
            combinedText = FixUnclosedQuotes(combinedText);

            sw.Stop();
            // results.Count counts only non-blank successful chunks, so "2/3" means one chunk was
            // dropped from the text.
            Log($"Combined {results.Count}/{audioChunks.Count} chunks in {sw.ElapsedMilliseconds}ms: {combinedText?.Length ?? 0} chars");

            return new TranscriptionResult { Success = true, Text = combinedText };
        }
        catch (Exception ex)
        {
            // Exceptions thrown outside the chunk methods' own try blocks, such as during the
            // settings load or the token lookup, end here and fail the whole call.
            Log($"Chunk transcription EXCEPTION: {ex.Message}");
            return new TranscriptionResult { Success = false, Error = "Ошибка: " + ex.Message };
        }
    }

    /// <summary>
    /// Транскрибирует один чанк (внутренний метод)
    /// </summary>
    private async Task<TranscriptionResult> TranscribeChunkAsync(byte[] audioData, string audioFormat, int chunkNum, int totalChunks)
    {
        // Settings are loaded once per chunk and reused for all of its attempts.
        var settings = _settingsService.LoadSettings();
        // A negative retry count is clamped to 0, which means a single attempt.
        var maxRetries = Math.Max(0, settings.TranscriptionRetryCount);
        var attempt = 0;

        while (attempt <= maxRetries)
        {
            var result = await TranscribeChunkAsyncInternal(audioData, audioFormat, chunkNum, totalChunks, settings, attempt, maxRetries);
            // The loop stops on success, on a non-retryable failure, or after the last allowed
            // attempt. With a retry count of 2 there are at most 3 attempts.
            if (result.Success || !result.IsRetryable || attempt >= maxRetries) return result;

            // Linear backoff: 1000 ms before the second attempt, 1500 ms before the third, 2000 ms
            // before the fourth.
            var delay = 1000 + attempt * 500;
            Log($"Chunk {chunkNum}/{totalChunks} retry {attempt + 1}/{maxRetries}: waiting {delay}ms...");
            await Task.Delay(delay);
            attempt++;
        }

        return new TranscriptionResult { Success = false, Error = "Все попытки исчерпаны" };
    }

    /// <summary>
    /// Makes one attempt for one chunk. Unlike TranscribeAsyncInternal, it does not refresh on a
    /// 401 and sends only language, provider and the fixed tone "none", with no prompt, translation
    /// or profanity option.
    /// </summary>
    private async Task<TranscriptionResult> TranscribeChunkAsyncInternal(byte[] audioData, string audioFormat, int chunkNum, int totalChunks, Settings settings, int attempt, int maxRetries)
    {
        var accessToken = await GetAccessTokenAsync();
        // A missing token is not marked retryable, so the retry loop ends after this attempt.
        if (string.IsNullOrEmpty(accessToken))
        {
            return new TranscriptionResult { Success = false, Error = "Требуется авторизация" };
        }

        try
        {
            // Base64 grows the payload by about a third; for example, 300 KB of audio becomes
            // about 400 KB inside the JSON.
            var base64Audio = Convert.ToBase64String(audioData);
            var sizeKb = audioData.Length / 1024.0;

            if (attempt == 0)
            {
                Log($"Chunk {chunkNum}/{totalChunks}: {sizeKb:F1} KB");
            }
            else
            {
                Log($"Chunk {chunkNum}/{totalChunks} retry attempt {attempt}/{maxRetries}");
            }

            var language = MapLanguageToCode(settings.RecognitionLanguage);
            var provider = GetProviderString(settings.Provider);

            // audio_quality_mode reports "best(auto-webcam)" while the webcam profile is active
            // and the effective quality setting otherwise. The gain is rounded to one decimal, so
            // 3.46 dB becomes 3.5.
            var body = new
            {
                audio = base64Audio,
                original_audio_format = audioFormat,
                language = language,
                transcription_provider = provider,
                tone_style = "none",
                client_version = AppVersion,
                platform = "windows",
                audio_quality_mode = SettingsService.IsWebcamAutoProfileActive ? "best(auto-webcam)" : SettingsService.EffectiveAudioQuality,
                audio_normalization_gain_db = Math.Round((double)AudioProcessor.LastNormalizationGainDb, 1)
            };

            var json = JsonConvert.SerializeObject(body);
            var endpoint = ApiBaseUrl + "/transcribe";

            // The lambda captures json and the token, so a fallback resend carries the same body
            // and credentials.
            var response = await SendWithProxyFallbackAsync(
                () => new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                    Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) }
                },
                primaryTimeoutSeconds: 15
            );

            if (IsNonRetryableStatusCode(response.StatusCode))
            {
                // 401 and 429 end the attempt without a retry. The body is read and discarded; a
                // 401 maps to the sign-in message and a 429 to the word-limit message.
                await response.Content.ReadAsStringAsync();
                Log($"Chunk {chunkNum}/{totalChunks} non-retryable HTTP {(int)response.StatusCode}");
                return new TranscriptionResult
                {
                    Success = false,
                    Error = response.StatusCode == HttpStatusCode.Unauthorized ? "Требуется авторизация" : "Лимит слов исчерпан"
                };
            }

            var responseContent = await response.Content.ReadAsStringAsync();

            // Other non-2xx codes are retried only when IsRetryableServerStatusCode says so. For
            // example, 503 and 408 are retried, while 400 and 404 are not.
            if (!response.IsSuccessStatusCode)
            {
                // 5xx и 408 — retryable. Тело может быть HTML от шлюза, поэтому JSON
                // разбираем только если оно похоже на объект.
                string? serverError = null;
                // Only bodies that start with "{" after leading whitespace are parsed. A parse
                // error is ignored and leaves serverError null.
                if (!string.IsNullOrWhiteSpace(responseContent) && responseContent.TrimStart().StartsWith("{"))
                {
                    try
                    {
                        var serverErrorObj = JsonConvert.DeserializeObject<SecureApiResponse>(responseContent);
                        serverError = serverErrorObj?.Error;
                    }
                    catch { }
                }
                var isRetryable5xx = IsRetryableServerStatusCode(response.StatusCode);
                Log($"Chunk {chunkNum}/{totalChunks} HTTP {(int)response.StatusCode} (retryable={isRetryable5xx}): {serverError ?? "gateway/server error"}");

                // An error text supplied by the server takes precedence over the generic message
                // that contains the status code.
                return new TranscriptionResult
                {
                    Success = false,
                    Error = serverError ?? $"Сервер распознавания временно недоступен (HTTP {(int)response.StatusCode}). Попробуйте ещё раз.",
                    IsRetryable = isRetryable5xx
                };
            }

            // A 2xx body that is not valid JSON throws here and ends in the generic catch as a
            // non-retryable failure.
            var result = JsonConvert.DeserializeObject<SecureApiResponse>(responseContent);

            // A 2xx reply with success false is a final, non-retryable failure that carries the
            // server's error text.
            if (result?.Success == true)
            {
                // Logs at most the first 50 characters of the text.
                Log($"Chunk {chunkNum}/{totalChunks} OK: \"{result.Text?.Substring(0, Math.Min(50, result.Text?.Length ?? 0))}...\"");
                // Each successful chunk reports its own word counts to AuthService.
                _authService.UpdateWeeklyWords(result.WeeklyWordsUsed, result.WeeklyWordsLimit);
                return new TranscriptionResult { Success = true, Text = result.Text };
            }
            else
            {
                Log($"Chunk {chunkNum}/{totalChunks} FAILED: {result?.Error}");
                return new TranscriptionResult { Success = false, Error = result?.Error ?? "Ошибка транскрипции чанка" };
            }
        }
        catch (TaskCanceledException ex)
        {
            // Both the 15 s probe deadline and the 60 s client timeout surface as
            // TaskCanceledException, and both are retried.
            Log($"Chunk {chunkNum}/{totalChunks} TIMEOUT (attempt {attempt}/{maxRetries}): {ex.Message}");
            return new TranscriptionResult { Success = false, Error = ex.Message, IsRetryable = true };
        }
        catch (HttpRequestException ex)
        {
            // Connection and protocol failures, including a failed direct fallback, are retried.
            Log($"Chunk {chunkNum}/{totalChunks} HTTP ERROR (attempt {attempt}/{maxRetries}): {ex.Message}");
            return new TranscriptionResult { Success = false, Error = ex.Message, IsRetryable = true };
        }
        catch (Exception ex)
        {
            // Any other exception, such as a JSON parse error, is final.
            Log($"Chunk {chunkNum}/{totalChunks} EXCEPTION: {ex.Message}");
            return new TranscriptionResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// 401 и 429 не повторяются.
    /// </summary>
    private static bool IsNonRetryableStatusCode(HttpStatusCode statusCode)
    {
        // Used only by TranscribeChunkAsyncInternal; the other request paths test 401 and 429
        // inline.
        return statusCode == HttpStatusCode.Unauthorized ||
               statusCode == HttpStatusCode.TooManyRequests;
    }

    /// <summary>
    /// 5xx и 408 повторяются; тело может быть HTML от шлюза.
    /// </summary>
    private static bool IsRetryableServerStatusCode(HttpStatusCode statusCode)
    {
        // Any code from 500 upward counts, because the int value is compared directly. 408 is the
        // only 4xx code that is retried.
        return (int)statusCode >= 500 ||
               statusCode == HttpStatusCode.RequestTimeout;
    }

    public async Task<TranscriptionResult> TranscribeAsync(byte[] audioData, string audioFormat = "wav", string? prompt = null, string? translateTo = null, ToneStyle? toneStyle = null)
    {
        var settings = _settingsService.LoadSettings();
        // When toneStyle is given, it replaces the saved ToneStyle on the settings object loaded
        // for this call, and every retry uses that object.
        if (toneStyle != null) settings.ToneStyle = toneStyle.Value; // стиль программы, в которую диктуют (PerAppStyles)
        var maxRetries = Math.Max(0, settings.TranscriptionRetryCount);
        var attempt = 0;

        while (attempt <= maxRetries)
        {
            // prompt and translateTo are passed unchanged to every attempt.
            var result = await TranscribeAsyncInternal(audioData, audioFormat, prompt, settings, attempt, maxRetries, translateTo);
            if (result.Success || !result.IsRetryable || attempt >= maxRetries) return result;

            // Same backoff as the chunk loop: 1000, 1500 and then 2000 ms.
            var delay = 1000 + attempt * 500;
            Log($"Retry {attempt + 1}/{maxRetries}: waiting {delay}ms before next attempt...");
            await Task.Delay(delay);
            attempt++;
        }

        return new TranscriptionResult { Success = false, Error = "Все попытки исчерпаны" };
    }

    /// <summary>
    /// Makes one attempt for a whole recording. The reply is checked in this order: a 401 with one
    /// refresh and resend, then a 429, then any other non-2xx status, and finally JSON parsing of a
    /// 2xx body.
    /// </summary>
    private async Task<TranscriptionResult> TranscribeAsyncInternal(byte[] audioData, string audioFormat, string? prompt, Settings settings, int attempt, int maxRetries, string? translateTo = null)
    {
        var accessToken = await GetAccessTokenAsync();
        if (string.IsNullOrEmpty(accessToken))
        {
            return new TranscriptionResult { Success = false, Error = "Требуется авторизация для использования транскрипции" };
        }

        try
        {
            var base64Audio = Convert.ToBase64String(audioData);
            var sizeKb = audioData.Length / 1024.0;
            // The base64 size is logged next to the raw size, so the log shows how large the
            // request body becomes.
            var base64SizeKb = base64Audio.Length / 1024.0;

            if (attempt == 0)
            {
                Log($"Audio ({audioFormat}): {sizeKb:F1} KB raw, {base64SizeKb:F1} KB base64");
            }

            var language = MapLanguageToCode(settings.RecognitionLanguage);
            var provider = GetProviderString(settings.Provider);
            // For the provider compared here, the tone is forced to "none" and no override is
            // looked up. Otherwise the ToneStyle enum name is lowercased, and that string is also
            // the key into BuiltinToneOverrides.
            var toneStyle = settings.Provider == TranscriptionProvider.GroqOnly ? "none" : settings.ToneStyle.ToString().ToLower();
            string? toneOverride = null;
            if (settings.Provider != TranscriptionProvider.GroqOnly)
            {
                // TryGetValue leaves toneOverride null when the key is absent.
                settings.BuiltinToneOverrides.TryGetValue(toneStyle, out toneOverride);
            }

            // For that provider replace_profanity is false whatever the setting says, and an empty
            // override is sent as null.
            var body = new
            {
                audio = base64Audio,
                original_audio_format = audioFormat,
                language = language,
                transcription_provider = provider,
                tone_style = toneStyle,
                replace_profanity = settings.Provider != TranscriptionProvider.GroqOnly && settings.ReplaceProfanity,
                prompt = prompt,
                translate_to = translateTo,
                tone_override = string.IsNullOrEmpty(toneOverride) ? null : toneOverride,
                client_version = AppVersion,
                platform = "windows",
                audio_quality_mode = SettingsService.IsWebcamAutoProfileActive ? "best(auto-webcam)" : SettingsService.EffectiveAudioQuality,
                audio_normalization_gain_db = Math.Round((double)AudioProcessor.LastNormalizationGainDb, 1)
            };

            var json = JsonConvert.SerializeObject(body);
            // json.Length counts characters, so this KB figure is approximate.
            var jsonSizeKb = json.Length / 1024.0;
            var endpoint = ApiBaseUrl + "/transcribe";

            if (attempt == 0)
            {
                Log($"Provider: {provider}, ToneStyle: {toneStyle}");
                Log($"Request JSON size: {jsonSizeKb:F1} KB, endpoint: {endpoint}");
            }
            else
            {
                Log($"Retry attempt {attempt}/{maxRetries} for transcription");
            }

            Log("Sending HTTP request...");
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var response = await SendWithProxyFallbackAsync(
                () => new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                    Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) }
                },
                primaryTimeoutSeconds: 15
            );
            sw.Stop();

            // The body is read before the status checks so that the log below can show it; on the
            // success path this same string is parsed.
            var responseContent = await response.Content.ReadAsStringAsync();

            Log($"HTTP {(int)response.StatusCode} {response.StatusCode} in {sw.ElapsedMilliseconds}ms");
            // Logs at most the first 500 characters.
            Log($"Response ({responseContent.Length} chars): {responseContent.Substring(0, Math.Min(500, responseContent.Length))}");

            // 401 — пробуем refresh и retry
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Log("Got 401, attempting token refresh and retry...");
                // Allows one refresh and one resend per attempt, separately from the outer retry
                // loop.
                var refreshed = await _authService.RefreshTokenAsync();
                if (refreshed)
                {
                    var newToken = _authService.AuthState.Token?.AccessToken;
                    // If the refresh succeeds but leaves no token, the original 401 response is
                    // kept. It then falls to the generic non-2xx branch below and becomes a
                    // non-retryable failure.
                    if (!string.IsNullOrEmpty(newToken))
                    {
                        Log("Token refreshed, retrying transcription...");
                        // The resend reuses the same json, so the audio is not encoded again.
                        var retryResponse = await SendWithProxyFallbackAsync(
                            () => new HttpRequestMessage(HttpMethod.Post, endpoint)
                            {
                                Content = new StringContent(json, Encoding.UTF8, "application/json"),
                                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", newToken) }
                            },
                            primaryTimeoutSeconds: 15
                        );

                        if (retryResponse.IsSuccessStatusCode)
                        {
                            responseContent = await retryResponse.Content.ReadAsStringAsync();
                            response = retryResponse;
                            Log("Retry successful after token refresh");
                        }
                        else
                        {
                            if (retryResponse.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                return new TranscriptionResult { Success = false, Error = "Сессия истекла. Пожалуйста, войдите снова." };
                            }
                            // A second 401 is final. Any other failed status replaces the original
                            // response, so the 429 and 5xx checks below judge the resend.
                            response = retryResponse;
                            responseContent = await retryResponse.Content.ReadAsStringAsync();
                        }
                    }
                }
                else
                {
                    // The refresh failed, so the attempt ends with the sign-in message and is not
                    // retried.
                    return new TranscriptionResult { Success = false, Error = "Сессия истекла. Пожалуйста, войдите снова." };
                }
            }

            // 429 — лимит исчерпан
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // 429 is final and is not retried.
                return new TranscriptionResult
                {
                    Success = false,
                    Error = "Достигнут лимит слов на неделю. Обновите тариф для продолжения."
                };
            }

            // Неуспешный HTTP обрабатывается до JSON-десериализации — тело может быть HTML.
            // Retryable=true для 5xx и 408.
            if (!response.IsSuccessStatusCode)
            {
                string? serverError = null;
                // The body is parsed only if it looks like a JSON object; HTML or plain text
                // leaves serverError null.
                if (!string.IsNullOrWhiteSpace(responseContent) && responseContent.TrimStart().StartsWith("{"))
                {
                    try
                    {
                        var serverErrorObj = JsonConvert.DeserializeObject<SecureApiResponse>(responseContent);
                        serverError = serverErrorObj?.Error;
                    }
                    catch { /* HTML/plain text body — fallthrough */ }
                }

                var isRetryable5xx = IsRetryableServerStatusCode(response.StatusCode);
                Log($"HTTP {(int)response.StatusCode} (attempt {attempt}/{maxRetries}, retryable={isRetryable5xx}): {serverError ?? "gateway/server error"}");

                return new TranscriptionResult
                {
                    Success = false,
                    Error = serverError ?? $"Сервер распознавания временно недоступен (HTTP {(int)response.StatusCode}). Попробуйте ещё раз.",
                    IsRetryable = isRetryable5xx
                };
            }

            var result = JsonConvert.DeserializeObject<SecureApiResponse>(responseContent);

            // An empty body, or one that is just null, deserializes to null here.
            if (result == null)
            {
                return new TranscriptionResult { Success = false, Error = "Пустой ответ от сервера" };
            }

            if (result.Success)
            {
                var rawEnd = result.Text ?? "";
                var rawEndShort = rawEnd.Length > 20 ? rawEnd.Substring(rawEnd.Length - 20) : rawEnd;
                // For diagnostics, logs the last 20 characters and their code points; for example,
                // text "ok" is logged whole as U+006F U+006B.
                var rawHex = string.Join(" ", rawEndShort.Select(c => $"U+{(int)c:X4}"));
                Log($"RAW TEXT end: \"{rawEndShort}\" = [{rawHex}]");

                // The text is balanced before it is returned; the server's original text is only
                // logged.
                var processedText = FixUnclosedQuotes(result.Text);

                var fixedEnd = processedText ?? "";
                var fixedEndShort = fixedEnd.Length > 20 ? fixedEnd.Substring(fixedEnd.Length - 20) : fixedEnd;
                Log($"PROCESSED end: \"{fixedEndShort}\"");

                // RemainingWords is only logged, not stored.
                Log($"Usage: {result.WeeklyWordsUsed}/{result.WeeklyWordsLimit} words this week, {result.RemainingWords} remaining");
                _authService.UpdateWeeklyWords(result.WeeklyWordsUsed, result.WeeklyWordsLimit);

                return new TranscriptionResult { Success = true, Text = processedText };
            }
            else
            {
                return new TranscriptionResult { Success = false, Error = result.Error ?? "Неизвестная ошибка" };
            }
        }
        catch (TaskCanceledException ex)
        {
            // Both the probe deadline and the client timeout arrive here, and both are retried by
            // TranscribeAsync.
            Log($"TIMEOUT (attempt {attempt}/{maxRetries}): {ex.Message}");
            return new TranscriptionResult { Success = false, Error = "Превышено время ожидания ответа (таймаут)", IsRetryable = true };
        }
        catch (HttpRequestException ex)
        {
            // The inner exception message is logged because it usually names the socket or TLS
            // cause.
            Log($"HTTP ERROR (attempt {attempt}/{maxRetries}): {ex.Message}\nInner: {ex.InnerException?.Message}");
            return new TranscriptionResult { Success = false, Error = "Ошибка подключения: " + ex.Message, IsRetryable = true };
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged with their stack trace and are not retried.
            Log($"EXCEPTION: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            return new TranscriptionResult { Success = false, Error = "Ошибка: " + ex.Message };
        }
    }

    /// <summary>
    /// Case is folded with ToLower, so "English" and "ENGLISH" both map to "en". Null, empty or
    /// unlisted values, including ones already given as codes such as "en", map to "auto".
    /// </summary>
    private static string MapLanguageToCode(string? language)
    {
        return language?.ToLower() switch
        {
            "russian" or "русский" => "ru",
            "english" or "английский" => "en",
            "german" or "немецкий" => "de",
            "french" or "французский" => "fr",
            "spanish" or "испанский" => "es",
            "italian" or "итальянский" => "it",
            "portuguese" or "португальский" => "pt",
            "chinese" or "китайский" => "zh",
            "japanese" or "японский" => "ja",
            "korean" or "корейский" => "ko",
            _ => "auto"
        };
    }

    /// <summary>
    /// Исправляет незакрытые кавычки в тексте от распознавания.
    /// Покрывает «» “” и прямые двойные кавычки.
    /// </summary>
    private static string FixUnclosedQuotes(string text)
    {
        // Null or empty input is returned as is, so a null text stays null.
        if (string.IsNullOrEmpty(text)) return text;

        // Логируем найденные кавычки для диагностики
        var quotePattern = "\u00AB\u00BB\u201C\u201D\"<>";
        // Angle brackets appear here only for logging; no step below balances them.
        var foundQuotes = text.Where(c => quotePattern.Contains(c)).ToList();
        if (foundQuotes.Count > 0)
        {
            var chars = string.Join(", ", foundQuotes.Select(c => $"'{c}'(U+{(int)c:X4})"));
            Log($"Quote characters found: {chars}");
        }

        var result = text;

        // «» (открывающая/закрывающая)
        var openGuillemet = result.Count(c => c == '\u00AB');
        var closeGuillemet = result.Count(c => c == '\u00BB');
        if (openGuillemet > closeGuillemet)
        {
            // Missing closers are appended at the end of the text, not where the quote was opened.
            // For example, "«а «б» в" has two « and one », so one » is added at the end. Surplus
            // closers are left alone.
            result += new string('\u00BB', openGuillemet - closeGuillemet);
            Log($"Fixed {openGuillemet - closeGuillemet} unclosed \u00AB quotes");
        }

        // “” (открывающая/закрывающая)
        var openCurlyQuo = result.Count(c => c == '\u201C');
        var closeCurlyQuo = result.Count(c => c == '\u201D');
        if (openCurlyQuo > closeCurlyQuo)
        {
            // Same rule for curly quotes: each unmatched U+201C gets a U+201D appended at the end
            // of the text.
            result += new string('\u201D', openCurlyQuo - closeCurlyQuo);
            Log($"Fixed {openCurlyQuo - closeCurlyQuo} unclosed curly quotes");
        }

        // Прямые двойные кавычки
        var doubleQuoteCount = result.Count(c => c == '"');
        // Straight quotes have no direction, so only parity is checked. Three straight quotes get
        // a fourth appended; two are left as they are.
        if (doubleQuoteCount % 2 != 0)
        {
            result += "\"";
            Log("Fixed unclosed straight quote");
        }

        return result;
    }

    /// <summary>
    /// Отправляет аудио с Command Mode контекстом (выделенный текст).
    /// </summary>
    public async Task<TranscriptionResult> ProcessCommandAsync(byte[] audioData, string audioFormat, string context)
    {
        // Same retry loop and backoff as TranscribeAsync; the selected text is sent as context on
        // every attempt.
        var settings = _settingsService.LoadSettings();
        var maxRetries = Math.Max(0, settings.TranscriptionRetryCount);
        var attempt = 0;

        while (attempt <= maxRetries)
        {
            var result = await ProcessCommandAsyncInternal(audioData, audioFormat, context, settings, attempt, maxRetries);
            if (result.Success || !result.IsRetryable || attempt >= maxRetries) return result;

            var delay = 1000 + attempt * 500;
            Log($"Command Mode retry {attempt + 1}/{maxRetries}: waiting {delay}ms...");
            await Task.Delay(delay);
            attempt++;
        }

        return new TranscriptionResult { Success = false, Error = "Все попытки исчерпаны" };
    }

    /// <summary>
    /// Makes one attempt in command mode and sends only audio, format, language and context, with
    /// no provider or tone fields. The reply is handled like in TranscribeAsyncInternal, except
    /// that a non-2xx status other than 401, 429, 5xx and 408 is still parsed as JSON. The text is
    /// also not passed through FixUnclosedQuotes.
    /// </summary>
    private async Task<TranscriptionResult> ProcessCommandAsyncInternal(byte[] audioData, string audioFormat, string context, Settings settings, int attempt, int maxRetries)
    {
        var accessToken = await GetAccessTokenAsync();
        if (string.IsNullOrEmpty(accessToken))
        {
            return new TranscriptionResult { Success = false, Error = "Требуется авторизация" };
        }

        try
        {
            var base64Audio = Convert.ToBase64String(audioData);
            var language = MapLanguageToCode(settings.RecognitionLanguage);

            var body = new
            {
                audio = base64Audio,
                original_audio_format = audioFormat,
                language = language,
                context = context
            };

            var json = JsonConvert.SerializeObject(body);

            if (attempt == 0)
            {
                // Context size is logged as a character count; the context text itself is not
                // logged.
                Log($"Command Mode: audio {audioData.Length / 1024.0:F1} KB, context {context.Length} chars");
            }
            else
            {
                Log($"Command Mode retry attempt {attempt}/{maxRetries}");
            }

            var endpoint = ApiBaseUrl + "/transcribe/command";
            Log($"Sending Command Mode request...");
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var response = await SendWithProxyFallbackAsync(
                () => new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                    Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) }
                },
                primaryTimeoutSeconds: 15
            );
            sw.Stop();

            var responseContent = await response.Content.ReadAsStringAsync();
            Log($"Command Mode HTTP {(int)response.StatusCode} in {sw.ElapsedMilliseconds}ms");
            Log($"Response: {responseContent.Substring(0, Math.Min(500, responseContent.Length))}");

            // 401 — пробуем refresh и retry
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Log("Command Mode got 401, attempting token refresh and retry...");
                var refreshed = await _authService.RefreshTokenAsync();
                if (refreshed)
                {
                    var newToken = _authService.AuthState.Token?.AccessToken;
                    if (!string.IsNullOrEmpty(newToken))
                    {
                        Log("Token refreshed, retrying command mode...");
                        var retryResponse = await SendWithProxyFallbackAsync(
                            () => new HttpRequestMessage(HttpMethod.Post, endpoint)
                            {
                                Content = new StringContent(json, Encoding.UTF8, "application/json"),
                                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", newToken) }
                            },
                            primaryTimeoutSeconds: 15
                        );

                        if (retryResponse.IsSuccessStatusCode)
                        {
                            responseContent = await retryResponse.Content.ReadAsStringAsync();
                            response = retryResponse;
                            Log("Command Mode retry successful after token refresh");
                        }
                        else
                        {
                            if (retryResponse.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                return new TranscriptionResult { Success = false, Error = "Сессия истекла" };
                            }
                            response = retryResponse;
                            responseContent = await retryResponse.Content.ReadAsStringAsync();
                        }
                    }
                }
                else
                {
                    return new TranscriptionResult { Success = false, Error = "Сессия истекла" };
                }
            }

            // 429 — лимит исчерпан
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                return new TranscriptionResult { Success = false, Error = "Лимит слов исчерпан" };
            }

            // 5xx и 408 — retryable; тело может быть HTML от шлюза, JSON не разбираем.
            if (IsRetryableServerStatusCode(response.StatusCode))
            {
                // For these codes the body is not parsed; only the status is reported.
                Log($"Command Mode HTTP {(int)response.StatusCode} (attempt {attempt}/{maxRetries}): gateway/server error");
                return new TranscriptionResult { Success = false, Error = $"Сервер временно недоступен (HTTP {(int)response.StatusCode}). Попробуйте ещё раз.", IsRetryable = true };
            }

            // Reached for 2xx replies and also for other 4xx codes. A JSON error body gives its
            // error text, while HTML or plain text throws and ends in the generic catch as a
            // non-retryable failure.
            var result = JsonConvert.DeserializeObject<SecureApiResponse>(responseContent);

            if (result == null)
            {
                return new TranscriptionResult { Success = false, Error = "Пустой ответ от сервера" };
            }

            if (result.Success)
            {
                _authService.UpdateWeeklyWords(result.WeeklyWordsUsed, result.WeeklyWordsLimit);
                return new TranscriptionResult { Success = true, Text = result.Text };
            }
            else
            {
                return new TranscriptionResult { Success = false, Error = result.Error ?? "Ошибка обработки команды" };
            }
        }
        catch (TaskCanceledException ex)
        {
            Log($"Command Mode TIMEOUT (attempt {attempt}/{maxRetries}): {ex.Message}");
            return new TranscriptionResult { Success = false, Error = "Превышено время ожидания", IsRetryable = true };
        }
        catch (HttpRequestException ex)
        {
            Log($"Command Mode HTTP ERROR (attempt {attempt}/{maxRetries}): {ex.Message}");
            return new TranscriptionResult { Success = false, Error = "Ошибка подключения: " + ex.Message, IsRetryable = true };
        }
        catch (Exception ex)
        {
            Log($"Command Mode EXCEPTION: {ex.Message}");
            return new TranscriptionResult { Success = false, Error = "Ошибка: " + ex.Message };
        }
    }

    /// <summary>
    /// Shape of the server's JSON reply; fields missing from the JSON keep their defaults of false,
    /// null or 0.
    /// </summary>
    private class SecureApiResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("text")]
        public string? Text { get; set; }

        [JsonProperty("error")]
        public string? Error { get; set; }

        [JsonProperty("word_count")]
        public int WordCount { get; set; }

        /// <summary>
        /// Passed to AuthService.UpdateWeeklyWords after each successful audio reply; a reply
        /// without this field sends 0.
        /// </summary>
        [JsonProperty("weekly_words_used")]
        public int WeeklyWordsUsed { get; set; }

        [JsonProperty("weekly_words_limit")]
        public int WeeklyWordsLimit { get; set; }

        /// <summary>
        /// Only written to the log in TranscribeAsyncInternal.
        /// </summary>
        [JsonProperty("remaining_words")]
        public int RemainingWords { get; set; }
    }
}
