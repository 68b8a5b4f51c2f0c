using VALBEREL.Services;
using Xunit;

namespace VALBEREL.Tests;

[Collection("server")]
public class AuthServiceTests(ServerFixture server)
{
    [Fact]
    public async Task RegisterVerifySignInSurvivesRestartAndLogout()
    {
        var auth = AuthService.Instance;
        var email = $"a{Guid.NewGuid():N}@example.com";
        Assert.Equal((true, null), await auth.RegisterAsync(email, "pw-12345", "Аня", null));
        Assert.Equal((false, "EMAIL_NOT_VERIFIED:" + email), await auth.LoginAsync(email, "pw-12345"));
        Assert.Equal((true, null), await auth.ResendVerificationAsync(email));
        await server.FollowVerificationLinkAsync(email);
        Assert.Equal((true, null), await auth.RequestPasswordResetAsync(email));

        Assert.Equal((true, null), await auth.LoginAsync(email, "pw-12345"));
        Assert.Equal((email, "free", 2000), (auth.CurrentUser!.Email, auth.CurrentUser.Plan, auth.CurrentUser.WeeklyWordsLimit));
        Assert.True(auth.AuthState.Token!.ExpiresAt > DateTime.UtcNow.AddMinutes(10));
        var restarted = new AuthService();
        Assert.Equal((true, email), (restarted.IsAuthenticated, restarted.CurrentUser?.Email));

        var changed = 0;
        Action onChanged = () => changed++;
        auth.AuthStateChanged += onChanged;
        auth.Logout();
        auth.AuthStateChanged -= onChanged;
        Assert.Equal((false, null, 1), (auth.IsAuthenticated, auth.GetAccessToken(), changed));
        Assert.False(new AuthService().IsAuthenticated);
    }

    [Fact]
    public async Task TelegramTokenSignsInOnceAndFailuresComeBackAsMessages()
    {
        var auth = AuthService.Instance;
        var email = await server.SignInNewAccountAsync();
        Assert.Equal((false, "Неверный email или пароль"), await auth.LoginAsync(email, "wrong"));
        auth.Logout();

        var token = server.State.MintTelegramToken(email);
        Assert.Equal((true, null), await auth.TelegramTokenAuthAsync(token));
        Assert.Equal(email, auth.CurrentUser?.Email);
        Assert.False((await auth.TelegramTokenAuthAsync(token)).Item1);
        Assert.Equal(email, auth.CurrentUser?.Email); // отказ не выходит из аккаунта

        Environment.SetEnvironmentVariable("VALBEREL_API_BASE_URL", "http://127.0.0.1:1");
        try { Assert.Equal((false, "Нет связи с сервером. Проверьте подключение к интернету."), await auth.LoginAsync(email, "x")); }
        finally { Environment.SetEnvironmentVariable("VALBEREL_API_BASE_URL", server.Server.BaseUrl); }
    }
}
