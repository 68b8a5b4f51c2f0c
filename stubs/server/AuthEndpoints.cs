// Стенд сервера VALBEREL: аккаунты (регистрация с письмом-подтверждением, вход, refresh, сброс пароля, Telegram).
namespace VALBEREL.Server;

internal record RegisterRequest(string? Email, string? Password, string? DisplayName, string? ReferralCode);
internal record CredentialsRequest(string? Email, string? Password);
internal record TokenRequest(string? RefreshToken, string? Token);

internal static class AuthEndpoints
{
    public static void Map(WebApplication app, ServerState s)
    {
        app.MapPost("/auth/register", (RegisterRequest r, HttpRequest req) =>
        {
            if (string.IsNullOrWhiteSpace(r.Email) || string.IsNullOrEmpty(r.Password))
                return StandInServer.Error(400, "invalid_request", "Укажите email и пароль");
            lock (s.Sync)
            {
                if (s.FindAccount(r.Email) != null)
                    return StandInServer.Error(409, "email_exists", "Аккаунт с таким email уже существует");
                SendVerification(s, s.CreateAccount(r.Email.Trim(), r.Password, r.DisplayName), req);
            }
            return Results.Json(new { success = true, message = "Письмо для подтверждения отправлено на " + r.Email.Trim() });
        });

        app.MapGet("/auth/verify", (string? token) =>
        {
            lock (s.Sync)
            {
                if (token == null || !s.VerifyTokens.TryGetValue(token, out var id))
                    return Results.Text("Ссылка недействительна", "text/plain; charset=utf-8", statusCode: 400);
                s.AccountById(id)!.Verified = true;
            }
            return Results.Text("Email подтверждён. Теперь можно войти в VALBEREL.", "text/plain; charset=utf-8");
        });

        app.MapPost("/auth/resend-verification", (CredentialsRequest r, HttpRequest req) =>
        {
            lock (s.Sync)
            {
                var a = r.Email == null ? null : s.FindAccount(r.Email);
                if (a == null) return StandInServer.Error(400, "not_found", "Аккаунт не найден");
                if (a.Verified) return StandInServer.Error(400, "already_verified", "Email уже подтверждён");
                SendVerification(s, a, req);
            }
            return Results.Json(new { success = true, message = "Письмо отправлено повторно" });
        });

        app.MapPost("/auth/login", (CredentialsRequest r) =>
        {
            lock (s.Sync)
            {
                var a = r.Email == null ? null : s.FindAccount(r.Email);
                if (a == null || a.Password != r.Password)
                    return StandInServer.Error(401, "invalid_credentials", "Неверный email или пароль");
                if (!a.Verified)
                    return StandInServer.Error(403, "email_not_verified", "Подтвердите email по ссылке из письма", a.Email);
                return Tokens(s, a);
            }
        });

        app.MapPost("/auth/refresh", (TokenRequest r) =>
        {
            lock (s.Sync)
                return r.RefreshToken != null && s.RefreshTokens.TryGetValue(r.RefreshToken, out var id)
                    ? Tokens(s, s.AccountById(id)!, r.RefreshToken)
                    : StandInServer.Error(401, "invalid_refresh_token", "Сессия истекла, войдите снова");
        });

        app.MapPost("/auth/password-reset", (CredentialsRequest r) =>
        {
            lock (s.Sync)
            {
                var a = r.Email == null ? null : s.FindAccount(r.Email);
                if (a != null)
                    s.Send(new Mail(a.Email, "Сброс пароля VALBEREL",
                        "Получен запрос на сброс пароля. Если это были не вы, просто проигнорируйте письмо.", null));
            }
            return Results.Json(new { success = true, message = "Если аккаунт существует, письмо для сброса пароля отправлено" });
        });

        app.MapGet("/auth/me", (HttpRequest req) =>
        {
            var a = s.Authorize(req);
            if (a == null) return StandInServer.Unauthorized();
            lock (s.Sync) return Results.Json(User(a));
        });

        app.MapPost("/auth/telegram", (TokenRequest r) =>
        {
            lock (s.Sync)
            {
                if (r.Token == null || !s.TelegramTokens.Remove(r.Token, out var id))
                    return StandInServer.Error(401, "invalid_token", "Ссылка входа через Telegram недействительна");
                return Tokens(s, s.AccountById(id)!);
            }
        });

        // Бота входа через Telegram здесь нет: человек берёт у стенда то, что дал бы бот, — одноразовый токен
        // и командную строку, которую открыла бы ссылка бота; они пишутся в журнал сервера, как письма.
        app.MapPost("/auth/telegram/bot", (CredentialsRequest r) =>
        {
            lock (s.Sync)
                if (r.Email == null || s.FindAccount(r.Email) == null)
                    return StandInServer.Error(400, "not_found", "Аккаунт не найден");
            var command = "VALBEREL.exe --auth-token " + s.MintTelegramToken(r.Email);
            app.Logger.LogInformation("Вход через Telegram для {Email}: {Command}", r.Email, command);
            return Results.Text(command, "text/plain; charset=utf-8");
        });
    }

    private static void SendVerification(ServerState s, Account a, HttpRequest req)
    {
        var token = ServerState.NewToken();
        s.VerifyTokens[token] = a.Id;
        var link = $"{StandInServer.BaseOf(req)}/auth/verify?token={token}";
        s.Send(new Mail(a.Email, "Подтверждение email VALBEREL", "Подтвердите email, перейдя по ссылке: " + link, link));
    }

    private static IResult Tokens(ServerState s, Account a, string? refreshToken = null)
    {
        var access = ServerState.NewToken();
        s.AccessTokens[access] = (a.Id, DateTime.UtcNow + s.AccessTokenLifetime);
        refreshToken ??= ServerState.NewToken();
        s.RefreshTokens[refreshToken] = a.Id;
        return Results.Json(new
        {
            access_token = access, refresh_token = refreshToken, token_type = "bearer",
            expires_in = (int)s.AccessTokenLifetime.TotalSeconds, user = User(a),
        });
    }

    internal static object User(Account a)
    {
        ServerState.RollWeek(a);
        return new
        {
            id = a.Id, email = a.Email, display_name = a.DisplayName, plan = a.Plan,
            weekly_words_used = a.WeeklyWordsUsed, weekly_words_limit = a.WeeklyWordsLimit, referral_code = a.ReferralCode,
        };
    }
}
