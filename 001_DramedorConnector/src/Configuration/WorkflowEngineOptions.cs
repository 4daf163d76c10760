/*
 * Holds workflow loading settings: a required path defaulting to "Workflows", reload on change on
 * by default, and fail-fast off by default.
 */
using System.ComponentModel.DataAnnotations;

namespace Dramedor.Connector.Configuration;

public sealed class WorkflowEngineOptions
{
    public const string SectionName = "Workflows";

    [Required]
    public string Path { get; init; } = "Workflows";

    public bool ReloadOnChange { get; init; } = true;

    public bool FailFastOnInvalidDefinition { get; init; }
}
