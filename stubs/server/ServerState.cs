// Состояние стенда сервера VALBEREL в памяти: аккаунты, токены, письма, счётчики слов, синхронизированные
// данные, файловые задания, отчёты об ошибках и пакет обновления. Всё меняется под блокировкой Sync;
// тесты читают и меняют его напрямую (письма, отчёты, тариф, токен Telegram).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace VALBEREL.Server;

/// <summary>Письмо, которое настоящий сервер отправил бы по почте.</summary>
public sealed record Mail(string To, string Subject, string Body, string? Link);

/// <summary>Отчёт об ошибке клиента (POST /errors/report).</summary>
public sealed record ErrorReport(string? Category, string? Code, string? Message, JsonObject? Context, string? AppVersion, string? Platform);

/// <summary>Пакет обновления: zip, его версия и заметки; SHA-256 вычисляется из zip.</summary>
public sealed record UpdatePackage(byte[] Zip, string Version, string? ReleaseNotes)
{
    public string Sha256 { get; init; } = Convert.ToHexString(SHA256.HashData(Zip)).ToLowerInvariant();
}

public sealed class Account
{
    public int Id { get; init; }
    public string Email { get; init; } = "";
    public string Password { get; set; } = "";
    public string? DisplayName { get; set; }
    public bool Verified { get; set; }
    public string Plan { get; set; } = "free";
    public int WeeklyWordsLimit { get; set; } = ServerState.FreeWeeklyWords;
    public int WeeklyWordsUsed { get; set; }
    public int DailyFileMinutesLimit { get; set; } = ServerState.FreeDailyFileMinutes;
    public string ReferralCode { get; init; } = "";
    internal DateTime WeekStart;
    internal JsonObject? Settings;
    internal DateTime? SettingsUpdatedAt;
    internal readonly Dictionary<string, JsonArray> Synced = new();
}

internal sealed class FileJob
{
    public required string Id;
    public required int AccountId;
    public required string Filename;
    public required int DurationSeconds;
    public required string Text;
    public required DateTime CreatedAt;

    // Задание идёт само: queued первую секунду, processing до третьей, затем done.
    public object ToJson(DateTime now)
    {
        var t = (now - CreatedAt).TotalSeconds;
        var (status, progress) = t < 1 ? ("queued", 0) : t < 3 ? ("processing", (int)((t - 1) * 50)) : ("done", 100);
        return new
        {
            id = Id, status, filename = Filename, progress, duration_seconds = DurationSeconds,
            text = status == "done" ? Text : null, error = (string?)null, created_at = CreatedAt,
        };
    }
}

public sealed class ServerState
{
    public const int FreeWeeklyWords = 2000;
    public const int FreeDailyFileMinutes = 30;

    internal readonly object Sync = new();
    internal readonly List<Account> Accounts = new();
    internal readonly List<Mail> SentMails = new();
    internal readonly List<ErrorReport> Reports = new();
    internal readonly List<FileJob> Jobs = new();
    internal readonly Dictionary<string, (int AccountId, DateTime ExpiresAt)> AccessTokens = new();
    internal readonly Dictionary<string, int> RefreshTokens = new(), VerifyTokens = new(), TelegramTokens = new();

    public TimeSpan AccessTokenLifetime { get; set; }
    public int MaxFileSizeMb { get; set; }
    public UpdatePackage? Update { get; set; }

    internal ServerState(StandInOptions options)
    {
        AccessTokenLifetime = options.AccessTokenLifetime;
        MaxFileSizeMb = options.MaxFileSizeMb;
        if (options.UpdateZipPath != null)
        {
            var version = options.UpdateVersion ?? throw new ArgumentException("К пакету обновления нужна версия (--update-version)");
            Update = new UpdatePackage(File.ReadAllBytes(options.UpdateZipPath), version, options.UpdateReleaseNotes);
        }
    }

    public IReadOnlyList<Mail> Mails { get { lock (Sync) return SentMails.ToList(); } }
    public IReadOnlyList<ErrorReport> ErrorReports { get { lock (Sync) return Reports.ToList(); } }

    /// <summary>Живой объект аккаунта (тест может поменять, например, WeeklyWordsUsed).</summary>
    public Account? FindAccount(string email)
    {
        lock (Sync) return Accounts.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Смена тарифа — только вызовом теста; сам сервер создаёт каждый аккаунт на бесплатном тарифе.</summary>
    public void SetPlan(string email, string plan, int weeklyWordsLimit, int dailyFileMinutesLimit = FreeDailyFileMinutes)
    {
        lock (Sync)
        {
            var a = FindAccount(email) ?? throw new ArgumentException("Нет аккаунта " + email);
            (a.Plan, a.WeeklyWordsLimit, a.DailyFileMinutesLimit) = (plan, weeklyWordsLimit, dailyFileMinutesLimit);
        }
    }

    /// <summary>Одноразовый токен входа через Telegram (его выдаёт бот, которого здесь нет).</summary>
    public string MintTelegramToken(string email)
    {
        lock (Sync)
        {
            var a = FindAccount(email) ?? throw new ArgumentException("Нет аккаунта " + email);
            var token = NewToken();
            TelegramTokens[token] = a.Id;
            return token;
        }
    }

    /// <summary>Все выданные access-токены истекают сейчас (клиент увидит 401 и обновит токен).</summary>
    public void ExpireAccessTokens()
    {
        lock (Sync)
            foreach (var key in AccessTokens.Keys.ToList())
                AccessTokens[key] = AccessTokens[key] with { ExpiresAt = DateTime.UtcNow };
    }

    /// <summary>«Отправка» письма: оно остаётся в Mails и пишется в журнал сервера (там его видит человек).</summary>
    internal void Send(Mail mail)
    {
        SentMails.Add(mail);
        MailSent?.Invoke(mail);
    }

    internal Action<Mail>? MailSent;

    internal static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    internal Account CreateAccount(string email, string password, string? displayName)
    {
        var a = new Account
        {
            Id = Accounts.Count + 1, Email = email, Password = password, DisplayName = displayName,
            ReferralCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)), WeekStart = CurrentWeekStart(),
        };
        Accounts.Add(a);
        return a;
    }

    internal Account? AccountById(int id) => Accounts.FirstOrDefault(a => a.Id == id);

    /// <summary>Аккаунт по заголовку Authorization: Bearer с действующим access-токеном.</summary>
    internal Account? Authorize(HttpRequest req)
    {
        var header = req.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        lock (Sync)
            return AccessTokens.TryGetValue(header[7..].Trim(), out var t) && t.ExpiresAt > DateTime.UtcNow ? AccountById(t.AccountId) : null;
    }

    internal static DateTime CurrentWeekStart()
    {
        var today = DateTime.UtcNow.Date;
        return today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
    }

    /// <summary>Новая неделя — счётчик слов с нуля.</summary>
    internal static void RollWeek(Account a)
    {
        var week = CurrentWeekStart();
        if (a.WeekStart < week) (a.WeekStart, a.WeeklyWordsUsed) = (week, 0);
    }
}
