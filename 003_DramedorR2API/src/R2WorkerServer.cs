/*
 * Serves one named-pipe client at a time, reading one JSON request per line and writing exactly
 * one JSON response line back. Each request is run by a single controller bound to this worker's
 * session id. The "initialize" operation creates the registry entry and logs into R2. Every other
 * operation first refreshes that entry and gets a 401 if it has expired. When a client disconnects
 * or breaks the pipe, the loop opens a fresh pipe instance and waits for the next client.
 */
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dramedor.R2API.Controllers;

namespace Dramedor.R2API;

public sealed class R2WorkerServer
{
    /// <summary>
    /// A single instance serves every request, so its ControllerContext is replaced at the start of
    /// each Execute.
    /// </summary>
    private readonly WorkerOperationsController controller;
    private readonly string pipeName;

    /// <summary>
    /// Web defaults give camelCase output and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public R2WorkerServer(string pipeName, string sessionId)
    {
        this.pipeName = pipeName;
        controller = new WorkerOperationsController(sessionId);
    }

    public async Task RunAsync()
    {
        while (true)
        {
            // One server instance with CurrentUserOnly allows a single connection at a time, and
            // only from processes running as the same user.
            using var server = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await server.WaitForConnectionAsync();
            try
            {
                // leaveOpen keeps the reader and writer from disposing the pipe, which its own
                // using disposes. The writer emits UTF-8 without a byte order mark.
                using var reader = new StreamReader(server, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
                using var writer = new StreamWriter(server, new System.Text.UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };

                // ReadLineAsync returns null when the client closes its end, which ends this
                // connection's loop.
                while (await reader.ReadLineAsync() is { } line)
                {
                    R2WorkerResponse response;
                    try
                    {
                        // A line that deserializes to null, malformed JSON, or any exception from
                        // the operation becomes a 500 reply, and the connection stays open for
                        // further lines.
                        var request = JsonSerializer.Deserialize<R2WorkerRequest>(line, JsonOptions) ?? throw new InvalidDataException("Brak komendy workera.");
                        response = controller.Execute(request);
                    }
                    catch (Exception ex)
                    {
                        response = new R2WorkerResponse(500, JsonSerializer.Serialize(new { success = false, error = ex.Message }, JsonOptions));
                    }
                    // AutoFlush sends each response line immediately, so the client can read its
                    // reply before sending its next request.
                    await writer.WriteLineAsync(JsonSerializer.Serialize(response, JsonOptions));
                }
            }
            catch (IOException)
            {
                // The client closed the pipe without reading its response (for example after its
                // timeout), so the write or the flush on dispose fails; only this connection ends.
            }
        }
    }

    private sealed class WorkerOperationsController : R2OperationsControllerBase
    {
        private readonly string sessionId;

        public WorkerOperationsController(string sessionId)
        {
            this.sessionId = sessionId;
        }

        public R2WorkerResponse Execute(R2WorkerRequest request)
        {
            // Each request gets a fresh HttpContext whose Authorization header carries a token
            // with only this worker's sid claim and no signing credentials.
            var httpContext = new DefaultHttpContext();
            httpContext.Request.Headers.Authorization = $"Bearer {CreateSessionToken()}";
            ControllerContext = new ControllerContext { HttpContext = httpContext };

            // Initialize is exempt because it creates the registry entry itself. Any other
            // operation on a missing or expired session returns 401 without running.
            if (request.Operation != "initialize" && !R2SessionRegistry.Touch(sessionId))
            {
                return new R2WorkerResponse(401, JsonSerializer.Serialize(new { success = false, error = "Sesja R2 wygasła" }, JsonOptions));
            }

            // The payload is deserialized into the body type for each operation name. An unknown
            // name gives 400, and a null payload makes Read throw, which RunAsync turns into 500.
            IActionResult result = request.Operation switch
            {
                "initialize" => Initialize(JsonSerializer.Deserialize<R2WorkerLogin>(request.Payload, JsonOptions)!),
                "pracownicy.search" => SearchPracownicy(Read<PracownicyBody>(request)),
                "pracownicy.update" => UpdatePracownikCore(Read<UpdatePracownikBody>(request)),
                "table.fields" => GetTableFieldsCore(Read<TableFieldsBody>(request)),
                "table.search" => SearchTableCore(Read<TableSearchBody>(request)),
                "table.update" => UpdateTableCore(Read<TableUpdateBody>(request)),
                "table.insert" => InsertTableCore(Read<TableInsertBody>(request)),
                "table.delete" => DeleteTableCore(Read<TableDeleteBody>(request)),
                "rcp.add" => AddRcpCore(Read<RcpBody>(request)),
                "session.test" => TestSessionCore(Read<CheckHandlesStatus>(request)),
                _ => new BadRequestObjectResult(new { success = false, error = "Nieznana operacja R2" })
            };
            return ToResponse(result);
        }

        /// <summary>
        /// Runs the same R2 login steps as the in-process branch of AuthController, but issues no
        /// token and returns only a success flag.
        /// </summary>
        private IActionResult Initialize(R2WorkerLogin login)
        {
            R2SessionRegistry.Create(sessionId, login.Username);
            R2SessionRegistry.TryGetActiveSession(sessionId, out var session);
            return R2NativeSessionGate.Execute<IActionResult>(session, () =>
            {
                ManageSessions.ReadOrCreate(sessionId, login.Firma, null, null, out _, out var message, out var success, out _);
                if (success != true)
                {
                    return new UnauthorizedObjectResult(new { success = false, error = message });
                }
                if (!ManageSessions.TryConnectDaneX(login.Firma, out var connectionError))
                {
                    return new UnauthorizedObjectResult(new { success = false, error = connectionError });
                }
                if (R2PAPI10session.LoginUser(login.Username, login.Password) <= 0)
                {
                    return new UnauthorizedObjectResult(new { success = false, error = R2PAPI10session.ShowLastError() });
                }
                FirmT = R2PAPI10session.OpenTable("Użytkownicy", false);
                if (FirmT == 0)
                {
                    return new BadRequestObjectResult(new { success = false, error = R2PAPI10session.ShowLastError() });
                }
                try
                {
                    return TryStoreLoggedUserDataInSession(FirmT, login.Username, sessionId, out var storeError)
                        ? new OkObjectResult(new { success = true })
                        : new BadRequestObjectResult(new { success = false, error = storeError });
                }
                finally
                {
                    // FirmT is always nonzero here because a zero handle returned earlier, so the
                    // close is unconditional.
                    R2PAPI10session.TableClose(FirmT);
                    FirmT = 0;
                }
            });
        }

        private T Read<T>(R2WorkerRequest request)
            => JsonSerializer.Deserialize<T>(request.Payload, JsonOptions) ?? throw new InvalidDataException("Nieprawidłowe dane komendy R2.");

        /// <summary>
        /// An ObjectResult keeps its status, defaulting to 200 when unset, with its value as the
        /// JSON body; a BadRequestObjectResult becomes 400. A bare StatusCodeResult gets the body
        /// "{}", and any other result type becomes 500.
        /// </summary>
        private static R2WorkerResponse ToResponse(IActionResult result)
        {
            if (result is ObjectResult objectResult)
            {
                return new R2WorkerResponse(objectResult.StatusCode ?? 200,
                    JsonSerializer.Serialize(objectResult.Value, JsonOptions));
            }
            if (result is StatusCodeResult status)
            {
                return new R2WorkerResponse(status.StatusCode, "{}");
            }
            return new R2WorkerResponse(500, JsonSerializer.Serialize(new { success = false, error = "Nieobsługiwany wynik R2" }, JsonOptions));
        }

        private string CreateSessionToken()
        {
            var token = new System.IdentityModel.Tokens.Jwt.JwtSecurityToken(
                claims: [new System.Security.Claims.Claim("sid", sessionId)]);
            return new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().WriteToken(token);
        }
    }
}
