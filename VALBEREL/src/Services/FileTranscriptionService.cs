/*
 * Uploads audio or video files to a remote transcription server and reads back job status, the job
 * list and daily limits. Each network method builds its request inside a delegate and passes it to
 * SendWithAuthAsync. That method adds the bearer token and, after a 401, refreshes the token once
 * and repeats the call. It sends through SendRawWithDirectFallbackAsync, which retries over a
 * proxy-less client when the system-proxy client fails. Both HttpClients and the _bypassDeadProxy
 * flag are shared by every call on one instance, so after one successful direct retry all later
 * requests skip the proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VALBEREL.Services
{
    /// <summary>
    /// Транскрибация ПРИСЛАННЫХ файлов.
    /// Клиент: стартует джобу через /transcribe-file, запрашивает статус, список джоб и лимиты.
    /// Эндпоинты: POST /transcribe-file, GET /transcribe-file/{id}, GET /transcribe-file/list, GET /transcribe-file/limits.
    /// </summary>
    public class FileTranscriptionService
    {
        /// <summary>
        /// Writes one local-time-stamped line tagged FILE_TRANSCRIBE to the shared debug log. Any
        /// exception from the write is swallowed, so logging can never turn a working request into
        /// a failure.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] FILE_TRANSCRIBE: {message}\n";
                SettingsService.AppendLog(LogFilePath, entry);
            }
            catch { }
        }

        /// <summary>
        /// Resolved once when the class is first used, so every instance writes to the same file.
        /// </summary>
        private static readonly string LogFilePath =
            SettingsService.GetLogFilePath("VALBEREL_debug.log");

        // Env-переменная VALBEREL_API_BASE_URL переопределяет адрес сервера (как в TranscriptionService).
        private static string ApiBaseUrl => TranscriptionService.ApiBaseUrlOverride ?? "https://api.speech-service.example";
        /// <summary>
        /// Uses the handler's default proxy settings, so it goes through whatever system proxy is
        /// configured. It is the first choice for every request until _bypassDeadProxy becomes
        /// true.
        /// </summary>
        private readonly HttpClient _httpClient;
        // Клиент без системного прокси (UseProxy=false), fail-fast ConnectTimeout 6s.
        private readonly HttpClient _directHttpClient;
        /// <summary>
        /// Marked volatile because await continuations on any thread-pool thread write it and later
        /// calls read it. Within this class it only ever goes from false to true.
        /// </summary>
        private volatile bool _bypassDeadProxy;

        // Системный (WinHTTP/IE) прокси может не отвечать вовсе. Тогда запрос через _httpClient
        // падает, и SendRawWithDirectFallbackAsync повторяет его через _directHttpClient (UseProxy=false).
        // HttpRequestMessage можно отправить только один раз, поэтому запрос создаётся
        // ДЕЛЕГАТОМ, вызываемым заново при каждой попытке.
        // _bypassDeadProxy = true после первого успешного прямого повтора: дальнейшие вызовы идут
        // сразу через _directHttpClient.
        private readonly AuthService _authService;

        /// <summary>
        /// Mirrors the limits response. GetLimitsAsync returns null rather than an instance on any
        /// failure, so a failed call is never mistaken for zero limits.
        /// </summary>
        public class FileLimits
        {
            [JsonProperty("feature_enabled")]
            public bool FeatureEnabled { get; set; }

            [JsonProperty("daily_minutes_limit")]
            public int DailyMinutesLimit { get; set; }

            [JsonProperty("daily_minutes_used")]
            public int DailyMinutesUsed { get; set; }

            [JsonProperty("daily_minutes_remaining")]
            public int DailyMinutesRemaining { get; set; }

            [JsonProperty("max_file_size_mb")]
            public int MaxFileSizeMb { get; set; }

            [JsonProperty("service_available")]
            public bool ServiceAvailable { get; set; }
        }

        /// <summary>
        /// One transcription job as returned by the upload, status and list calls. The JsonIgnore
        /// members are computed or set on the client and never take part in JSON.
        /// </summary>
        public class FileJob
        {
            [JsonProperty("id")]
            public string Id { get; set; } = "";

            [JsonProperty("status")]
            public string Status { get; set; } = ""; // queued | processing | done | error

            [JsonIgnore]
            public string DisplayStatus { get; set; } = "";

            [JsonProperty("filename")]
            public string Filename { get; set; } = "";

            /// <summary>Прогресс транскрибации, 0–100.</summary>
            [JsonProperty("progress")]
            public int Progress { get; set; }

            /// <summary>Длительность аудиодорожки, секунды.</summary>
            [JsonProperty("duration_seconds")]
            public int DurationSeconds { get; set; }

            /// <summary>Распознанный текст.</summary>
            [JsonProperty("text")]
            public string Text { get; set; }

            /// <summary>Текст ошибки, если статус error.</summary>
            [JsonProperty("error")]
            public string Error { get; set; }

            [JsonProperty("created_at")]
            public DateTime? CreatedAt { get; set; }

            /// <summary>
            /// A job waiting in the queue counts as active just like one being transcribed. Any
            /// status outside the four listed values makes IsActive, IsDone and IsError all false.
            /// </summary>
            [JsonIgnore]
            public bool IsActive => Status == "queued" || Status == "processing";

            [JsonIgnore]
            public bool IsDone => Status == "done";

            [JsonIgnore]
            public bool IsError => Status == "error";

            /// <summary>
            /// For an error job this shows Error, or the generic word when the server sent none.
            /// Otherwise it shows Text, with null turned into an empty string, so this property
            /// never returns null.
            /// </summary>
            [JsonIgnore]
            public string DisplayText => IsError ? (Error ?? "Ошибка") : (Text ?? "");

            [JsonIgnore]
            public string FormattedDate
            {
                get
                {
                    // A job without a server timestamp shows an empty string rather than a default
                    // date.
                    if (!CreatedAt.HasValue) return "";
                    // The time is converted to local time first, then shown as day, month,
                    // four-digit year and 24-hour time.
                    return CreatedAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
                }
            }

            [JsonIgnore]
            public string FormattedDuration
            {
                get
                {
                    var total = DurationSeconds;
                    // Integer division splits the total. For example, 125 gives minutes 2 and
                    // seconds 5, shown as "2 мин 5 сек"; 45 gives minutes 0 and takes the short
                    // form "45 сек".
                    var minutes = total / 60;
                    var seconds = total % 60;
                    if (minutes > 0)
                        return $"{minutes} мин {seconds} сек";
                    return $"{seconds} сек";
                }
            }
        }

        /// <summary>
        /// Wraps the list response, whose jobs sit under a jobs key. The initializer keeps Jobs as
        /// an empty list when that key is absent.
        /// </summary>
        private class FileJobList
        {
            [JsonProperty("jobs")]
            public List<FileJob> Jobs { get; set; } = new List<FileJob>();
        }

        /// <summary>
        /// Matches error bodies shaped as a detail object holding error and message. Only message
        /// is used, by TryExtractErrorMessage.
        /// </summary>
        private class ErrorDetail
        {
            [JsonProperty("detail")]
            public ErrorBody Detail { get; set; }
        }

        private class ErrorBody
        {
            [JsonProperty("error")]
            public string Error { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }
        }

        /// <summary>
        /// Both clients get the same timeouts and pooling and differ only in UseProxy, so a request
        /// behaves the same on either path apart from the proxy. The 6-second connect timeout makes
        /// an unreachable proxy fail within seconds, so the direct fallback starts quickly.
        /// </summary>
        public FileTranscriptionService(AuthService authService)
        {
            _authService = authService;
            _httpClient = new HttpClient(new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromSeconds(6),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5),
                PooledConnectionLifetime = TimeSpan.FromMinutes(15)
            })
            {
                // This is the upper bound for any single send. The per-attempt
                // CancellationTokenSource can only shorten it, because whichever fires first
                // cancels the send.
                Timeout = TimeSpan.FromMinutes(15)
            };
            _directHttpClient = new HttpClient(new SocketsHttpHandler
            {
                UseProxy = false,
                ConnectTimeout = TimeSpan.FromSeconds(6),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5),
                PooledConnectionLifetime = TimeSpan.FromMinutes(15)
            })
            {
                Timeout = TimeSpan.FromMinutes(15)
            };
        }

        // Маршрутизация через основной/прямой клиент + повтор напрямую при сбое основного.
        // makeRequest вызывается заново для каждой попытки -> один и тот же объект
        // никогда не отправляется дважды.
        private async Task<HttpResponseMessage> SendRawWithDirectFallbackAsync(Func<HttpRequestMessage> makeRequest, TimeSpan? perRequestTimeout = null)
        {
            // Calls without their own timeout, such as UploadAsync, get 15 minutes. Each attempt
            // creates a fresh CancellationTokenSource, so the direct retry gets a full budget: a
            // 6-second call can take up to 12 seconds before failing.
            var timeout = perRequestTimeout ?? TimeSpan.FromMinutes(15);
            // Once the flag is set, no proxy attempt is made and there is no further fallback: a
            // failure on the direct client goes straight to the caller.
            if (_bypassDeadProxy)
            {
                // Прокси уже признан нерабочим -> сразу напрямую.
                using var cts = new System.Threading.CancellationTokenSource(timeout);
                using var directReq = makeRequest();
                return await _directHttpClient.SendAsync(directReq, cts.Token).ConfigureAwait(false);
            }
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(timeout);
                // The request is disposed when this block exits. The response is returned
                // undisposed, and the caller owns it.
                using var request = makeRequest();
                return await _httpClient.SendAsync(request, cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Создаём новый запрос и отправляем через прямой клиент (UseProxy=false).
                Log($"Primary request failed ({ex.GetType().Name}: {ex.Message}), retrying directly without system proxy...");
                // Only connection failures and timeouts reach this retry; an expired per-attempt
                // token surfaces as TaskCanceledException. HTTP error statuses come back as
                // ordinary responses and are never retried here. A new request is built because
                // the failed one cannot be sent again.
                using var cts = new System.Threading.CancellationTokenSource(timeout);
                using var directReq = makeRequest();
                var response = await _directHttpClient.SendAsync(directReq, cts.Token).ConfigureAwait(false);
                // The flag is set only after the direct send returns a response. If the direct
                // attempt also throws, the flag stays false and the exception propagates, so the
                // next call tries the proxy again.
                _bypassDeadProxy = true;
                return response;
            }
        }

        private async Task<HttpResponseMessage> SendWithAuthAsync(Func<HttpRequestMessage> makeRequest, TimeSpan? perRequestTimeout = null)
        {
            // The token is read once before the first attempt, so the proxy attempt and its direct
            // retry carry the same token.
            string? token = _authService.AuthState?.Token?.AccessToken;

            var response = await SendRawWithDirectFallbackAsync(() =>
            {
                var req = makeRequest();
                // The header is set inside the delegate, so every rebuilt request, including a
                // direct retry, carries it.
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                return req;
            }, perRequestTimeout).ConfigureAwait(false);

            // At most one refresh-and-retry happens. If the refresh fails or the second response
            // is also 401, that 401 is returned, and callers treat it as an ordinary failure.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                Log("Got 401, refreshing token and retrying...");
                if (await _authService.RefreshTokenAsync().ConfigureAwait(false))
                {
                    // The token is read again after the refresh, because the old one was just
                    // rejected.
                    string? newToken = _authService.AuthState?.Token?.AccessToken;
                    response = await SendRawWithDirectFallbackAsync(() =>
                    {
                        var req = makeRequest();
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", newToken);
                        return req;
                    }, perRequestTimeout).ConfigureAwait(false);
                }
            }

            return response;
        }

        public async Task<FileLimits?> GetLimitsAsync()
        {
            try
            {
                var response = await SendWithAuthAsync(() =>
                {
                    return new HttpRequestMessage(HttpMethod.Get,
                        $"{ApiBaseUrl}/transcribe-file/limits");
                }, TimeSpan.FromSeconds(6)).ConfigureAwait(false);

                // Any non-success status, including a 401 that persists after the refresh, yields
                // null, just like a network failure or unreadable JSON caught below.
                if (!response.IsSuccessStatusCode) return null;

                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<FileLimits>(content);
            }
            catch (Exception ex)
            {
                Log("GetLimits failed: " + ex.Message);
                return null;
            }
        }

        /// <param name="filePath">Полный путь к загружаемому аудио-/видеофайлу.</param>
        /// <param name="languageCode">ISO-639 код: "auto" | "ru" | "en" | ... Используйте MapLanguageToCode для преобразования.</param>
        /// <param name="displayFileName">Имя для отправки серверу либо null (тогда берём имя файла).</param>
        public async Task<(FileJob? job, string? errorMessage)> UploadAsync(string filePath, string languageCode, string? displayFileName = null)
        {
            try
            {
                var response = await SendWithAuthAsync(() =>
                {
                    // The form and file stream are rebuilt on every attempt because a stream
                    // already read by a failed send cannot be replayed. Disposing the request
                    // disposes the form and, through it, the file stream.
                    var form = new MultipartFormDataContent();

                    // A missing or locked file throws here, inside the delegate. The fallback does
                    // not catch that exception type, so it ends up in the generic catch of
                    // UploadAsync.
                    var fileContent = new StreamContent(File.OpenRead(filePath));
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    // When displayFileName is given, it replaces the on-disk name sent with the
                    // file part; the path is used only to open the file.
                    form.Add(fileContent, "file", displayFileName ?? Path.GetFileName(filePath));
                    form.Add(new StringContent(languageCode), "language");

                    return new HttpRequestMessage(HttpMethod.Post, $"{ApiBaseUrl}/transcribe-file")
                    {
                        Content = form
                    };
                }).ConfigureAwait(false);

                // The body is read before the status check because both branches need it: the
                // error text on failure and the job on success.
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    // Without a readable message, the numeric status is used instead; for example,
                    // a 500 with an unrecognised body gives "Ошибка сервера (500)".
                    string errorMessage = TryExtractErrorMessage(body) ?? $"Ошибка сервера ({(int)response.StatusCode})";
                    Log($"Upload failed {(int)response.StatusCode}: {errorMessage}");
                    return (null, errorMessage);
                }

                // A body of literally null deserializes to null, so this path can return (null,
                // null).
                var job = JsonConvert.DeserializeObject<FileJob>(body);
                Log($"Upload OK: job={job?.Id} duration={job?.DurationSeconds}s");
                return (job, null);
            }
            catch (TaskCanceledException)
            {
                // This is reached only when the final attempt times out. That is either the direct
                // retry or the single attempt once the proxy is bypassed, because a first timeout
                // on the proxy is caught and retried in SendRawWithDirectFallbackAsync.
                return (null, "Загрузка заняла слишком много времени. Проверьте интернет-соединение.");
            }
            catch (Exception ex)
            {
                Log("Upload error: " + ex.Message);
                // Other failures, such as an unreadable file or a refused direct connection, are
                // reported with the exception text appended.
                return (null, "Не удалось загрузить файл: " + ex.Message);
            }
        }

        public async Task<List<FileJob>?> GetJobsAsync()
        {
            try
            {
                var response = await SendWithAuthAsync(() =>
                {
                    return new HttpRequestMessage(HttpMethod.Get,
                        $"{ApiBaseUrl}/transcribe-file/list");
                }, TimeSpan.FromSeconds(10)).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode) return null;

                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var wrapper = JsonConvert.DeserializeObject<FileJobList>(content);
                // A failed call gives null, while a response with no jobs key gives an empty list,
                // so callers can tell a failure from an empty history.
                return wrapper?.Jobs;
            }
            catch (Exception ex)
            {
                Log("GetJobs failed: " + ex.Message);
                return null;
            }
        }

        public async Task<FileJob?> GetJobAsync(string jobId)
        {
            try
            {
                var response = await SendWithAuthAsync(() =>
                {
                    return new HttpRequestMessage(HttpMethod.Get,
                        $"{ApiBaseUrl}/transcribe-file/{jobId}");
                }, TimeSpan.FromSeconds(10)).ConfigureAwait(false);

                // Null covers both a non-success status, such as an unknown job, and a network
                // failure, so callers cannot tell these apart.
                if (!response.IsSuccessStatusCode) return null;

                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<FileJob>(content);
            }
            catch (Exception ex)
            {
                Log("GetJob failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns detail.message from an error body. It returns null when the body is not JSON,
        /// has no detail object, or has detail as a plain string; a plain string fails conversion
        /// and the exception is caught here.
        /// </summary>
        private static string? TryExtractErrorMessage(string json)
        {
            try
            {
                var err = JsonConvert.DeserializeObject<ErrorDetail>(json);
                return err?.Detail?.Message;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Преобразует русское/английское название языка в ISO-код для
        /// эндпоинта транскрибации. Неопознанное значение -> "auto".
        /// </summary>
        public static string MapLanguageToCode(string? language)
        {
            // ToLower uses the current culture, so capitalised names such as "Русский" or
            // "English" also match. Null, empty input and any unlisted language, for example
            // "hindi", all map to auto.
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
                "auto" or "авто" or null or "" => "auto",
                _ => "auto"
            };
        }
    }
}
