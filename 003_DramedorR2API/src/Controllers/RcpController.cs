/*
 * Exposes one authorized POST route whose JSON body is passed straight to the inherited AddRcpCore
 * handler.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Dramedor.R2API.Controllers
{
    public sealed class RcpController : R2OperationsControllerBase
    {
        [HttpPost("API/RCP/Add")]
        [Authorize]
        public IActionResult Add([FromBody] RcpBody body) =>
            AddRcpCore(body);
    }
}
