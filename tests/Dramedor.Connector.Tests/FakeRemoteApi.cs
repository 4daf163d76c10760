using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dramedor.Connector.Tests;

/// <summary>
/// Loopback HTTP server standing in for the remote API: login, refresh and the transport URL
/// /orders, which refuses a body with "id": 2 and can answer 401 a given number of times first.
/// </summary>
internal sealed class FakeRemoteApi : IAsyncDisposable
{
    private readonly WebApplication app;
    private int logins;
    private int unauthorizedLeft;

    private FakeRemoteApi(int unauthorizedFirst)
    {
        unauthorizedLeft = unauthorizedFirst;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        app = builder.Build();
        app.MapPost("/login", async (HttpRequest request) =>
        {
            LoginBodies.Enqueue(await new StreamReader(request.Body).ReadToEndAsync());
            return Results.Json(new { success = true, token = CreateToken(Interlocked.Increment(ref logins)) });
        });
        app.MapPost("/refresh", () => Results.Json(new { success = true, token = CreateToken(0) }));
        app.MapPost("/orders", async (HttpRequest request) =>
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            Orders.Enqueue((request.Headers.Authorization.ToString(), body));
            if (Interlocked.Decrement(ref unauthorizedLeft) >= 0)
                return Results.Json(new { success = false, error = "Token wygasł" }, statusCode: 401);
            return body.Contains("\"id\": 2")
                ? Results.Json(new { success = false, error = "Odrzucono wiersz 2" }, statusCode: 422)
                : Results.Json(new { success = true });
        });
    }

    public int Logins => logins;

    public ConcurrentQueue<string> LoginBodies { get; } = new();

    public ConcurrentQueue<(string Authorization, string Body)> Orders { get; } = new();

    public string Url => app.Urls.First();

    public static async Task<FakeRemoteApi> StartAsync(int unauthorizedFirst = 0)
    {
        var api = new FakeRemoteApi(unauthorizedFirst);
        await api.app.StartAsync();
        return api;
    }

    /// <summary>
    /// A JWT-shaped token, without a lifetime valid until 2100; the number tells which login issued it.
    /// </summary>
    public static string CreateToken(int number, TimeSpan? lifetime = null)
    {
        var payload = JsonSerializer.Serialize(new
        {
            exp = lifetime is null ? 4102444800 : DateTimeOffset.UtcNow.Add(lifetime.Value).ToUnixTimeSeconds(),
            n = number
        });
        return "eyJhbGciOiJub25lIn0." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".signature";
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();
}
