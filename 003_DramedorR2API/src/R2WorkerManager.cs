/*
 * Runs each R2 session in its own child process and relays JSON requests to it over a named pipe.
 * Start reserves a slot in a counter capped by MaxWorkers, launches the same executable in worker
 * mode, and registers it under the session id. It then sends an "initialize" request carrying the
 * login, and stops the session if that request fails. Execute forwards operations through the
 * per-session lock and tears the session down on timeout or transport failure. Every teardown goes
 * through Stop, which kills the process, returns the slot and deletes the session directory.
 * Shared static counters and a queue of error timestamps feed GetStatus.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Dramedor.R2API;

public sealed class R2WorkerOptions
{
    public int MaxWorkers { get; set; } = 10;
    public int TimeoutSeconds { get; set; } = 60;
}

public static class R2WorkerManager
{
    private static readonly ConcurrentDictionary<string, WorkerProcess> Workers = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly R2WorkerJob WorkerJob = R2WorkerJob.Create();
    private static R2WorkerOptions options = new();

    private static int MaxWorkers => options.MaxWorkers;
    private static TimeSpan RequestTimeout => TimeSpan.FromSeconds(options.TimeoutSeconds);

    public static void Configure(IConfiguration configuration)
    {
        // Non-positive settings fall back to the defaults, so a MaxWorkers of 0 or -3 becomes 10
        // rather than blocking every Start.
        var configured = configuration.GetSection("R2Worker").Get<R2WorkerOptions>() ?? new();
        diagnosticsOptions = configuration.GetSection("Diagnostics").Get<DiagnosticsOptions>() ?? new();
        options = new()
        {
            MaxWorkers = configured.MaxWorkers > 0 ? configured.MaxWorkers : 10,
            TimeoutSeconds = configured.TimeoutSeconds > 0 ? configured.TimeoutSeconds : 60
        };
    }

    internal static void SetLogger(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger("Dramedor.R2API.R2WorkerManager");
    }

    public static R2WorkerStatus GetStatus()
    {
        PruneRecentErrors();
        // Availability is computed from reserved slots, not Workers.Count, so a session that is
        // still starting already counts as taken: with MaxWorkers 10 and 3 reserved, 7 are
        // reported free.
        var reservedSlots = Math.Max(0, Volatile.Read(ref reservedWorkerSlots));
        return new R2WorkerStatus(
            Workers.Count,
            MaxWorkers,
            Math.Max(0, MaxWorkers - reservedSlots),
            DateTime.UtcNow - StartedAtUtc,
            RecentErrors.Count,
            Interlocked.Read(ref totalOperations),
            Interlocked.Read(ref slowOperations));
    }

    public static IActionResult Start(string sessionId, string username, string password, int firma)
    {
        // The slot is taken before any process exists. Every later failure returns it, either
        // directly or through Stop.
        if (!TryReserveWorkerSlot())
        {
            RecordError("Worker start rejected because the worker limit was reached.");
            return new ObjectResult(new { Status = false, Err = "Osiągnięto limit aktywnych sesji R2" })
            {
                StatusCode = StatusCodes.Status503ServiceUnavailable
            };
        }

        try
        {
            var pipeName = "dramedor-r2-" + sessionId;
            // The pipe name is derived from the session id and also passed to the child, so both
            // sides open the same pipe.
            var process = StartProcess(pipeName, sessionId);
            var worker = new WorkerProcess(process, pipeName);
            // The process is already running when the duplicate is detected. Disposing the wrapper
            // kills it and the slot is handed back.
            if (!Workers.TryAdd(sessionId, worker))
            {
                worker.Dispose();
                ReleaseWorkerSlot();
                RecordError("Worker start rejected because the session already exists.");
                return new ConflictObjectResult(new { Status = false, Err = "Sesja R2 już istnieje" });
            }

            try
            {
                var initializationRequest = new R2WorkerRequest("initialize", JsonSerializer.Serialize(new R2WorkerLogin(username, password, firma), JsonOptions));
                var response = worker.Send(initializationRequest, RequestTimeout);
                // A non-2xx initialization result removes the session but is still returned
                // unchanged to the caller.
                if (response.StatusCode is < 200 or >= 300)
                {
                    RecordError("Worker initialization returned status {StatusCode}.", response.StatusCode);
                    Stop(sessionId, "initialization-failed");
                }
                else
                {
                    logger?.LogInformation("R2 worker started. Active workers: {ActiveWorkers}.", Workers.Count);
                }
                return ToActionResult(response);
            }
            catch (Exception ex)
            {
                RecordError(ex, "R2 worker initialization failed.");
                Stop(sessionId, "initialization-exception");

                return new ObjectResult(new { Status = false, Err = "Nie udało się uruchomić sesji R2: " + ex.Message })
                {
                    StatusCode = StatusCodes.Status503ServiceUnavailable
                };
            }
        }
        catch (Exception ex)
        {
            // This catch covers failures before the worker was registered, so the slot is released
            // here rather than through Stop.
            ReleaseWorkerSlot();
            RecordError(ex, "R2 worker process could not be started.");
            return new ObjectResult(new { Status = false, Err = "Nie udało się uruchomić sesji R2: " + ex.Message })
            {
                StatusCode = StatusCodes.Status503ServiceUnavailable
            };
        }
    }

    public static IActionResult Execute(string sessionId, string operation, object body)
    {
        // An unknown or already stopped session yields 401 and is not counted in the operation
        // totals.
        if (!Workers.TryGetValue(sessionId, out var worker))
        {
            return new UnauthorizedObjectResult(new { Status = false, Err = "Sesja R2 nie istnieje" });
        }

        var stopwatch = Stopwatch.StartNew();
        try
        {
            var request = new R2WorkerRequest(operation, JsonSerializer.Serialize(body, JsonOptions));
            var response = worker.Send(request, RequestTimeout);
            // A 5xx answer from the worker is only logged; the session stays alive because the
            // pipe itself still worked.
            if (response.StatusCode >= StatusCodes.Status500InternalServerError)
            {
                RecordError("R2 operation {Operation} returned status {StatusCode}.", operation, response.StatusCode);
            }
            return ToActionResult(response);
        }
        catch (TimeoutException)
        {
            RecordError("R2 operation {Operation} timed out.", operation);
            Stop(sessionId, "operation-timeout");
            return new ObjectResult(new { Status = false, Err = "Przekroczono czas operacji R2" })
            {
                StatusCode = StatusCodes.Status504GatewayTimeout
            };
        }
        catch (Exception ex)
        {
            RecordError(ex, "R2 worker failed during operation {Operation}.", operation);
            Stop(sessionId, "operation-failure");
            return new ObjectResult(new { Status = false, Err = "Worker R2 jest niedostępny" })
            {
                StatusCode = StatusCodes.Status503ServiceUnavailable
            };
        }
        finally
        {
            stopwatch.Stop();
            Interlocked.Increment(ref totalOperations);
            // The threshold is clamped to at least 1 ms, so a configured 0 marks any operation
            // taking 1 ms or more as slow. Failed and timed-out operations are counted as well.
            var threshold = Math.Max(1, diagnosticsOptions.SlowOperationThresholdMilliseconds);
            if (stopwatch.ElapsedMilliseconds >= threshold)
            {
                Interlocked.Increment(ref slowOperations);
                logger?.LogWarning(
                    "Slow R2 operation {Operation} took {ElapsedMilliseconds} ms (threshold {ThresholdMilliseconds} ms).",
                    operation,
                    stopwatch.ElapsedMilliseconds,
                    threshold);
            }
            else
            {
                logger?.LogDebug("R2 operation {Operation} took {ElapsedMilliseconds} ms.", operation, stopwatch.ElapsedMilliseconds);
            }
        }
    }

    public static void Stop(string sessionId)
    {
        Stop(sessionId, "requested");
    }

    internal static void Stop(string sessionId, string reason)
    {
        // The slot is released only when this call actually removed the worker, so stopping the
        // same session twice frees one slot.
        if (Workers.TryRemove(sessionId, out var worker))
        {
            try
            {
                worker.Dispose();
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            finally
            {
                ReleaseWorkerSlot();
                logger?.LogInformation("R2 worker stopped. Reason: {Reason}. Active workers: {ActiveWorkers}.", reason, Workers.Count);
            }
        }

        // The session directory is deleted even when no worker was registered, and IO or
        // permission failures leave it in place silently.
        var directory = Path.Combine(ManageSessions.SessionRootPath, sessionId);
        if (Directory.Exists(directory))
        {
            try
            {
                Directory.Delete(directory, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public static void StopAll()
    {
        // ConcurrentDictionary.Keys returns a snapshot, so removing entries inside the loop is
        // allowed.
        foreach (var sessionId in Workers.Keys)
        {
            Stop(sessionId, "application-stopping");
        }
    }

    private static Process StartProcess(string pipeName, string sessionId)
    {
        // The worker is the host's own executable, found by the entry assembly name plus ".exe" in
        // the base directory.
        var executableName = Assembly.GetEntryAssembly()!.GetName().Name + ".exe";
        var fileName = Path.Combine(AppContext.BaseDirectory, executableName);
        if (!File.Exists(fileName))
        {
            throw new FileNotFoundException("Nie znaleziono 32-bitowego pliku wykonywalnego workera R2.", fileName);
        }

        // These three arguments match the exact shape R2WorkerRuntime.TryRunAsync checks for.
        var arguments = "--r2-worker " + pipeName + " " + sessionId;
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Nie udało się uruchomić workera R2.");
        try
        {
            WorkerJob.Assign(process);
            return process;
        }
        catch
        {
            // If Assign fails, the child is killed before rethrowing so it does not run unmanaged.
            // Start's outer catch then returns the slot.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            process.Dispose();
            throw;
        }
    }

    private static readonly DateTime StartedAtUtc = DateTime.UtcNow;
    /// <summary>
    /// Timestamps are enqueued in time order, so pruning can stop at the first entry that is still
    /// inside the window.
    /// </summary>
    private static readonly ConcurrentQueue<DateTime> RecentErrors = new();
    private static ILogger? logger;
    private static DiagnosticsOptions diagnosticsOptions = new();
    /// <summary>
    /// Counts reserved slots rather than live processes and is only changed through the CAS loops
    /// below.
    /// </summary>
    private static int reservedWorkerSlots;
    private static long totalOperations;
    private static long slowOperations;

    private static IActionResult ToActionResult(R2WorkerResponse response)
    {
        // The worker's payload is passed through verbatim as JSON with the worker's own status
        // code.
        return new ContentResult
        {
            StatusCode = response.StatusCode,
            ContentType = "application/json; charset=utf-8",
            Content = response.Payload
        };
    }

    internal static bool TryReserveWorkerSlot()
    {
        // The compare-exchange retries when another thread changed the counter between read and
        // write. With MaxWorkers 10 and 9 reserved, one caller gets slot 10 and the next sees 10
        // and fails.
        while (true)
        {
            var current = Volatile.Read(ref reservedWorkerSlots);
            if (current >= MaxWorkers) return false;
            if (Interlocked.CompareExchange(ref reservedWorkerSlots, current + 1, current) == current) return true;
        }
    }

    internal static void ReleaseWorkerSlot()
    {
        while (true)
        {
            var current = Volatile.Read(ref reservedWorkerSlots);
            // At zero the release is ignored, so the counter never goes negative.
            if (current <= 0) return;
            if (Interlocked.CompareExchange(ref reservedWorkerSlots, current - 1, current) == current) return;
        }
    }

    internal static void ResetDiagnosticsForTests()
    {
        // Resetting with live workers would desynchronise the slot counter from the registered
        // processes.
        if (!Workers.IsEmpty) throw new InvalidOperationException("Cannot reset diagnostics while workers are active.");
        Volatile.Write(ref reservedWorkerSlots, 0);
        Interlocked.Exchange(ref totalOperations, 0);
        Interlocked.Exchange(ref slowOperations, 0);
        while (RecentErrors.TryDequeue(out _)) { }
        logger = null;
    }

    private static void RecordError(string message, params object?[] args)
    {
        RecentErrors.Enqueue(DateTime.UtcNow);
        PruneRecentErrors();
        logger?.LogError(message, args);
    }

    private static void RecordError(Exception exception, string message, params object?[] args)
    {
        RecentErrors.Enqueue(DateTime.UtcNow);
        PruneRecentErrors();
        logger?.LogError(exception, message, args);
    }

    private static void PruneRecentErrors()
    {
        // The window is at least one minute. With a 5-minute window, an error recorded 6 minutes
        // ago is dropped.
        var windowMinutes = Math.Max(1, diagnosticsOptions.RecentErrorWindowMinutes);
        var cutoff = DateTime.UtcNow - TimeSpan.FromMinutes(windowMinutes);
        while (RecentErrors.TryPeek(out var errorUtc) && errorUtc < cutoff)
        {
            RecentErrors.TryDequeue(out _);
        }
    }

    private sealed class WorkerProcess : IDisposable
    {
        private readonly object sync;
        private readonly R2WorkerClient client;
        private Process process;

        public WorkerProcess(Process process, string pipeName)
        {
            this.process = process;
            sync = new object();
            client = new R2WorkerClient(pipeName);
        }

        public R2WorkerResponse Send(R2WorkerRequest request, TimeSpan timeout)
        {
            // The lock lets only one request use this session's pipe at a time; concurrent Execute
            // calls for the same session wait here.
            lock (sync)
            {
                // The IOException reaches Execute's general catch, which stops the session and
                // answers 503.
                if (process.HasExited) throw new IOException("Worker R2 zakończył działanie.");
                return client.Send(request, timeout);
            }
        }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited)
                {
                    // Killing the whole tree also ends any processes the worker started.
                    process.Kill(entireProcessTree: true);
                }
            }
            finally
            {
                process.Dispose();
            }
        }
    }
}
