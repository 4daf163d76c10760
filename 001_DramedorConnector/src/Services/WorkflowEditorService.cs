/*
 * Lists, reads, validates and saves workflow YAML files kept flat in the configured directory,
 * which is resolved against the application base directory when the setting is relative. Saving
 * runs the same two checks as Validate: the text must be a single YAML mapping with name, source
 * and transport keys, and every secrets placeholder must name a stored secret. Caller-supplied
 * file names go through ResolveFilePath, which keeps reads and writes inside that directory.
 */
using System.Text.RegularExpressions;
using Dramedor.Connector.Configuration;
using Dramedor.Connector.Models;
using Microsoft.Extensions.Options;
using YamlDotNet.RepresentationModel;

namespace Dramedor.Connector.Services;

public sealed class WorkflowEditorService
{
    private readonly WorkflowEngineOptions _workflowOptions;
    private readonly IWorkflowDefinitionProvider _definitionProvider;
    private readonly ISecretStore _secretStore;

    public WorkflowEditorService(
        IOptions<WorkflowEngineOptions> workflowOptions,
        IWorkflowDefinitionProvider definitionProvider,
        ISecretStore secretStore)
    {
        _workflowOptions = workflowOptions.Value;
        _definitionProvider = definitionProvider;
        _secretStore = secretStore;
    }

    public Task<IReadOnlyCollection<WorkflowDefinition>> GetDefinitionsAsync(CancellationToken cancellationToken) =>
        _definitionProvider.GetDefinitionsAsync(cancellationToken);

    public IReadOnlyCollection<string> GetFileNames()
    {
        var directory = ResolveWorkflowDirectory();
        // Creates the directory if it is missing, so a fresh setup lists no files instead of
        // failing.
        Directory.CreateDirectory(directory);
        return Directory.EnumerateFiles(directory, "*.yaml", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .Where(fileName => fileName is not null)
            .Cast<string>()
            .OrderBy(fileName => fileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public Task<string> ReadAsync(string fileName, CancellationToken cancellationToken = default) =>
        File.ReadAllTextAsync(ResolveFilePath(fileName), cancellationToken);

    public async Task SaveAsync(string fileName, string yaml, CancellationToken cancellationToken = default)
    {
        ValidateYaml(yaml);
        ValidateSecretReferences(yaml);
        // The file name is checked only after the YAML passes, so a bad name in a valid document
        // still raises ArgumentException.
        await File.WriteAllTextAsync(ResolveFilePath(fileName), yaml, cancellationToken);
    }

    public string? Validate(string yaml)
    {
        try
        {
            ValidateYaml(yaml);
            ValidateSecretReferences(yaml);
            return null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or YamlDotNet.Core.YamlException)
        {
            return ex.Message;
        }
    }

    private string ResolveFilePath(string fileName)
    {
        // A valid name is non-blank, ends in .yaml in any case and has no directory part:
        // "../a.yaml" fails because Path.GetFileName returns "a.yaml".
        if (string.IsNullOrWhiteSpace(fileName) ||
            !fileName.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(fileName) != fileName)
        {
            throw new ArgumentException("Nieprawidłowa nazwa pliku workflow.", nameof(fileName));
        }

        var directory = ResolveWorkflowDirectory();
        var fullPath = Path.GetFullPath(Path.Combine(directory, fileName));
        // Appending the separator makes the prefix test require a path inside the directory: with
        // directory C:\wf, the sibling C:\wf2\a.yaml fails while C:\wf\a.yaml passes.
        if (!fullPath.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Plik musi znajdować się w katalogu workflow.", nameof(fileName));
        }

        return fullPath;
    }

    private string ResolveWorkflowDirectory() =>
        Path.GetFullPath(Path.IsPathRooted(_workflowOptions.Path)
            ? _workflowOptions.Path
            : Path.Combine(AppContext.BaseDirectory, _workflowOptions.Path));

    private static void ValidateYaml(string yaml)
    {
        if (string.IsNullOrWhiteSpace(yaml))
        {
            throw new InvalidOperationException("Definicja workflow nie może być pusta.");
        }

        using var reader = new StringReader(yaml);
        var stream = new YamlStream();
        stream.Load(reader);
        // A stream holding two documents, or one whose root is a list or a scalar, fails here.
        if (stream.Documents.Count != 1 || stream.Documents[0].RootNode is not YamlMappingNode root)
        {
            throw new InvalidOperationException("Workflow musi być pojedynczym dokumentem YAML z polami definicji.");
        }

        // Key lookup ignores case, so "Name:" satisfies the name requirement, and non-scalar keys
        // are skipped; a document with only name and source fails for lacking transport.
        var required = root.Children.Keys.OfType<YamlScalarNode>().Select(node => node.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!required.Contains("name") || !required.Contains("source") || !required.Contains("transport"))
        {
            throw new InvalidOperationException("Workflow wymaga pól: name, source i transport.");
        }
    }

    private void ValidateSecretReferences(string yaml)
    {
        // Matches placeholders such as {{ secrets.ApiKey }}, with optional inner spaces, and
        // captures ApiKey; a name repeated in different case is checked once.
        var references = Regex.Matches(yaml, @"{{\s*secrets\.([A-Za-z_][A-Za-z0-9_]*)\s*}}")
            .Select(match => match.Groups[1].Value)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var reference in references)
        {
            if (!_secretStore.TryGet(reference, out _))
            {
                throw new InvalidOperationException($"Brakuje sekretu '{reference}'. Utwórz go w panelu Sekrety.");
            }
        }
    }
}
