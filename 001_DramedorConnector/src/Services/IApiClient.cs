/*
 * Declares sending one workflow HTTP request and returning its send result.
 */
using Dramedor.Connector.Models;

namespace Dramedor.Connector.Services;

public interface IApiClient
{
    Task<ApiSendResult> SendAsync(
        WorkflowHttpRequest request,
        CancellationToken cancellationToken);
}
