/*
 * Tests the updater against a local HttpListener that serves byte arrays from an in-memory
 * dictionary keyed by request path. Each test fills the dictionary first, then creates an updater
 * whose version and package URLs point at the listener. The constructor picks a loopback port,
 * starts the listener and launches a background serve loop. That loop ends when Dispose closes the
 * listener.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dramedor.Updates;

namespace Dramedor.Tests;

public sealed class FtpApplicationUpdaterTests : IDisposable
{
    private readonly HttpListener server = new();
    private readonly Dictionary<string, byte[]> files = new();
    private readonly string baseUrl;

    public FtpApplicationUpdaterTests()
    {
        // Binding to port 0 makes the OS choose a free port, which is read and released so
        // HttpListener can use it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        baseUrl = $"http://127.0.0.1:{port}/";
        server.Prefixes.Add(baseUrl);
        server.Start();
        // The serve loop is discarded rather than awaited so the constructor can return while
        // requests keep being answered.
        _ = ServeAsync();
    }

    [Fact]
    public async Task ReadsTheAvailableVersionOverHttp()
    {
        files["version.txt"] = Encoding.UTF8.GetBytes("1.2.3\n");

        var version = await CreateUpdater().GetAvailableVersionAsync(CancellationToken.None);

        Assert.Equal(new Version(1, 2, 3), version);
    }

    [Fact]
    public async Task RefusesVersionTextThatIsNoVersion()
    {
        // Text that does not parse as a version must make GetAvailableVersionAsync throw.
        files["version.txt"] = Encoding.UTF8.GetBytes("latest");

        var exception = await Assert.ThrowsAsync<InvalidOperationException>(
            () => CreateUpdater().GetAvailableVersionAsync(CancellationToken.None));
        Assert.StartsWith("Plik wersji musi zawierać numer", exception.Message);
    }

    [Fact]
    public async Task RefusesPackageWithPathOutsideItsFolderBeforeAnythingRuns()
    {
        using var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing it
        // first writes the finished zip before ToArray.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            // An entry name starting with "../" would resolve outside the extraction folder.
            using var writer = new StreamWriter(archive.CreateEntry("../escaped.txt").Open());
            writer.Write("outside");
        }
        files["package.zip"] = zip.ToArray();

        var exception = await Assert.ThrowsAsync<InvalidOperationException>(
            () => CreateUpdater().ScheduleUpdateAsync(CancellationToken.None));
        Assert.Equal("Paczka aktualizacji zawiera nieprawidłową ścieżkę.", exception.Message);
    }

    public void Dispose() => server.Close();

    private FtpApplicationUpdater CreateUpdater() => new(
        new FtpUpdateOptions { VersionUrl = baseUrl + "version.txt", PackageUrl = baseUrl + "package.zip" },
        "Tests");

    private async Task ServeAsync()
    {
        while (server.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await server.GetContextAsync();
            }
            catch (Exception) when (!server.IsListening)
            {
                return;
            }

            // A request for "/version.txt" becomes the key "version.txt", and unknown paths get
            // 404.
            if (files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var content))
                await context.Response.OutputStream.WriteAsync(content);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }
}
