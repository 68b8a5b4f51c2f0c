using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALBEREL.Models;

namespace VALBEREL.Services;

/// <summary>Токены сессии. ExpiresAt — момент истечения access token в UTC.</summary>
public class AuthToken
{
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime ExpiresAt { get; set; }
}

/// <summary>Состояние входа: пользователь и токены (сохраняется в auth.json).</summary>
public class AuthState
{
    public User? User { get; set; }
    public AuthToken? Token { get; set; }
}

/// <summary>
/// Аккаунт на сервере: вход по email/паролю и через Telegram, регистрация, подтверждение email, сброс пароля,
/// обновление access token. Вход хранится в %LOCALAPPDATA%\Valberel\auth.json — после перезапуска пользователь
/// остаётся в аккаунте. Методы не бросают: сетевые ошибки возвращаются текстом.
/// </summary>
public class AuthService
{
    private static readonly string LogFilePath = SettingsService.GetLogFilePath("VALBEREL_debug.log");
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static string AuthPath => Path.Combine(SettingsService.DataFolder, "auth.json");

    public static AuthService Instance { get; } = new();

    public AuthState AuthState { get; private set; }
    public User? CurrentUser => AuthState.User;
    public bool IsAuthenticated => !string.IsNullOrEmpty(AuthState.Token?.AccessToken);

    /// <summary>Вход, выход или данные пользователя изменились (может прийти из любого потока).</summary>
    public event Action? AuthStateChanged;

    internal AuthService()
    {
        AuthState = SettingsService.ReadJson<AuthState>(AuthPath) ?? new AuthState();
    }

    public Task<(bool, string?)> LoginAsync(string email, string password) =>
        CallAsync("/auth/login", new { email, password }, signIn: true, unverifiedEmail: email);

    /// <summary>Создаёт неподтверждённый аккаунт; сервер отправляет письмо со ссылкой. Вход не выполняется.</summary>
    public Task<(bool, string?)> RegisterAsync(string email, string password, string? displayName, string? referralCode) =>
        CallAsync("/auth/register", new { email, password, display_name = displayName, referral_code = referralCode });

    public Task<(bool, string?)> ResendVerificationAsync(string email) =>
        CallAsync("/auth/resend-verification", new { email });

    public Task<(bool, string?)> RequestPasswordResetAsync(string email) =>
        CallAsync("/auth/password-reset", new { email });

    /// <summary>Вход по одноразовому токену от Telegram-бота.</summary>
    public Task<(bool, string?)> TelegramTokenAuthAsync(string token) =>
        CallAsync("/auth/telegram", new { token }, signIn: true);

    public string? GetAccessToken() => AuthState.Token?.AccessToken;

    /// <summary>
    /// Новый access token по refresh token. false — не удалось: при временном сбое старый токен остаётся,
    /// при отказе сервера (сессия отозвана) выполняется выход.
    /// </summary>
    public async Task<bool> RefreshTokenAsync()
    {
        var refreshToken = AuthState.Token?.RefreshToken;
        if (string.IsNullOrEmpty(refreshToken)) return false;
        try
        {
            var (status, json) = await PostAsync("/auth/refresh", new { refresh_token = refreshToken });
            if (IsSuccess(status) && json != null)
            {
                SignIn(json);
                return true;
            }
            Log($"Refresh HTTP {(int)status}");
            if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) Logout();
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log($"Refresh failed (keeping old token): {ex.Message}");
            return false;
        }
    }

    /// <summary>Перечитывает auth.json: вход, выполненный другим запуском программы (--auth-token).
    /// Возвращает true и сообщает AuthStateChanged, если access token сменился.</summary>
    public bool Reload()
    {
        var state = SettingsService.ReadJson<AuthState>(AuthPath) ?? new AuthState();
        if (state.Token?.AccessToken == AuthState.Token?.AccessToken) return false;
        AuthState = state;
        AuthStateChanged?.Invoke();
        return true;
    }

    public void Logout()
    {
        AuthState = new AuthState();
        File.Delete(AuthPath);
        Log("Logout");
        AuthStateChanged?.Invoke();
    }

    /// <summary>Счётчик слов за неделю из ответа сервера распознавания — карточка аккаунта остаётся актуальной.</summary>
    public void UpdateWeeklyWords(int used, int limit)
    {
        var user = AuthState.User;
        if (user == null) return;
        (user.WeeklyWordsUsed, user.WeeklyWordsLimit) = (used, limit);
        SettingsService.WriteJson(AuthPath, AuthState);
        AuthStateChanged?.Invoke();
    }

    private async Task<(bool, string?)> CallAsync(string path, object body, bool signIn = false, string? unverifiedEmail = null)
    {
        try
        {
            var (status, json) = await PostAsync(path, body);
            if (IsSuccess(status))
            {
                if (signIn && json != null) SignIn(json);
                return (true, null);
            }
            Log($"{path} HTTP {(int)status}");
            if (unverifiedEmail != null && json?.SelectToken("detail.error")?.ToString() == "email_not_verified")
                return (false, "EMAIL_NOT_VERIFIED:" + unverifiedEmail);
            return (false, json?.SelectToken("detail.message")?.ToString() ?? $"Ошибка сервера ({(int)status})");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log($"{path} failed: {ex.Message}");
            return (false, "Нет связи с сервером. Проверьте подключение к интернету.");
        }
    }

    private static async Task<(HttpStatusCode, JObject?)> PostAsync(string path, object body)
    {
        using var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        using var response = await HttpClient.PostAsync(TranscriptionService.ApiBaseUrl + path, content);
        var text = await response.Content.ReadAsStringAsync();
        // Тело может быть HTML от шлюза — JSON разбираем, только если оно похоже на объект.
        return (response.StatusCode, text.TrimStart().StartsWith("{") ? JObject.Parse(text) : null);
    }

    private static bool IsSuccess(HttpStatusCode status) => (int)status is >= 200 and < 300;

    /// <summary>Ответ с токенами: {access_token, refresh_token, expires_in, user}.</summary>
    private void SignIn(JObject json)
    {
        AuthState = new AuthState
        {
            User = json["user"]?.ToObject<User>(),
            Token = new AuthToken
            {
                AccessToken = json["access_token"]?.ToString(),
                RefreshToken = json["refresh_token"]?.ToString() ?? AuthState.Token?.RefreshToken,
                ExpiresAt = DateTime.UtcNow.AddSeconds(json["expires_in"]?.ToObject<int>() ?? 0)
            }
        };
        SettingsService.WriteJson(AuthPath, AuthState);
        Log($"Signed in: {AuthState.User?.Email}");
        AuthStateChanged?.Invoke();
    }

    private static void Log(string message)
    {
        try { SettingsService.AppendLog(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] AUTH: {message}\n"); } catch { }
    }
}
