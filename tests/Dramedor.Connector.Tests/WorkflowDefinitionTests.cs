/*
 * Tests YAML workflow loading and editing against a WorkflowFolder that each test instance creates
 * and Dispose removes. Files are written from the folder's workflow template, then changed by
 * string replacement to break one field at a time. The provider is built first with fail-fast off,
 * to show that invalid or duplicate definitions are skipped, and then with it on, to show that an
 * invalid file throws with a message naming the file and field. The editor test checks path and
 * extension limits, secret references and structure validation, and that rejected saves leave the
 * file unchanged.
 */
using Dramedor.Connector.Configuration;
using Dramedor.Connector.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Dramedor.Connector.Tests;

/// <summary>
/// The YAML provider's validation and the editor's file-name and secret-reference checks.
/// </summary>
public sealed class WorkflowDefinitionTests : IDisposable
{
    private readonly WorkflowFolder folder = new();

    [Fact]
    public async Task ProviderLoadsValidDefinitionsAndRejectsTheRest()
    {
        folder.AddWorkflow("orders.yaml", "orders", "http://127.0.0.1:9", "SELECT 1");
        // Same name in different case: only one of the two definitions survives, so names are
        // compared ignoring case.
        folder.AddWorkflow("copy.yaml", "ORDERS", "http://127.0.0.1:9", "SELECT 1");
        Write("no-url.yaml", Valid("nourl").Replace("url: \"http://127.0.0.1:9/orders\"", "url: \"\""));
        Write("no-company.yaml", Valid("nocompany").Replace("companyId: 1", "companyId: 0"));
        Write("bad-method.yaml", Valid("badmethod").Replace("method: POST", "method: FETCH"));
        // batchSize is prepended as a top-level key; zero is rejected.
        Write("bad-batch.yaml", "batchSize: 0\n" + Valid("badbatch"));
        // The content is valid, but a .yml file is still not loaded, as Assert.Single shows.
        Write("ignored.yml", Valid("ignored"));

        var definitions = await Provider(failFast: false).GetDefinitionsAsync(CancellationToken.None);

        var definition = Assert.Single(definitions);
        Assert.Equal("orders", definition.Name, ignoreCase: true);
        Assert.Equal("POST", definition.Transport.Method);
        // The YAML declares vars.status in lower case, yet the lookup by "STATUS" succeeds.
        Assert.Equal("new", definition.Variables["STATUS"]);
        // The pattern "*.y*ml" matches both .yaml and .yml, so this clears every file except
        // orders.yaml and leaves the fail-fast run exactly one invalid file to fail on.
        foreach (var file in Directory.GetFiles(folder.Path, "*.y*ml").Where(file => !file.EndsWith("orders.yaml")))
            File.Delete(file);
        // Here companyId is removed entirely, not set to zero, and the message reports the field
        // as missing.
        Write("no-company.yaml", Valid("nocompany").Replace("companyId: 1", ""));
        var exception = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Provider(failFast: true).GetDefinitionsAsync(CancellationToken.None));
        Assert.Equal("YAML 'no-company.yaml': brakuje pola api.companyId.", exception.Message);
    }

    [Fact]
    public async Task EditorRefusesPathsOutsideTheFolderAndMissingSecrets()
    {
        var editor = new WorkflowEditorService(Options(false), Provider(false), new WindowsSecretStore());
        folder.AddWorkflow("orders.yaml", "orders", "http://127.0.0.1:9", "SELECT 1");
        var saved = await editor.ReadAsync("orders.yaml");

        // A relative path leaving the folder and a non-YAML extension both fail as argument errors
        // before any content check.
        await Assert.ThrowsAsync<ArgumentException>(() => editor.ReadAsync("../orders.yaml"));
        await Assert.ThrowsAsync<ArgumentException>(() => editor.SaveAsync("orders.txt", saved));
        // The template password is the literal 'secret'. Swapping it for a reference to a secret
        // absent from the fresh store makes the save fail.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(
            () => editor.SaveAsync("orders.yaml", saved.Replace("password: 'secret'", "password: '{{ secrets.NoSuchSecret }}'")));
        Assert.Equal("Brakuje sekretu 'NoSuchSecret'. Utwórz go w panelu Sekrety.", missing.Message);
        // Validate returns the message as a string instead of throwing; here transport is absent.
        Assert.Equal("Workflow wymaga pól: name, source i transport.", editor.Validate("name: x\nsource:\n  query: SELECT 1\n"));
        // None of the failed saves above changed the file on disk.
        Assert.Equal(saved, await editor.ReadAsync("orders.yaml"));

        await editor.SaveAsync("orders.yaml", saved.Replace("enabled: true", "enabled: false"));
        Assert.Contains("enabled: false", await editor.ReadAsync("orders.yaml"));
        // Only YAML files are listed, and Valid deletes its scratch file.
        Assert.Equal(["orders.yaml"], editor.GetFileNames());
    }

    public void Dispose() => folder.Dispose();

    /// <summary>
    /// Renders the folder's workflow template into a scratch file, reads it and deletes it, so only
    /// files the test writes remain in the folder.
    /// </summary>
    private string Valid(string name)
    {
        folder.AddWorkflow("template.tmp", name, "http://127.0.0.1:9", "SELECT 1");
        var path = Path.Combine(folder.Path, "template.tmp");
        var text = File.ReadAllText(path);
        File.Delete(path);
        return text;
    }

    private void Write(string fileName, string text) => File.WriteAllText(Path.Combine(folder.Path, fileName), text);

    /// <summary>
    /// Fully qualified because this method's own name Options hides the Options static class.
    /// </summary>
    private IOptions<WorkflowEngineOptions> Options(bool failFast) =>
        Microsoft.Extensions.Options.Options.Create(new WorkflowEngineOptions { Path = folder.Path, FailFastOnInvalidDefinition = failFast });

    private YamlWorkflowDefinitionProvider Provider(bool failFast) =>
        new(Options(failFast), NullLogger<YamlWorkflowDefinitionProvider>.Instance);
}
