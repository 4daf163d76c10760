/*
 * Exposes one authorized GET route that binds a CheckHandlesStatus body and returns whatever the
 * inherited TestSessionCore produces.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Dramedor.R2API.Controllers
{
    public sealed class SessionDiagnosticsController : R2OperationsControllerBase
    {
        [HttpGet("API/Auth/TEST")]
        [Authorize]
        public IActionResult Test([FromBody] CheckHandlesStatus body) =>
            TestSessionCore(body);
    }
}
