using Dramedor.Connector.Configuration;
using Dramedor.Connector.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramedor.Connector.Tests;

public class SecretsAndTokensTests
{
    [Fact]
    public void SecretStoreKeepsValuesEncryptedAndEnforcesTheNameRule()
    {
        File.Delete(Path.Combine(AppContext.BaseDirectory, "connector.secrets"));
        var store = new WindowsSecretStore();

        store.Set("R2_PASSWORD", "hasło-123");

        Assert.True(new WindowsSecretStore().TryGet("r2_password", out var value));
        Assert.Equal("hasło-123", value);
        Assert.DoesNotContain("hasło", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "connector.secrets")));
        Assert.Equal(["R2_PASSWORD"], store.GetNames());
        Assert.Throws<ArgumentException>(() => store.Set("bad name", "x"));
        Assert.True(store.Delete("R2_PASSWORD"));
        Assert.False(store.Delete("R2_PASSWORD"));
        Assert.Empty(store.GetNames());
    }

    [Fact]
    public async Task TokenIsReusedThenRefreshedAndLoginFollowsARejectedRefresh()
    {
        var client = new FakeAuthenticationClient();
        var provider = new AccessTokenProvider(client, NullLogger<AccessTokenProvider>.Instance);

        var first = await provider.GetAccessTokenAsync(false, CancellationToken.None);
        Assert.Equal(first, await provider.GetAccessTokenAsync(false, CancellationToken.None));
        Assert.Equal((1, 0), (client.Logins, client.Refreshes));

        client.Lifetime = TimeSpan.FromMinutes(1);
        await provider.GetAccessTokenAsync(true, CancellationToken.None);
        await provider.GetAccessTokenAsync(false, CancellationToken.None);
        Assert.Equal((2, 1), (client.Logins, client.Refreshes));

        client.RejectRefresh = true;
        await provider.GetAccessTokenAsync(false, CancellationToken.None);
        Assert.Equal((3, 2), (client.Logins, client.Refreshes));
    }

    [Fact]
    public async Task StartupMenuListsAndDeletesSecretsFromRedirectedInput()
    {
        File.Delete(Path.Combine(AppContext.BaseDirectory, "connector.secrets"));
        var store = new WindowsSecretStore();
        store.Set("A_ONE", "1");
        store.Set("B_TWO", "2");
        var output = new StringWriter();
        var (previousIn, previousOut) = (Console.In, Console.Out);
        Console.SetIn(new StringReader("1\n1\n3\nb_two\n\n3\nA_ONE\nn\n3\nMISSING\n4\n4\n"));
        Console.SetOut(output);
        try
        {
            Assert.False(await ConnectorStartupMenu.RunWithUpdateAsync(null, CancellationToken.None));
        }
        finally
        {
            Console.SetIn(previousIn);
            Console.SetOut(previousOut);
        }

        var text = output.ToString();
        Assert.Contains("- A_ONE", text);
        Assert.Contains("- B_TWO", text);
        Assert.Contains("Sekret 'b_two' został usunięty.", text);
        Assert.Contains("Usuwanie anulowane.", text);
        Assert.Contains("Sekret 'MISSING' nie istnieje.", text);
        Assert.Equal(["A_ONE"], store.GetNames());
    }

    private sealed class FakeAuthenticationClient : IApiAuthenticationClient
    {
        public int Logins { get; private set; }

        public int Refreshes { get; private set; }

        public bool RejectRefresh { get; set; }

        public TimeSpan Lifetime { get; set; } = TimeSpan.FromHours(1);

        public Task<string> AuthenticateAsync(CancellationToken cancellationToken) =>
            Task.FromResult(FakeRemoteApi.CreateToken(++Logins, Lifetime));

        public Task<string> RefreshAsync(string accessToken, CancellationToken cancellationToken) =>
            ++Refreshes > 0 && RejectRefresh
                ? throw new TokenRefreshRejectedException("Sesja wygasła")
                : Task.FromResult(FakeRemoteApi.CreateToken(100 + Refreshes, Lifetime));
    }
}
