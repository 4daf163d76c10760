/*
 * Logs a user into R2 and issues a JWT bound to a new session id, and refreshes tokens for an
 * existing session. Login takes one of two paths. Outside a worker, it hands the credentials to
 * R2WorkerManager.Start and registers the session only after that succeeds. Inside a worker, it
 * registers the session first and runs the R2 login steps under R2NativeSessionGate, deleting the
 * session on any failure. Employee search and update endpoints delegate to the shared base-class
 * cores.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Dramedor.R2API.Controllers;

public sealed class AuthController : R2OperationsControllerBase
{
    private readonly ILogger<AuthController> _logger;

    public AuthController(ILogger<AuthController> logger)
    {
        _logger = logger;
    }

    [HttpPost("API/auth/GetNewJWT")]
    public IActionResult Login([FromBody] UserCredentials credentials)
    {
        // Blank or whitespace credentials get a 400 before any session id is created or
        // registered.
        if (string.IsNullOrWhiteSpace(credentials.Username) || string.IsNullOrWhiteSpace(credentials.Password))
        {
            return BadRequest(new { success = false, error = "Należy podać nazwę użytkownika i hasło" });
        }

        var username = credentials.Username;
        var password = credentials.Password;
        var firma = credentials.firma;
        // Only a ContentResult with a 2xx status counts as a successful worker start; any other
        // result goes back to the client unchanged and no registry entry is made.
        if (!R2WorkerRuntime.IsWorker)
        {
            var workerSessionId = Guid.NewGuid().ToString("N");

            var login = R2WorkerManager.Start(workerSessionId, username, password, firma);
            if (login is not ContentResult { StatusCode: >= 200 and < 300 })
            {
                return login;
            }

            R2SessionRegistry.Create(workerSessionId, username);
            var workerToken = GenerateJwtToken(username, workerSessionId);
            WriteLoginAudit(credentials.Reason, firma);
            return Ok(new { success = true, token = workerToken });
        }

        // The registry entry must exist before TryGetActiveSession so the gate receives this
        // session's native state.
        var sessionId = Guid.NewGuid().ToString("N");
        R2SessionRegistry.Create(sessionId, username);
        R2SessionRegistry.TryGetActiveSession(sessionId, out var nativeSession);
        // This is set only immediately before the success result, so the outer finally deletes the
        // session on every failed return and on any exception.
        var loggedIn = false;
        try
        {
            return R2NativeSessionGate.Execute<IActionResult>(nativeSession, () =>
            {
                // The steps run in order: read or create the session, connect the company data,
                // then log the user in; each failure returns 401 with its message.
                ManageSessions.ReadOrCreate(sessionId, firma, null, null, out _, out var message, out var success, out _);
                if (success != true)
                {
                    return Unauthorized(new { error = message });
                }

                if (!ManageSessions.TryConnectDaneX(firma, out var connectionError))
                {
                    return Unauthorized(new { error = connectionError });
                }

                if (R2PAPI10session.LoginUser(username, password) <= 0)
                {
                    return Unauthorized(new { error = R2PAPI10session.ShowLastError() });
                }

                // The token and the audit entry are produced before the users table is opened, so
                // a later 400 discards the token but the log line is already written.
                var newToken = GenerateJwtToken(username, sessionId);
                WriteLoginAudit(credentials.Reason, firma);

                // FirmT, inherited from the base, holds the table handle, and zero means the open
                // failed.
                FirmT = R2PAPI10session.OpenTable("Użytkownicy", false);
                if (FirmT == 0)
                {
                    return BadRequest(new { success = false, error = R2PAPI10session.ShowLastError() });
                }
                try
                {
                    if (!TryStoreLoggedUserDataInSession(FirmT, username, sessionId, out var storeError))
                    {
                        return BadRequest(new { success = false, error = storeError });
                    }
                    loggedIn = true;
                    return Ok(new { success = true, token = newToken });
                }
                finally
                {
                    // The handle is closed and reset to zero so the shared field never keeps a
                    // closed handle.
                    if (FirmT != 0)
                    {
                        R2PAPI10session.TableClose(FirmT);
                        FirmT = 0;
                    }
                }
            });
        }
        finally
        {
            if (!loggedIn)
            {
                // Cleanup errors are swallowed so they cannot replace the result or exception
                // already leaving the action.
                TryDeleteSession(sessionId);
            }
        }
    }

    private static void TryDeleteSession(string sessionId)
    {
        try
        {
            ManageSessions.Delete(sessionId);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only the company id and the reason are logged, with "(not provided)" used when the reason is
    /// blank.
    /// </summary>
    private void WriteLoginAudit(string? reason, int companyId)
    {
        _logger.LogInformation(
            "JWT access token issued after successful R2 login for company {CompanyId}. Reason: {Reason}.",
            companyId,
            string.IsNullOrWhiteSpace(reason) ? "(not provided)" : reason);
    }

    [HttpPost("API/auth/RefreshJWT")]
    [Authorize]
    public IActionResult RefreshJwt()
    {
        // No R2 call is made here; the new token reuses the session id and name from the current
        // token's claims.
        var sessionId = User.FindFirst("sid")?.Value;
        var username = User.Identity?.Name;

        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(username))
        {
            return Unauthorized(new { success = false, error = "Token nie zawiera identyfikatora sesji" });
        }

        var newToken = GenerateJwtToken(username, sessionId);

        return Ok(new { success = true, token = newToken });
    }
}

public sealed class PracownicyController : R2OperationsControllerBase
{
    [HttpPost("API/Pracownicy/Search")]
    [Authorize]
    public IActionResult Search([FromBody] PracownicyBody body)
    {
        return SearchPracownicy(body);
    }

    [HttpPost("API/Pracownicy/Update")]
    [Authorize]
    public IActionResult Update([FromBody] UpdatePracownikBody body)
    {
        return UpdatePracownikCore(body);
    }
}
