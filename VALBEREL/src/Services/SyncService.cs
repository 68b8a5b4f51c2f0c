/*
 * Keeps the user's settings, dictionary, snippets and text expansions in step with a remote HTTP
 * API, and one shared instance serves the whole app. Each data kind has a push and a pull. The
 * push serializes the local collection and PUTs it. The pull GETs the server copy and replaces
 * local data with it, or uploads the local data instead when the server returns nothing. Every
 * request goes through SendAuthorizedAsync, which adds the bearer token and retries once after a
 * token refresh. Initialize and SetTextExpansionService link this object to the app's own
 * services; until the text-expansion service is set, text-expansion sync does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALBEREL.Models;

namespace VALBEREL.Services
{
    /// <summary>
    /// Синхронизация словаря, сниппетов и настроек с сервером.
    /// Сервер — источник истины; при пустом ответе клиент заливает свои данные.
    /// </summary>
    public class SyncService
    {
        /// <summary>
        /// Created lazily on first read of Instance. The constructor is private, so every caller
        /// shares this object and its HttpClient.
        /// </summary>
        private static SyncService? _instance;
        /// <summary>
        /// Resolved once when the class is first used; Log appends every sync message to this file.
        /// </summary>
        private static readonly string LogFilePath = SettingsService.GetLogFilePath("VALBEREL_sync.log");
        // Env-переменная VALBEREL_API_BASE_URL переопределяет адрес сервера, как в TranscriptionService.
        private static string BaseUrl => TranscriptionService.ApiBaseUrlOverride ?? "https://api.dictation-sync.example";
        private readonly AuthService _authService;
        /// <summary>
        /// Not readonly because Initialize swaps in the app's own SettingsService; until then, sync
        /// loads and saves through the instance created in the constructor.
        /// </summary>
        private SettingsService _settingsService;
        private readonly DictionaryService _dictionaryService;
        private readonly SnippetService _snippetService;
        /// <summary>
        /// Stays null until SetTextExpansionService is called, and both text-expansion methods
        /// return early while it is null.
        /// </summary>
        private TextExpansionService? _textExpansionService;
        /// <summary>
        /// One client is reused for every request. With the 30-second timeout, a stalled call
        /// throws, and the calling push or pull catches and logs it.
        /// </summary>
        private readonly HttpClient _httpClient;

        public static SyncService Instance => _instance ??= new SyncService();

        private SyncService()
        {
            _authService = AuthService.Instance;
            _settingsService = new SettingsService();
            _dictionaryService = DictionaryService.Instance;
            _snippetService = SnippetService.Instance;
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Call this early so that settings loaded and saved by sync go through the same
        /// SettingsService the rest of the app uses.
        /// </summary>
        public void Initialize(SettingsService settingsService) => _settingsService = settingsService;

        public void SetTextExpansionService(TextExpansionService textExpansionService)
        {
            _textExpansionService = textExpansionService;
        }

        private static void Log(string message)
        {
            // Any failure to write the log is swallowed, so logging can never break a sync.
            try { SettingsService.AppendLog(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] SYNC: {message}\n"); } catch { }
        }

        /// <summary>Настройки с сервера уже применены и сохранены.</summary>
        public event Action? SettingsPulled;

        /// <summary>
        /// Runs the four pulls one after another in a fixed order. Each pull catches its own
        /// exceptions, so a failed settings pull still lets the dictionary, snippets and expansions
        /// follow. Does nothing when the user is not signed in.
        /// </summary>
        public async Task PullAllAsync()
        {
            if (!_authService.IsAuthenticated) return;
            Log("PullAll started");
            await PullSettingsAsync();
            await PullDictionaryAsync();
            await PullSnippetsAsync();
            await PullTextExpansionsAsync();
            Log("PullAll completed");
        }

        // ==================== SETTINGS ====================

        public async Task PushSettingsAsync()
        {
            if (!_authService.IsAuthenticated) return;
            try
            {
                // SettingsToApi turns the stored settings into a flat dictionary keyed by API
                // names, which serializes directly to the JSON object the endpoint takes.
                var snapshot = SettingsToApi(_settingsService.LoadSettings());
                var json = JsonConvert.SerializeObject(snapshot);
                var response = await SendAuthorizedAsync(HttpMethod.Put, "/sync/settings", new StringContent(json, Encoding.UTF8, "application/json"));
                // A null response means no access token was available; it is logged as a failure
                // with an empty status.
                if (response?.IsSuccessStatusCode == true) { Log("PushSettings OK"); return; }
                Log($"PushSettings failed: {response?.StatusCode}");
            }
            catch (Exception ex) { Log("PushSettings error: " + ex.Message); }
        }

        public async Task PullSettingsAsync()
        {
            if (!_authService.IsAuthenticated) return;
            try
            {
                var response = await SendAuthorizedAsync(HttpMethod.Get, "/sync/settings");
                // A missing or non-success response leaves local settings untouched and is not
                // logged.
                if (response?.IsSuccessStatusCode != true) return;
                var result = JsonConvert.DeserializeObject<SyncSettingsResponse>(await response.Content.ReadAsStringAsync());
                // An absent or empty settings object means the server has nothing yet. The local
                // settings are uploaded instead, and nothing is applied locally.
                if (result?.Settings == null || result.Settings.Count == 0)
                {
                    await PushSettingsAsync();
                    return;
                }

                // Settings are loaded fresh, and only the keys the server sent are overwritten, so
                // local values for missing keys survive the pull.
                var settings = _settingsService.LoadSettings();
                ApplyApiToSettings(result.Settings, settings);
                _settingsService.SaveSettings(settings);
                Log("PullSettings OK");
                // Raised only after the merged settings are saved, so listeners can reload them
                // from disk.
                SettingsPulled?.Invoke();
            }
            catch (Exception ex) { Log("PullSettings error: " + ex.Message); }
        }

        // ==================== DICTIONARY ====================

        public async Task PushDictionaryAsync()
        {
            if (!_authService.IsAuthenticated) return;
            try
            {
                // Maps each local entry to the API shape: pronunciation becomes trigger and word
                // becomes replacement. The "General" category is sent as null, so a "General"
                // entry goes out with category null.
                var entries = _dictionaryService.Entries.Select(e => new ApiDictionaryEntry
                {
                    Trigger = e.Pronunciation,
                    Replacement = e.Word,
                    Category = e.Category == "General" ? null : e.Category,
                }).ToList();

                // Wrapped in an anonymous object so the JSON body is {"entries": [...]}, the same
                // shape the pull reads back.
                var payload = new { entries };
                var json = JsonConvert.SerializeObject(payload);
                var response = await SendAuthorizedAsync(HttpMethod.Put, "/sync/dictionary", new StringContent(json, Encoding.UTF8, "application/json"));
                if (response?.IsSuccessStatusCode == true) { Log($"PushDictionary OK ({entries.Count} entries)"); return; }
                Log($"PushDictionary failed: {response?.StatusCode}");
            }
            catch (Exception ex) { Log("PushDictionary error: " + ex.Message); }
        }

        public async Task PullDictionaryAsync()
        {
            if (!_authService.IsAuthenticated) return;
            try
            {
                var response = await SendAuthorizedAsync(HttpMethod.Get, "/sync/dictionary");
                if (response?.IsSuccessStatusCode != true) return;
                var result = JsonConvert.DeserializeObject<SyncDictionaryResponse>(await response.Content.ReadAsStringAsync());
                // An empty server list triggers an upload of the local dictionary; if both sides
                // are empty, an empty list is pushed.
                if (result?.Entries == null || result.Entries.Count == 0)
                {
                    await PushDictionaryAsync();
                    return;
                }
                // Reverses the push mapping. A null category comes back as "General", so the pair
                // round-trips.
                var entries = result.Entries.Select(e => new Models.DictionaryEntry
                {
                    Pronunciation = e.Trigger,
                    Word = e.Replacement,
                    Category = e.Category ?? "General",
                }).ToList();
                // Replaces the whole local dictionary rather than merging, so entries that exist
                // only locally are dropped.
                _dictionaryService.ReplaceAll(entries);
                Log($"PullDictionary OK ({entries.Count} entries)");
            }
            catch (Exception ex) { Log("PullDictionary error: " + ex.Message); }
        }

        // ==================== SNIPPETS ====================

        public async Task PushSnippetsAsync()
        {
            if (!_authService.IsAuthenticated) return;
            try
            {
                // Snippets map field for field, with no renaming or defaults.
                var entries = _snippetService.Snippets.Select(s => new ApiSnippetEntry
                {
                    Trigger = s.Trigger,
                    ExpandedText = s.ExpandedText,
                    Description = s.Description,
                }).ToList();

                var payload = new { entries };
                var json = JsonConvert.SerializeObject(payload);
                var response = await SendAuthorizedAsync(HttpMethod.Put, "/sync/snippets", new StringContent(json, Encoding.UTF8, "application/json"));
                if (response?.IsSuccessStatusCode == true) { Log($"PushSnippets OK ({entries.Count} entries)"); return; }
                Log($"PushSnippets failed: {response?.StatusCode}");
            }
            catch (Exception ex) { Log("PushSnippets error: " + ex.Message); }
        }

        public async Task PullSnippetsAsync()
        {
            if (!_authService.IsAuthenticated) return;
            try
            {
                var response = await SendAuthorizedAsync(HttpMethod.Get, "/sync/snippets");
                if (response?.IsSuccessStatusCode != true) return;
                var result = JsonConvert.DeserializeObject<SyncSnippetsResponse>(await response.Content.ReadAsStringAsync());
                if (result?.Entries == null || result.Entries.Count == 0)
                {
                    await PushSnippetsAsync();
                    return;
                }
                var mapped = result.Entries.Select(e => new Models.Snippet
                {
                    Trigger = e.Trigger,
                    ExpandedText = e.ExpandedText,
                    Description = e.Description,
                }).ToList();
                // Replaces the whole list, as with the dictionary, so local-only snippets are
                // dropped.
                _snippetService.ReplaceAll(mapped);
                Log($"PullSnippets OK ({mapped.Count} entries)");
            }
            catch (Exception ex) { Log("PullSnippets error: " + ex.Message); }
        }

        // ==================== TEXT EXPANSIONS ====================

        public async Task PushTextExpansionsAsync()
        {
            // Needs both a signed-in user and a text-expansion service set through
            // SetTextExpansionService.
            if (!_authService.IsAuthenticated || _textExpansionService == null) return;
            try
            {
                // Read once before mapping, so every entry in this push follows the same rule for
                // its Windows text.
                var windowsFieldKnown = _textExpansionService.WindowsTextFieldKnown;
                var entries = _textExpansionService.Items.Select(
                    item =>
                    {
                        // Null and empty Windows text are treated the same from here on.
                        var winText = item.ExpandedTextWindows ?? "";
                        // Until a pull has marked the Windows field as known, an empty Windows
                        // text is sent as JSON null rather than "". The attribute on
                        // ApiTextExpansionEntry keeps that null in the body. For example, an item
                        // with no Windows text sends null before the first successful pull and ""
                        // after it.
                        return new ApiTextExpansionEntry
                        {
                            Trigger = item.Trigger,
                            ExpandedText = item.ExpandedText,
                            ExpandedTextWindows = (!windowsFieldKnown && winText.Length == 0) ? null : winText,
                            Description = item.Description,
                            MatchBothLayouts = item.MatchBothLayouts,
                            IsEnabled = item.IsEnabled,
                        };
                    }).ToList();

                var payload = new { entries };
                var json = JsonConvert.SerializeObject(payload);
                var response = await SendAuthorizedAsync(
                    HttpMethod.Put, "/sync/text-expansions",
                    new StringContent(json, Encoding.UTF8, "application/json"));
                if (response?.IsSuccessStatusCode == true) { Log($"PushTextExpansions OK ({entries.Count} entries)"); return; }
                Log($"PushTextExpansions failed: {response?.StatusCode}");
            }
            catch (Exception ex) { Log("PushTextExpansions error: " + ex.Message); }
        }

        public async Task PullTextExpansionsAsync()
        {
            if (!_authService.IsAuthenticated || _textExpansionService == null) return;
            try
            {
                var response = await SendAuthorizedAsync(HttpMethod.Get, "/sync/text-expansions");
                if (response?.IsSuccessStatusCode != true) return;
                var result = JsonConvert.DeserializeObject<SyncTextExpansionsResponse>(await response.Content.ReadAsStringAsync());
                if (result?.Entries == null || result.Entries.Count == 0)
                {
                    await PushTextExpansionsAsync();
                    return;
                }
                // A null Windows text from the server becomes "". Layout and enabled flags the
                // server omits keep the DTO defaults of true.
                var mapped = result.Entries.Select(e => new Models.TextExpansionItem
                {
                    Trigger = e.Trigger,
                    ExpandedText = e.ExpandedText,
                    ExpandedTextWindows = e.ExpandedTextWindows ?? "",
                    Description = e.Description,
                    MatchBothLayouts = e.MatchBothLayouts,
                    IsEnabled = e.IsEnabled,
                }).ToList();
                // Replaces all expansions first, then marks the Windows field known, so later
                // pushes send empty Windows text as "" instead of null.
                _textExpansionService.ReplaceAllFromSync(mapped);
                _textExpansionService.MarkWindowsTextFieldKnown();
                // The second count covers only entries whose Windows text is neither null nor
                // empty.
                Log($"PullTextExpansions OK ({result.Entries.Count} entries, " +
                    $"с текстом для Windows: {result.Entries.Count(e => !string.IsNullOrEmpty(e.ExpandedTextWindows))})");
            }
            catch (Exception ex) { Log("PullTextExpansions error: " + ex.Message); }
        }

        // ==================== HELPERS ====================

        private async Task<HttpResponseMessage?> SendAuthorizedAsync(HttpMethod method, string endpoint, HttpContent? content = null)
        {
            // Without a token the request cannot be authorized. Null is returned without sending
            // anything, and callers treat it as a failed call.
            var token = _authService.GetAccessToken();
            if (string.IsNullOrEmpty(token)) return null;

            byte[]? contentBytes = null;
            string? contentMediaType = null;
            if (content != null)
            {
                // The body is read into bytes up front because a request message can be sent only
                // once; each attempt gets fresh content built from these bytes.
                contentBytes = await content.ReadAsByteArrayAsync();
                // Keeps the caller's content type, such as "application/json; charset=utf-8" from
                // StringContent, and falls back to plain "application/json" when none is set.
                contentMediaType = content.Headers.ContentType?.ToString() ?? "application/json";
            }

            // Returns null for requests without a body, such as GET. mediaType is non-null
            // whenever bytes are, because both are set together above.
            static HttpContent? CloneContent(byte[]? bytes, string? mediaType)
            {
                if (bytes == null) return null;
                var clone = new ByteArrayContent(bytes);
                clone.Headers.ContentType = MediaTypeHeaderValue.Parse(mediaType!);
                return clone;
            }

            var request = BuildRequest(method, endpoint, token, CloneContent(contentBytes, contentMediaType));
            var response = await _httpClient.SendAsync(request);

            // On a 401, the token is refreshed and the request is rebuilt and sent exactly once
            // more. If the refresh fails, or the retry also fails, that response is returned as it
            // is.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && await _authService.RefreshTokenAsync())
            {
                token = _authService.GetAccessToken();
                request = BuildRequest(method, endpoint, token, CloneContent(contentBytes, contentMediaType));
                response = await _httpClient.SendAsync(request);
            }
            return response;
        }

        private static HttpRequestMessage BuildRequest(HttpMethod method, string endpoint, string? token, HttpContent? content)
        {
            // Endpoint paths begin with "/", so they append directly to the base URL, which the
            // environment override can change.
            var request = new HttpRequestMessage(method, BaseUrl + endpoint);
            // token is non-empty here, because SendAuthorizedAsync returns before building a
            // request without one.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (content != null) request.Content = content;
            return request;
        }

        /// <summary>
        /// Keys are the API's camelCase names. Enums go out as their integer values; language, tone
        /// and provider pass through the mapping helpers below; lists and dictionaries are written
        /// as nested JSON.
        /// </summary>
        private static Dictionary<string, object?> SettingsToApi(Models.Settings s) => new()
        {
            ["recognitionLanguage"] = MapLanguageToApi(s.RecognitionLanguage),
            ["toneStyle"] = MapToneStyleToApi(s.ToneStyle),
            ["audioDucking"] = (int)s.AudioDuckingMode,
            ["duckingLevel"] = s.DuckingLevel,
            ["provider"] = MapProviderToApi(s.Provider),
            ["soundEnabled"] = s.PlaySoundOnStart,
            ["soundVolume"] = s.SoundVolume,
            ["overlayEnabled"] = s.ShowOverlay,
            ["overlayDuration"] = s.OverlayDuration,
            ["selectedMicrophone"] = s.SelectedMicrophone,
            ["audioQuality"] = s.AudioQuality,
            ["theme"] = s.Theme,
            ["insertMethod"] = (int)s.InsertMethod,
            ["enableTextExpansion"] = s.EnableTextExpansion,
            ["autoSwitchLayout"] = s.AutoSwitchLayoutAfterTranscription,
            ["useStreamingChunks"] = s.UseStreamingChunks,
            ["enableRealtimeStreaming"] = s.EnableRealtimeStreaming,
            ["translateLanguage"] = s.TranslateLanguage,
            ["interfaceLanguage"] = s.InterfaceLanguage,
            ["savedPrompts"] = s.SavedPrompts,
            ["postProcessTabOrder"] = s.PostProcessTabOrder,
            ["builtinToneExtraRules"] = s.BuiltinToneExtraRules,
            ["builtinToneOverrides"] = s.BuiltinToneOverrides,
            ["hiddenBuiltinTones"] = s.HiddenBuiltinTones,
        };

        /// <summary>
        /// Applies only keys that are present and of a usable type; every other setting keeps its
        /// current local value. Json.NET yields whole numbers as long, fractions as double, arrays
        /// as JArray and objects as JObject, so numbers go through Convert and collections through
        /// type checks. A value Convert cannot handle throws out to PullSettingsAsync, which logs
        /// it and skips the save.
        /// </summary>
        private static void ApplyApiToSettings(Dictionary<string, object?> api, Models.Settings s)
        {
            if (api.TryGetValue("recognitionLanguage", out var v) && v is string rl) s.RecognitionLanguage = MapLanguageFromApi(rl);
            if (api.TryGetValue("toneStyle", out v) && v is string ts) s.ToneStyle = MapToneStyleFromApi(ts);
            if (api.TryGetValue("audioDucking", out v)) s.AudioDuckingMode = (DuckingMode)Convert.ToInt32(v);
            // Clamped to 0–100, so a server value of 150 becomes 100.
            if (api.TryGetValue("duckingLevel", out v)) s.DuckingLevel = Math.Clamp(Convert.ToInt32(v), 0, 100);
            if (api.TryGetValue("provider", out v) && v is string p) s.Provider = MapProviderFromApi(p);
            if (api.TryGetValue("soundEnabled", out v)) s.PlaySoundOnStart = Convert.ToBoolean(v);
            // Accepts integer or fractional values: 72.6 rounds to 73, and the result is clamped
            // to 0–100.
            if (api.TryGetValue("soundVolume", out v)) s.SoundVolume = Math.Clamp(Convert.ToInt32(Math.Round(Convert.ToDouble(v))), 0, 100);
            if (api.TryGetValue("overlayEnabled", out v)) s.ShowOverlay = Convert.ToBoolean(v);
            // Kept between 500 and 10000, so 20000 becomes 10000 and 100 becomes 500.
            if (api.TryGetValue("overlayDuration", out v)) s.OverlayDuration = Math.Clamp(Convert.ToInt32(v), 500, 10_000);
            // Blank or whitespace microphone names are ignored, so the current selection is kept.
            if (api.TryGetValue("selectedMicrophone", out v) && v is string mic && !string.IsNullOrWhiteSpace(mic)) s.SelectedMicrophone = mic;
            // Only the four listed quality names are accepted; any other string leaves the local
            // value unchanged.
            if (api.TryGetValue("audioQuality", out v) && v is string aq && aq is "fast" or "balanced" or "high" or "best") s.AudioQuality = aq;
            if (api.TryGetValue("theme", out v) && v is string th) s.Theme = th;
            if (api.TryGetValue("insertMethod", out v)) s.InsertMethod = (TextInsertMethod)Convert.ToInt32(v);
            if (api.TryGetValue("enableTextExpansion", out v)) s.EnableTextExpansion = Convert.ToBoolean(v);
            if (api.TryGetValue("autoSwitchLayout", out v)) s.AutoSwitchLayoutAfterTranscription = Convert.ToBoolean(v);
            if (api.TryGetValue("useStreamingChunks", out v)) s.UseStreamingChunks = Convert.ToBoolean(v);
            if (api.TryGetValue("enableRealtimeStreaming", out v)) s.EnableRealtimeStreaming = Convert.ToBoolean(v);
            if (api.TryGetValue("translateLanguage", out v) && v is string tl) s.TranslateLanguage = tl;
            if (api.TryGetValue("interfaceLanguage", out v) && v is string il) s.InterfaceLanguage = il;
            if (api.TryGetValue("savedPrompts", out v) && v is JArray savedPromptsArray)
            {
                // Each list or dictionary is converted separately, and a failed conversion is
                // swallowed, so one malformed collection does not block the rest.
                try { var prompts = savedPromptsArray.ToObject<List<SavedPrompt>>(); if (prompts != null) s.SavedPrompts = prompts; } catch { }
            }
            if (api.TryGetValue("postProcessTabOrder", out v) && v is JArray tabOrderArray)
            {
                try { var order = tabOrderArray.ToObject<List<string>>(); if (order != null) s.PostProcessTabOrder = order; } catch { }
            }
            if (api.TryGetValue("builtinToneExtraRules", out v) && v is JObject builtinExtraObj)
            {
                try { var d = builtinExtraObj.ToObject<Dictionary<string, string>>(); if (d != null) s.BuiltinToneExtraRules = d; } catch { }
            }
            if (api.TryGetValue("builtinToneOverrides", out v) && v is JObject builtinOverridesObj)
            {
                try { var d = builtinOverridesObj.ToObject<Dictionary<string, string>>(); if (d != null) s.BuiltinToneOverrides = d; } catch { }
            }
            if (api.TryGetValue("hiddenBuiltinTones", out v) && v is JArray hiddenArray)
            {
                try { var list = hiddenArray.ToObject<List<string>>(); if (list != null) s.HiddenBuiltinTones = list; } catch { }
            }
        }

        /// <summary>
        /// Case-insensitive through ToLower, and accepts English or Russian language names:
        /// "English" becomes "english" and then "en". Null, empty or unknown names fall back to
        /// "ru".
        /// </summary>
        private static string MapLanguageToApi(string lang) => (lang ?? "").ToLower() switch
        { "russian" or "русский" => "ru", "english" or "английский" => "en", "german" or "немецкий" => "de", "french" or "французский" => "fr", "spanish" or "испанский" => "es", "italian" or "итальянский" => "it", "portuguese" or "португальский" => "pt", "chinese" or "китайский" => "zh", "japanese" or "японский" => "ja", "korean" or "корейский" => "ko", _ => "ru" };
        /// <summary>
        /// Returns the English name for a code, so "en" gives "English"; any unknown code gives
        /// "Russian".
        /// </summary>
        private static string MapLanguageFromApi(string code) => code switch { "ru" => "Russian", "en" => "English", "de" => "German", "fr" => "French", "es" => "Spanish", "it" => "Italian", "pt" => "Portuguese", "zh" => "Chinese", "ja" => "Japanese", "ko" => "Korean", _ => "Russian" };
        /// <summary>
        /// ToneStyle.None is sent as "raw" and ToneStyle.Neutral as "none".
        /// </summary>
        private static string MapToneStyleToApi(ToneStyle ts) => ts switch { ToneStyle.None => "raw", ToneStyle.Neutral => "none", ToneStyle.Formal => "formal", ToneStyle.Casual => "informal", ToneStyle.Concise => "concise", ToneStyle.Cultured => "cultured", ToneStyle.Readable => "readable", _ => "none" };
        /// <summary>
        /// "none" has no case of its own and falls through to Neutral, as does any unknown string.
        /// So Neutral round-trips through "none" and None through "raw".
        /// </summary>
        private static ToneStyle MapToneStyleFromApi(string s) => s switch { "raw" => ToneStyle.None, "formal" => ToneStyle.Formal, "informal" => ToneStyle.Casual, "concise" => ToneStyle.Concise, "cultured" => ToneStyle.Cultured, "readable" => ToneStyle.Readable, _ => ToneStyle.Neutral };
        /// <summary>
        /// Two providers have their own codes; every other value, including the default member, is
        /// sent as the fallback code.
        /// </summary>
        private static string MapProviderToApi(TranscriptionProvider p) => p switch { TranscriptionProvider.GroqCerebras => "groq-cerebras", TranscriptionProvider.OpenAIWhisper => "openai", _ => "groq" };
        /// <summary>
        /// Unknown codes become the fallback provider member, so any string still yields a valid
        /// setting.
        /// </summary>
        private static TranscriptionProvider MapProviderFromApi(string s) => s switch { "groq-cerebras" => TranscriptionProvider.GroqCerebras, "openai" => TranscriptionProvider.OpenAIWhisper, _ => TranscriptionProvider.GroqOpenAI };

        // ==================== DTO ====================

        private class SyncSettingsResponse
        {
            /// <summary>
            /// Deserialized as a loose dictionary, so ApplyApiToSettings can skip unknown or
            /// missing keys one by one.
            /// </summary>
            [JsonProperty("settings")]
            public Dictionary<string, object?>? Settings { get; set; }

            [JsonProperty("updated_at")]
            public DateTime? UpdatedAt { get; set; }
        }

        private class SyncDictionaryResponse
        {
            [JsonProperty("entries")]
            public List<ApiDictionaryEntry>? Entries { get; set; }
        }

        private class SyncSnippetsResponse
        {
            [JsonProperty("entries")]
            public List<ApiSnippetEntry>? Entries { get; set; }
        }

        /// <summary>
        /// Wire shape of one dictionary entry; the JsonProperty names fix the JSON keys for both
        /// push and pull.
        /// </summary>
        private class ApiDictionaryEntry
        {
            [JsonProperty("trigger")]
            public string Trigger { get; set; } = "";

            [JsonProperty("replacement")]
            public string Replacement { get; set; } = "";

            [JsonProperty("category")]
            public string? Category { get; set; }
        }

        /// <summary>
        /// Wire shape of one snippet; description may be null in either direction.
        /// </summary>
        private class ApiSnippetEntry
        {
            [JsonProperty("trigger")]
            public string Trigger { get; set; } = "";

            [JsonProperty("expanded_text")]
            public string ExpandedText { get; set; } = "";

            [JsonProperty("description")]
            public string? Description { get; set; }
        }

        private class SyncTextExpansionsResponse
        {
            [JsonProperty("entries")]
            public List<ApiTextExpansionEntry>? Entries { get; set; }
        }

        private class ApiTextExpansionEntry
        {
            [JsonProperty("trigger")]
            public string Trigger { get; set; } = "";

            [JsonProperty("expanded_text")]
            public string ExpandedText { get; set; } = "";

            /// <summary>
            /// NullValueHandling.Include writes null as an explicit JSON null instead of omitting
            /// the key. PushTextExpansionsAsync sends that null while the Windows field is not yet
            /// known.
            /// </summary>
            [JsonProperty("expanded_text_windows", NullValueHandling = NullValueHandling.Include)]
            public string? ExpandedTextWindows { get; set; } = "";

            [JsonProperty("description")]
            public string? Description { get; set; }

            /// <summary>
            /// Defaults to true when the server omits the field; IsEnabled below behaves the same
            /// way.
            /// </summary>
            [JsonProperty("match_both_layouts")]
            public bool MatchBothLayouts { get; set; } = true;

            [JsonProperty("is_enabled")]
            public bool IsEnabled { get; set; } = true;
        }
    }
}
