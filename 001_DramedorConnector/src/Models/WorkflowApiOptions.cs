/*
 * API login settings for one workflow: company id, login and refresh endpoints, and credentials.
 * Every string defaults to empty except the login reason, which has a fixed default text.
 */
namespace Dramedor.Connector.Models;

public sealed class WorkflowApiOptions
{
    public int CompanyId { get; init; }

    public string LoginEndpoint { get; init; } = string.Empty;

    public string RefreshEndpoint { get; init; } = string.Empty;

    public string Username { get; init; } = string.Empty;

    public string Password { get; init; } = string.Empty;

    public string LoginReason { get; init; } = "Dramedor Connector synchronization";
}
