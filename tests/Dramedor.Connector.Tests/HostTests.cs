using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;

namespace Dramedor.Connector.Tests;

public class HostTests
{
    [Fact]
    public async Task StopsWithTheLicenseMessageBeforeAnythingStarts()
    {
        var error = new StringWriter();
        var previous = Console.Error;
        Console.SetError(error);
        try
        {
            await Program.Main([]);
        }
        finally
        {
            Console.SetError(previous);
        }

        Assert.StartsWith("Nie można uruchomić Connectora: Nie znaleziono pliku licencji: ", error.ToString());
    }

    [Fact]
    public async Task PanelServesItsPagesAssetsAndNotFoundInsideTheLayout()
    {
        var workflows = Directory.CreateTempSubdirectory("dramedor-panel-");
        await using var app = Program.BuildApp(["--Ui:Url=http://127.0.0.1:0", $"--Workflows:Path={workflows.FullName}"]);
        await app.StartAsync();
        using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        var assets = new HashSet<string>();
        foreach (var (path, heading) in new[] { ("/", "Workflow"), ("/secrets", "Sekrety"), ("/logs", "Logi") })
        {
            var html = await client.GetStringAsync(path);
            Assert.Contains($"<h1>{heading}</h1>", html);
            assets.UnionWith(Regex.Matches(html, "(?:href|src)=\"/?([^\"]+\\.(?:css|js|ico))\"").Select(match => match.Groups[1].Value));
        }

        var notFound = await client.GetAsync("/no/such/page");
        Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
        var notFoundHtml = await notFound.Content.ReadAsStringAsync();
        Assert.Contains("<h1>Nie znaleziono strony</h1>", notFoundHtml);
        Assert.Contains("connector-nav", notFoundHtml);

        Assert.Contains("_framework/blazor.web.js", assets);
        Assert.Contains("workflow-diagram.js", assets);
        foreach (var asset in assets)
        {
            var response = await client.GetAsync(asset);
            Assert.True(response.IsSuccessStatusCode, $"{asset}: {(int)response.StatusCode}");
        }

        await app.StopAsync();
        workflows.Delete(true);
    }
}
