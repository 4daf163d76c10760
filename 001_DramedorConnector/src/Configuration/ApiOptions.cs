/*
 * Holds settings for signing in to a remote API: login and refresh endpoints that must be URLs, a
 * username and password, a company id of at least 1, and a login reason with default text.
 */
using System.ComponentModel.DataAnnotations;

namespace Dramedor.Connector.Configuration;

public sealed class ApiOptions
{
    public const string SectionName = "Api";

    [Required]
    [Url]
    public string LoginEndpoint { get; init; } = string.Empty;

    [Required]
    [Url]
    public string RefreshEndpoint { get; init; } = string.Empty;

    [Required]
    public string Username { get; init; } = string.Empty;

    [Required]
    public string Password { get; init; } = string.Empty;

    [Range(1, int.MaxValue)]
    public int CompanyId { get; init; } = 1;

    [Required]
    public string LoginReason { get; init; } = "Dramedor Connector synchronization";
}
