/*
 * Holds one required database connection string; the empty default fails Required validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Dramedor.Connector.Configuration;

public sealed class DatabaseOptions
{
    public const string SectionName = "ConnectionStrings";

    [Required]
    public string Database { get; init; } = string.Empty;
}
