/*
 * Loads workflow definitions from the top-level *.yaml files of a configured directory. Each file
 * is deserialized into the private nullable document classes, mapped by ToDefinition onto
 * WorkflowDefinition with defaults filled in, and checked by ValidateDefinition. A file that fails
 * to parse or validate, or that repeats a name, is logged and skipped; if
 * FailFastOnInvalidDefinition is set, the exception propagates and no list is returned. With
 * ReloadOnChange off, the first completed result is kept in a field and returned on later calls;
 * with it on, every call rescans the directory. All work is synchronous, and the returned Task is
 * already completed.
 */
using System.Collections;
using Dramedor.Connector.Configuration;
using Dramedor.Connector.Models;
using Microsoft.Extensions.Options;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Dramedor.Connector.Services;

public sealed class YamlWorkflowDefinitionProvider(
    IOptions<WorkflowEngineOptions> workflowOptions,
    ILogger<YamlWorkflowDefinitionProvider> logger) : IWorkflowDefinitionProvider
{
    /// <summary>
    /// The options value is read once at construction, so later option changes are not seen by this
    /// instance.
    /// </summary>
    private readonly WorkflowEngineOptions _workflowOptions = workflowOptions.Value;
    /// <summary>
    /// Maps camelCase YAML keys such as batchSize or connectionString onto the PascalCase
    /// properties below; keys with no matching property are skipped instead of failing the file.
    /// </summary>
    private readonly IDeserializer _deserializer = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    /// <summary>
    /// Null until the first load that finishes with ReloadOnChange off; nothing in this class
    /// clears it afterwards.
    /// </summary>
    private IReadOnlyCollection<WorkflowDefinition>? _cachedDefinitions;

    public Task<IReadOnlyCollection<WorkflowDefinition>> GetDefinitionsAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked only here, never inside the file loop below.
        cancellationToken.ThrowIfCancellationRequested();

        if (!_workflowOptions.ReloadOnChange && _cachedDefinitions is not null)
        {
            return Task.FromResult(_cachedDefinitions);
        }

        var workflowDirectory = ResolveWorkflowDirectory();
        // Creating the directory when it is missing makes the scan return an empty list instead of
        // throwing; the call does nothing if the directory already exists.
        Directory.CreateDirectory(workflowDirectory);

        var definitions = new List<WorkflowDefinition>();
        // Names collide case-insensitively, so "Orders" and "orders" count as duplicates. The file
        // enumerated second is rejected, and enumeration order is not specified.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Only the ".yaml" extension is matched, so ".yml" files and subdirectories are ignored.
        foreach (var filePath in Directory.EnumerateFiles(workflowDirectory, "*.yaml", SearchOption.TopDirectoryOnly))
        {
            try
            {
                var yamlText = File.ReadAllText(filePath);
                // An empty file deserializes to null. It becomes an empty document, which then
                // fails validation on the missing name.
                var document = _deserializer.Deserialize<YamlWorkflowDocument>(yamlText) ?? new YamlWorkflowDocument();
                var definition = ToDefinition(document, filePath);
                ValidateDefinition(definition);

                // The name is reserved only after validation passes, so an invalid file never
                // blocks a later valid file with the same name.
                if (!names.Add(definition.Name))
                {
                    throw new InvalidOperationException($"Workflow name '{definition.Name}' is duplicated.");
                }

                definitions.Add(definition);
            }
            catch (Exception exception)
            {
                // Only the file name and exception message are logged, not the stack trace.
                logger.LogError("YAML '{WorkflowFileName}': {ErrorMessage}", Path.GetFileName(filePath), exception.Message);
                if (_workflowOptions.FailFastOnInvalidDefinition)
                {
                    // The definitions already collected are discarded, and nothing is cached for
                    // this call.
                    throw;
                }
            }
        }

        // A cached list can leave out files that failed in non-fail-fast mode. Files fixed later
        // are not picked up while the cache is held.
        if (!_workflowOptions.ReloadOnChange)
        {
            _cachedDefinitions = definitions;
        }

        return Task.FromResult<IReadOnlyCollection<WorkflowDefinition>>(definitions);
    }

    /// <summary>
    /// A relative path resolves against the application base directory, not the working directory.
    /// For example, "workflows" becomes BaseDirectory/workflows, while an absolute path is used
    /// unchanged.
    /// </summary>
    private string ResolveWorkflowDirectory()
    {
        var configured = _workflowOptions.Path;
        return Path.IsPathRooted(configured)
            ? configured
            : Path.Combine(AppContext.BaseDirectory, configured);
    }

    /// <summary>
    /// Missing strings become empty so the validator's whitespace checks catch them. Enabled
    /// defaults to true, Method to POST, and CompanyId to 0, which validation then rejects.
    /// BatchSize, TimeoutSeconds and IntervalMinutes stay null when absent. Every map is rebuilt
    /// with case-insensitive keys, and null values become empty strings. Two keys that differ only
    /// in case make ToDictionary throw, and the file is then treated as invalid.
    /// </summary>
    private static WorkflowDefinition ToDefinition(YamlWorkflowDocument document, string filePath)
    {
        var variables = document.Vars?.ToDictionary(
                pair => pair.Key,
                pair => NormalizeYamlValue(pair.Value),
                StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        return new WorkflowDefinition
        {
            Name = document.Name ?? string.Empty,
            Enabled = document.Enabled ?? true,
            Description = document.Description,
            SourceFilePath = filePath,
            Variables = variables,
            Database = new WorkflowDatabaseOptions
            {
                ConnectionString = document.Database?.ConnectionString ?? string.Empty
            },
            Api = new WorkflowApiOptions
            {
                LoginEndpoint = document.Api?.LoginEndpoint ?? string.Empty,
                RefreshEndpoint = document.Api?.RefreshEndpoint ?? string.Empty,
                Username = document.Api?.Username ?? string.Empty,
                Password = document.Api?.Password ?? string.Empty,
                CompanyId = document.Api?.CompanyId ?? 0,
                LoginReason = document.Api?.LoginReason ?? "Dramedor Connector synchronization"
            },
            BatchSize = document.BatchSize,
            TimeoutSeconds = document.TimeoutSeconds,
            IntervalMinutes = document.IntervalMinutes,
            Source = new WorkflowSourceDefinition
            {
                Query = document.Source?.Query ?? string.Empty,
                Parameters = document.Source?.Parameters?.ToDictionary(
                        pair => pair.Key,
                        pair => pair.Value ?? string.Empty,
                        StringComparer.OrdinalIgnoreCase)
                    ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            },
            Transport = new WorkflowTransportDefinition
            {
                Method = document.Transport?.Method ?? "POST",
                Url = document.Transport?.Url ?? string.Empty,
                Headers = document.Transport?.Headers?.ToDictionary(
                        pair => pair.Key,
                        pair => pair.Value ?? string.Empty,
                        StringComparer.OrdinalIgnoreCase)
                    ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                Body = document.Transport?.Body
            },
            Result = new WorkflowResultDefinition
            {
                OnSuccess = ToSqlAction(document.Result?.OnSuccess),
                OnFailure = ToSqlAction(document.Result?.OnFailure)
            }
        };
    }

    /// <summary>
    /// A missing section stays null. A section present without a query gets an empty Query, which
    /// ValidateDefinition does not check.
    /// </summary>
    private static WorkflowSqlActionDefinition? ToSqlAction(YamlWorkflowSqlActionDocument? document)
    {
        if (document is null)
        {
            return null;
        }

        return new WorkflowSqlActionDefinition
        {
            Query = document.Query ?? string.Empty,
            Parameters = document.Parameters?.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Recursively rebuilds object-keyed dictionaries as case-insensitive string-keyed ones and
    /// normalizes each list element. All other values are returned unchanged. For example, a nested
    /// map under one variable becomes a Dictionary&lt;string, object?&gt; whose inner maps are
    /// converted the same way.
    /// </summary>
    private static object? NormalizeYamlValue(object? value)
    {
        return value switch
        {
            IDictionary<object, object?> dictionary => dictionary.ToDictionary(
                pair => pair.Key.ToString() ?? string.Empty,
                pair => NormalizeYamlValue(pair.Value),
                StringComparer.OrdinalIgnoreCase),
            IList<object?> list => list.Select(NormalizeYamlValue).ToList(),
            _ => value
        };
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure throws, so each file reports only one
    /// problem. The optional numbers pass when null, because `null is &lt;= 0` is false: a missing
    /// batchSize is accepted, but batchSize 0 is rejected.
    /// </summary>
    private static void ValidateDefinition(WorkflowDefinition definition)
    {
        if (string.IsNullOrWhiteSpace(definition.Name))
        {
            throw new InvalidOperationException("Workflow 'name' is required.");
        }

        if (string.IsNullOrWhiteSpace(definition.Database.ConnectionString))
        {
            throw new InvalidOperationException($"YAML '{Path.GetFileName(definition.SourceFilePath)}': brakuje pola database.connectionString.");
        }

        if (string.IsNullOrWhiteSpace(definition.Source.Query))
        {
            throw new InvalidOperationException($"Workflow '{definition.Name}' requires source.query.");
        }

        if (string.IsNullOrWhiteSpace(definition.Transport.Url))
        {
            throw new InvalidOperationException($"Workflow '{definition.Name}' requires transport.url.");
        }

        // The method is compared case-insensitively but not normalized, so "post" passes and stays
        // lowercase in the definition.
        if (!new[] { "POST", "PUT", "PATCH", "DELETE", "GET" }.Contains(definition.Transport.Method, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Workflow '{definition.Name}' has unsupported transport.method '{definition.Transport.Method}'.");
        }

        if (definition.BatchSize is <= 0)
        {
            throw new InvalidOperationException($"Workflow '{definition.Name}' has invalid batchSize.");
        }

        if (definition.TimeoutSeconds is <= 0)
        {
            throw new InvalidOperationException($"Workflow '{definition.Name}' has invalid timeoutSeconds.");
        }

        ValidateApiField(definition, definition.Api.LoginEndpoint, "api.loginEndpoint");
        ValidateApiField(definition, definition.Api.RefreshEndpoint, "api.refreshEndpoint");
        ValidateApiField(definition, definition.Api.Username, "api.username");
        ValidateApiField(definition, definition.Api.Password, "api.password");
        // A missing companyId arrives here as 0 from ToDefinition's default and is rejected by
        // this check.
        if (definition.Api.CompanyId <= 0)
        {
            throw new InvalidOperationException($"YAML '{Path.GetFileName(definition.SourceFilePath)}': brakuje pola api.companyId.");
        }

        if (definition.IntervalMinutes is <= 0)
        {
            throw new InvalidOperationException($"Workflow '{definition.Name}' has invalid intervalMinutes.");
        }
    }

    /// <summary>
    /// The message names the YAML file and the dotted field path rather than the workflow name,
    /// since a missing API field can be reported whatever the name is.
    /// </summary>
    private static void ValidateApiField(WorkflowDefinition definition, string? value, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"YAML '{Path.GetFileName(definition.SourceFilePath)}': brakuje pola {fieldName}.");
        }
    }

    /// <summary>
    /// Every property is nullable so an absent key can be told apart from a given value; defaults
    /// are applied only in ToDefinition.
    /// </summary>
    private sealed class YamlWorkflowDocument
    {
        public string? Name { get; init; }

        public bool? Enabled { get; init; }

        public string? Description { get; init; }

        public int? BatchSize { get; init; }

        public int? TimeoutSeconds { get; init; }

        public int? IntervalMinutes { get; init; }

        /// <summary>
        /// Free-form variables whose nested values are passed through NormalizeYamlValue during
        /// mapping.
        /// </summary>
        public Dictionary<string, object?>? Vars { get; init; }

        public YamlWorkflowDatabaseDocument? Database { get; init; }

        public YamlWorkflowApiDocument? Api { get; init; }

        public YamlWorkflowSourceDocument? Source { get; init; }

        public YamlWorkflowTransportDocument? Transport { get; init; }

        public YamlWorkflowResultDocument? Result { get; init; }
    }

    private sealed class YamlWorkflowDatabaseDocument
    {
        public string? ConnectionString { get; init; }
    }

    private sealed class YamlWorkflowApiDocument
    {
        public string? LoginEndpoint { get; init; }

        public string? RefreshEndpoint { get; init; }

        public string? Username { get; init; }

        public string? Password { get; init; }

        public int? CompanyId { get; init; }

        public string? LoginReason { get; init; }
    }

    private sealed class YamlWorkflowSourceDocument
    {
        public string? Query { get; init; }

        public Dictionary<string, string?>? Parameters { get; init; }
    }

    private sealed class YamlWorkflowTransportDocument
    {
        public string? Method { get; init; }

        public string? Url { get; init; }

        public Dictionary<string, string?>? Headers { get; init; }

        public string? Body { get; init; }
    }

    private sealed class YamlWorkflowResultDocument
    {
        public YamlWorkflowSqlActionDocument? OnSuccess { get; init; }

        public YamlWorkflowSqlActionDocument? OnFailure { get; init; }
    }

    private sealed class YamlWorkflowSqlActionDocument
    {
        public string? Query { get; init; }

        /// <summary>
        /// Parameter values may be null in YAML; ToSqlAction turns them into empty strings.
        /// </summary>
        public Dictionary<string, string?>? Parameters { get; init; }
    }
}
