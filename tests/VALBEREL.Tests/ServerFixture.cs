using VALBEREL.Server;
using VALBEREL.Services;
using Xunit;

namespace VALBEREL.Tests;

/// <summary>Один стенд сервера на всю коллекцию "server"; VALBEREL_API_BASE_URL указывает на него.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public StandInServer Server { get; private set; } = null!;
    public ServerState State => Server.State;

    public async Task InitializeAsync()
    {
        Server = await StandInServer.StartAsync();
        Environment.SetEnvironmentVariable("VALBEREL_API_BASE_URL", Server.BaseUrl);
    }

    public async Task DisposeAsync() => await Server.DisposeAsync();

    /// <summary>Переходит по последней ссылке подтверждения из письма на email.</summary>
    public async Task FollowVerificationLinkAsync(string email)
    {
        using var http = new HttpClient();
        (await http.GetAsync(State.Mails.Last(m => m.To == email && m.Link != null).Link)).EnsureSuccessStatusCode();
    }

    /// <summary>Новый подтверждённый аккаунт, вход через AuthService.Instance. Возвращает email.</summary>
    public async Task<string> SignInNewAccountAsync(string password = "secret-1")
    {
        var email = $"u{Guid.NewGuid():N}@example.com";
        var (ok, error) = await AuthService.Instance.RegisterAsync(email, password, null, null);
        Assert.True(ok, error);
        await FollowVerificationLinkAsync(email);
        (ok, error) = await AuthService.Instance.LoginAsync(email, password);
        Assert.True(ok, error);
        return email;
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }
