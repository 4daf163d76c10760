using Dramedor.Connector.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Dramedor.Connector.Tests;

/// <summary>
/// Workflows run through the host's own services (Program.BuildApp, not started) against an SQLite
/// database and a loopback server standing in for the remote API.
/// </summary>
public class SynchronizationTests
{
    private const string NewOrders = "SELECT id, name FROM orders WHERE status = @status ORDER BY id";

    [Fact]
    public async Task RunSendsEachRowWithTheTokenAndRecordsItsResult()
    {
        using var folder = new WorkflowFolder();
        await using var api = await FakeRemoteApi.StartAsync();
        folder.AddWorkflow("orders.yaml", "orders", api.Url, NewOrders, password: "{{ secrets.R2_PASSWORD }}");
        await using var app = Program.BuildApp(["--Ui:Enabled=false", $"--Workflows:Path={folder.Path}"]);
        app.Services.GetRequiredService<ISecretStore>().Set("R2_PASSWORD", "R2-haslo");

        await app.Services.GetRequiredService<SynchronizationService>().RunWorkflowAsync("orders.yaml", CancellationToken.None);

        Assert.Equal(1, api.Logins);
        Assert.Contains("\"password\":\"R2-haslo\"", api.LoginBodies.Single());
        Assert.Equal(2, api.Orders.Count);
        Assert.All(api.Orders, order => Assert.Equal("Bearer " + FakeRemoteApi.CreateToken(1), order.Authorization));
        Assert.Equal(
            [(1L, "sent", 200L, null), (2L, "failed", 422L, "Odrzucono wiersz 2"), (3L, "done", null, null)],
            folder.ReadOrders());
    }

    [Fact]
    public async Task UnauthorizedSendLogsInAgainAndRetriesOnce()
    {
        using var folder = new WorkflowFolder();
        await using var api = await FakeRemoteApi.StartAsync(unauthorizedFirst: 1);
        folder.AddWorkflow("orders.yaml", "orders", api.Url, "SELECT id, name FROM orders WHERE id = 1");
        await using var app = Program.BuildApp(["--Ui:Enabled=false", $"--Workflows:Path={folder.Path}"]);

        await app.Services.GetRequiredService<SynchronizationService>().RunWorkflowAsync("orders.yaml", CancellationToken.None);

        Assert.Equal(2, api.Logins);
        Assert.Equal(
            ["Bearer " + FakeRemoteApi.CreateToken(1), "Bearer " + FakeRemoteApi.CreateToken(2)],
            api.Orders.Select(order => order.Authorization));
        Assert.Equal((1L, "sent", 200L, null), folder.ReadOrders()[0]);
    }

    [Fact]
    public async Task BackgroundPassRunsDueEnabledWorkflowsAndBacksOffAfterFailure()
    {
        using var folder = new WorkflowFolder();
        await using var api = await FakeRemoteApi.StartAsync();
        folder.AddWorkflow("due.yaml", "due", api.Url, "SELECT id, name FROM orders WHERE id = 1");
        folder.AddWorkflow("off.yaml", "off", api.Url, "SELECT id, name FROM orders WHERE id = 3", enabled: false);
        folder.AddWorkflow("broken.yaml", "broken", api.Url, "SELECT id FROM missing_table");
        await using var app = Program.BuildApp(["--Ui:Enabled=false", $"--Workflows:Path={folder.Path}"]);
        var synchronization = app.Services.GetRequiredService<ISynchronizationService>();

        await synchronization.SynchronizeAsync(CancellationToken.None);
        await synchronization.SynchronizeAsync(CancellationToken.None);

        Assert.Single(api.Orders);
        Assert.Contains("\"id\": 1", api.Orders.Single().Body);
        Assert.Single(app.Services.GetRequiredService<UiLogStore>().GetEntries(),
            entry => entry.Level == "Error" && entry.Message.StartsWith("Workflow 'broken' failed"));
        Assert.Contains(app.Services.GetRequiredService<UiLogStore>().GetEntries(),
            entry => entry.Message == "Workflow 'due' finished: 1 rows, 1 sent, 0 failed.");
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            app.Services.GetRequiredService<SynchronizationService>().RunWorkflowAsync("missing.yaml", CancellationToken.None));
        Assert.Contains("missing.yaml", missing.Message);
    }
}
