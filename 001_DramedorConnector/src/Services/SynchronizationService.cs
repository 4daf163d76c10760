using System.Collections.Concurrent;
using Dramedor.Connector.Configuration;
using Dramedor.Connector.Models;
using Dramedor.Connector.Repositories;
using Microsoft.Extensions.Options;

namespace Dramedor.Connector.Services;

/// <summary>
/// Runs workflows: the source query gives rows, each row is sent as one HTTP request, and the
/// result decides which SQL action runs for that row. Scheduling state is kept per workflow name.
/// </summary>
public sealed class SynchronizationService : ISynchronizationService
{
    private readonly IWorkflowDefinitionProvider _definitionProvider;
    private readonly ISqlExecutionRepository _sqlExecutionRepository;
    private readonly IWorkflowTemplateRenderer _templateRenderer;
    private readonly IApiClient _apiClient;
    private readonly WorkerOptions _workerOptions;
    private readonly ILogger<SynchronizationService> _logger;
    private readonly ConcurrentDictionary<string, WorkflowSchedule> _schedules = new(StringComparer.OrdinalIgnoreCase);

    // A workflow due within this slack of the pass's start runs in that pass, so the worker's
    // one-minute timer and its jitter do not push it to the next pass.
    private static readonly TimeSpan DueSlack = TimeSpan.FromSeconds(5);

    public SynchronizationService(
        IWorkflowDefinitionProvider definitionProvider,
        ISqlExecutionRepository sqlExecutionRepository,
        IWorkflowTemplateRenderer templateRenderer,
        IApiClient apiClient,
        IOptions<WorkerOptions> workerOptions,
        ILogger<SynchronizationService> logger)
    {
        _definitionProvider = definitionProvider;
        _sqlExecutionRepository = sqlExecutionRepository;
        _templateRenderer = templateRenderer;
        _apiClient = apiClient;
        _workerOptions = workerOptions.Value;
        _logger = logger;
    }

    /// <summary>
    /// Runs the workflow loaded from the given file now, whether or not it is enabled or due.
    /// </summary>
    public async Task RunWorkflowAsync(string fileName, CancellationToken cancellationToken)
    {
        var definitions = await _definitionProvider.GetDefinitionsAsync(cancellationToken);
        var definition = definitions.FirstOrDefault(candidate =>
                string.Equals(Path.GetFileName(candidate.SourceFilePath), fileName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(
                $"Nie wczytano workflow z pliku '{fileName}': plik nie istnieje albo definicja jest nieprawidłowa (szczegóły w logach).");

        await RunAsync(definition, cancellationToken);
    }

    /// <summary>
    /// Runs every enabled workflow that is due. A failed workflow waits InitialBackoffSeconds,
    /// doubled with each further failure up to MaxBackoffMinutes; the others go on. Intervals and
    /// backoffs count from the start of the pass.
    /// </summary>
    public async Task SynchronizeAsync(CancellationToken cancellationToken)
    {
        var startedAtUtc = DateTime.UtcNow;
        foreach (var definition in await _definitionProvider.GetDefinitionsAsync(cancellationToken))
        {
            var schedule = _schedules.GetOrAdd(definition.Name, _ => new WorkflowSchedule());
            if (!definition.Enabled || startedAtUtc + DueSlack < schedule.NextRunUtc)
            {
                continue;
            }

            try
            {
                await RunAsync(definition, cancellationToken);
                schedule.Failures = 0;
                schedule.NextRunUtc = startedAtUtc.AddMinutes(definition.IntervalMinutes ?? _workerOptions.IntervalMinutes);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                schedule.Failures++;
                var backoff = TimeSpan.FromSeconds(Math.Min(
                    _workerOptions.InitialBackoffSeconds * Math.Pow(2, schedule.Failures - 1),
                    _workerOptions.MaxBackoffMinutes * 60.0));
                schedule.NextRunUtc = startedAtUtc + backoff;
                _logger.LogError(exception, "Workflow '{WorkflowName}' failed; next attempt in {BackoffSeconds} s.",
                    definition.Name, backoff.TotalSeconds);
            }
        }
    }

    private async Task RunAsync(WorkflowDefinition definition, CancellationToken cancellationToken)
    {
        using var database = WorkflowDatabaseContext.Push(definition.Database.ConnectionString);

        var batchSize = definition.BatchSize ?? _workerOptions.BatchSize;
        var timeoutSeconds = definition.TimeoutSeconds ?? _workerOptions.RequestTimeoutSeconds;
        var variables = new Dictionary<string, object?>(definition.Variables, StringComparer.OrdinalIgnoreCase);
        var context = new WorkflowExecutionContext
        {
            Workflow = definition,
            Variables = variables,
            System = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["batchSize"] = batchSize,
                ["timeoutSeconds"] = timeoutSeconds,
                ["machineName"] = Environment.MachineName,
                ["startedAtUtc"] = DateTime.UtcNow
            }
        };

        // Rendered as parameters, so a var that is one placeholder keeps its type, e.g. fn.sqlRows.
        var templates = definition.Variables
            .Where(pair => pair.Value is string)
            .ToDictionary(pair => pair.Key, pair => (string)pair.Value!, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in await _templateRenderer.RenderParametersAsync(templates, context, cancellationToken))
        {
            variables[name] = value;
        }

        // The api section may hold placeholders, e.g. {{ secrets.R2_PASSWORD }}, rendered for the login.
        using var api = WorkflowApiContext.Push(new WorkflowApiOptions
        {
            LoginEndpoint = await _templateRenderer.RenderStringAsync(definition.Api.LoginEndpoint, context, cancellationToken),
            RefreshEndpoint = await _templateRenderer.RenderStringAsync(definition.Api.RefreshEndpoint, context, cancellationToken),
            Username = await _templateRenderer.RenderStringAsync(definition.Api.Username, context, cancellationToken),
            Password = await _templateRenderer.RenderStringAsync(definition.Api.Password, context, cancellationToken),
            CompanyId = definition.Api.CompanyId,
            LoginReason = definition.Api.LoginReason
        });

        var sourceParameters = await _templateRenderer.RenderParametersAsync(definition.Source.Parameters, context, cancellationToken);
        var rows = (await _sqlExecutionRepository.QueryRowsAsync(definition.Source.Query, sourceParameters, cancellationToken))
            .Take(batchSize)
            .ToList();

        var summary = new WorkflowRunSummary { ReservedCount = rows.Count };
        foreach (var row in rows)
        {
            var rowContext = context with { Row = row };
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, template) in definition.Transport.Headers)
            {
                headers[name] = await _templateRenderer.RenderStringAsync(template, rowContext, cancellationToken);
            }

            var request = new WorkflowHttpRequest
            {
                WorkflowName = definition.Name,
                Method = await _templateRenderer.RenderStringAsync(definition.Transport.Method, rowContext, cancellationToken),
                Url = await _templateRenderer.RenderStringAsync(definition.Transport.Url, rowContext, cancellationToken),
                Headers = headers,
                Body = definition.Transport.Body is null
                    ? null
                    : await _templateRenderer.RenderStringAsync(definition.Transport.Body, rowContext, cancellationToken),
                Timeout = TimeSpan.FromSeconds(timeoutSeconds)
            };

            var result = await _apiClient.SendAsync(request, cancellationToken);
            var resultContext = rowContext with { Result = result, ErrorMessage = result.ErrorMessage };
            var action = result.IsSuccess ? definition.Result.OnSuccess : definition.Result.OnFailure;
            if (action is not null)
            {
                var parameters = await _templateRenderer.RenderParametersAsync(action.Parameters, resultContext, cancellationToken);
                await _sqlExecutionRepository.ExecuteAsync(action.Query, parameters, cancellationToken);
            }

            if (result.IsSuccess)
            {
                summary.SucceededCount++;
            }
            else
            {
                summary.FailedCount++;
            }
        }

        _logger.LogInformation(
            "Workflow '{WorkflowName}' finished: {ReservedCount} rows, {SucceededCount} sent, {FailedCount} failed.",
            definition.Name, summary.ReservedCount, summary.SucceededCount, summary.FailedCount);
    }

    private sealed class WorkflowSchedule
    {
        public DateTime NextRunUtc { get; set; }

        public int Failures { get; set; }
    }
}
