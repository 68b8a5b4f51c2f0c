using Newtonsoft.Json;

namespace VALBEREL.Models;

/// <summary>
/// Пользователь сервера (JSON ответа /auth/me и /auth/login, snake_case).
/// </summary>
public class User
{
    [JsonProperty("email")]
    public string? Email { get; set; }

    [JsonProperty("display_name")]
    public string? DisplayName { get; set; }

    [JsonProperty("plan")]
    public string Plan { get; set; } = "free"; // free / pro / premium

    [JsonProperty("weekly_words_used")]
    public int WeeklyWordsUsed { get; set; }

    [JsonProperty("weekly_words_limit")]
    public int WeeklyWordsLimit { get; set; }

    [JsonProperty("referral_code")]
    public string? ReferralCode { get; set; }
}
