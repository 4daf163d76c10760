/*
 * Tests the named-pipe worker protocol and the process-wide session and slot bookkeeping. Pipe
 * tests start an R2WorkerServer on a unique pipe name in an unawaited background task. They talk
 * to it through R2WorkerClient or a raw NamedPipeClientStream, exchanging one JSON line per
 * request and one per response. NextConnection spaces out successive connections to the same
 * server. The remaining tests cover R2NativeSessionGate moving the current directory into a
 * session's folder, idle expiry in R2SessionRegistry, and R2WorkerManager never handing out more
 * slots than MaxWorkers under parallel reservation.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Dramedor.R2API.Tests;

public class WorkerTests
{
    /// <summary>
    /// Limits both connecting to a pipe and each client Send.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// On Unix a pipe instance is a listening socket: a client that connects before the worker has
    /// closed the previous instance is reset, so the next client waits for that first.
    /// </summary>
    private static Task NextConnection() => Task.Delay(500);

    [Fact]
    public async Task WorkerPipeAnswersPerSessionAndOperation()
    {
        // Eight hex characters of a new GUID keep each test's pipe name apart from servers that
        // are still running.
        var pipeName = "dramedor-test-" + Guid.NewGuid().ToString("N")[..8];
        var sessionId = Guid.NewGuid().ToString("N");
        R2SessionRegistry.Create(sessionId, "jan");
        // Not awaited: the server loops in the background for the rest of the run.
        _ = Task.Run(() => new R2WorkerServer(pipeName, sessionId).RunAsync());
        var client = new R2WorkerClient(pipeName);

        // An active session with an unknown operation gets 400.
        Assert.Equal(400, client.Send(new R2WorkerRequest("no.such.operation", "{}"), Timeout).StatusCode);

        Assert.True(R2SessionRegistry.TryGetActiveSession(sessionId, out var session));
        // Moving the last activity one minute past IdleTimeout makes the next request answer 401
        // with the expiry message.
        session!.LastActivityUtc = DateTime.UtcNow - R2SessionRegistry.IdleTimeout - TimeSpan.FromMinutes(1);
        await NextConnection();
        var expired = client.Send(new R2WorkerRequest("no.such.operation", "{}"), Timeout);
        Assert.Equal(401, expired.StatusCode);
        Assert.Equal("Sesja R2 wygasła", JsonDocument.Parse(expired.Payload).RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public async Task WorkerPipeAnswersBadJsonWith500AndKeepsServing()
    {
        var pipeName = "dramedor-test-" + Guid.NewGuid().ToString("N")[..8];
        // "unknown-session" is never registered, so a well-formed request is answered 401.
        _ = Task.Run(() => new R2WorkerServer(pipeName, "unknown-session").RunAsync());
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync((int)Timeout.TotalMilliseconds);
        using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
        // UTF8Encoding(false) keeps a byte-order mark from preceding the first JSON line.
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };

        await writer.WriteLineAsync("{ not json");
        var bad = JsonSerializer.Deserialize<R2WorkerResponse>(await reader.ReadLineAsync() ?? "", JsonSerializerOptions.Web)!;
        // The payload is JSON text carried inside a string property.
        await writer.WriteLineAsync("""{"operation":"session.test","payload":"{}"}""");
        var unknownSession = JsonSerializer.Deserialize<R2WorkerResponse>(await reader.ReadLineAsync() ?? "", JsonSerializerOptions.Web)!;

        // The malformed line got 500, and the same connection still answered the following line.
        Assert.Equal(500, bad.StatusCode);
        Assert.Equal(401, unknownSession.StatusCode);
    }

    [Fact]
    public async Task WorkerKeepsServingAfterAClientLeavesWithoutReadingTheResponse()
    {
        var pipeName = "dramedor-test-" + Guid.NewGuid().ToString("N")[..8];
        var request = new R2WorkerRequest("session.test", "{}");
        _ = Task.Run(() => new R2WorkerServer(pipeName, "unknown-session").RunAsync());
        // The client writes a request and closes without reading the reply; the next connection
        // checks that the server survived the failed write.
        await using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            await pipe.ConnectAsync((int)Timeout.TotalMilliseconds);
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, JsonSerializerOptions.Web) + "\n"));
        }

        await NextConnection();
        Assert.Equal(401, new R2WorkerClient(pipeName).Send(request, Timeout).StatusCode);
    }

    [Fact]
    public void GateRunsEachOperationInItsOwnSessionFolderEvenAfterTheFolderWasRemoved()
    {
        TestConfiguration.ConfigureWorkers(1);
        var previousDirectory = Environment.CurrentDirectory;
        var first = new R2Session(Guid.NewGuid().ToString("N"), "jan", DateTime.UtcNow);
        var removed = new R2Session(Guid.NewGuid().ToString("N"), "ewa", DateTime.UtcNow);
        try
        {
            // Only the first session's folder exists. The second session's folder is never
            // created, yet the gate still runs that session's operation with its own folder as the
            // current directory.
            Directory.CreateDirectory(first.DirectoryPath);
            R2NativeSessionGate.Execute(first, () => true);

            Assert.Equal(removed.DirectoryPath, R2NativeSessionGate.Execute(removed, () => Environment.CurrentDirectory));
        }
        finally
        {
            // Deleting both sessions and restoring the current directory keeps other tests out of
            // these folders.
            ManageSessions.Delete(first);
            ManageSessions.Delete(removed);
            Environment.CurrentDirectory = previousDirectory;
        }
    }

    [Fact]
    public void RegistryExpiresIdleSessionsAndTouchKeepsActiveOnes()
    {
        var active = Guid.NewGuid().ToString("N");
        var idle = Guid.NewGuid().ToString("N");
        R2SessionRegistry.Create(active, "jan");
        R2SessionRegistry.Create(idle, "ewa");
        R2SessionRegistry.TryGetActiveSession(idle, out var idleSession);
        // By the time RemoveExpired runs, this session has been idle slightly more than
        // IdleTimeout.
        idleSession!.LastActivityUtc = DateTime.UtcNow - R2SessionRegistry.IdleTimeout;

        // Touch succeeds for a live session and refreshes it. After expiry, Touch on the removed
        // id returns false.
        Assert.True(R2SessionRegistry.Touch(active));
        var removed = R2SessionRegistry.RemoveExpired();

        Assert.Contains(idle, removed);
        Assert.DoesNotContain(active, removed);
        Assert.False(R2SessionRegistry.Touch(idle));
        Assert.True(R2SessionRegistry.IsActive(active));
        R2SessionRegistry.Remove(active, out _);
    }

    [Fact]
    public void WorkerSlotsNeverExceedMaxWorkers()
    {
        TestConfiguration.ConfigureWorkers(5);

        var reserved = 0;
        // Fifty parallel attempts race for five slots; exactly five must succeed.
        Parallel.For(0, 50, _ =>
        {
            if (R2WorkerManager.TryReserveWorkerSlot())
                Interlocked.Increment(ref reserved);
        });

        Assert.Equal(5, reserved);
        Assert.Equal(0, R2WorkerManager.GetStatus().AvailableWorkerSlots);
        // Releasing one slot frees exactly one, so the next reservation succeeds and the one after
        // fails.
        R2WorkerManager.ReleaseWorkerSlot();
        Assert.True(R2WorkerManager.TryReserveWorkerSlot());
        Assert.False(R2WorkerManager.TryReserveWorkerSlot());
        // Resetting afterwards keeps later tests from finding every slot taken.
        R2WorkerManager.ResetDiagnosticsForTests();
    }
}
