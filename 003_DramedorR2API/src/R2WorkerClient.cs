/*
 * Sends one request to a worker over a local named pipe and waits for one reply, using a new
 * connection for each exchange. The request is serialized with the web JSON defaults (camelCase
 * names) and written as a single line. The reply is read as a single line and deserialized into a
 * status code and payload. One timeout covers connecting, writing and reading together, and a
 * cancellation caused by it surfaces as TimeoutException.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Dramedor.R2API
{
    public sealed class R2WorkerClient
    {
        private readonly string pipeName;
        private static readonly JsonSerializerOptions JsonOptions =
            new(JsonSerializerDefaults.Web);

        public R2WorkerClient(string pipeName) => this.pipeName = pipeName;

        /// <summary>
        /// Blocks the calling thread until the async exchange finishes, and each call opens and
        /// closes its own pipe.
        /// </summary>
        public R2WorkerResponse Send(R2WorkerRequest request, TimeSpan timeout)
            => SendAsync(request, timeout).GetAwaiter().GetResult();

        private async Task<R2WorkerResponse> SendAsync(R2WorkerRequest request, TimeSpan timeout)
        {
            // Created before connecting, so one deadline spans the whole exchange instead of each
            // step separately.
            using var timeoutCts = new CancellationTokenSource(timeout);
            using var pipe = new NamedPipeClientStream(
                ".",
                pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);

            try
            {
                await pipe.ConnectAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
            {
                throw new TimeoutException("Nie udało się połączyć z workerem R2 w wymaganym czasie.");
            }

            // With leaveOpen, disposing the writer does not close the pipe, which is closed by its
            // own using. AutoFlush sends the line before the read begins.
            using var writer = new StreamWriter(
                pipe,
                new UTF8Encoding(false),
                leaveOpen: true)
            {
                AutoFlush = true
            };

            using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);

            string requestJson = JsonSerializer.Serialize(request, JsonOptions);

            string? responseJson;

            try
            {
                await writer.WriteLineAsync(requestJson.AsMemory(), timeoutCts.Token);
                responseJson = await reader.ReadLineAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
            {
                throw new TimeoutException("Worker R2 nie odpowiedział w wymaganym czasie.");
            }

            // End of stream before any line raises IOException, and so does a reply consisting of
            // the JSON literal null.
            return responseJson is null
                ? throw new IOException("Worker R2 zakończył połączenie bez odpowiedzi.")
                : JsonSerializer.Deserialize<R2WorkerResponse>(
                    responseJson,
                    JsonOptions) ?? throw new IOException("Worker R2 zwrócił nieprawidłową odpowiedź.");
        }
    }

    public sealed record R2WorkerRequest(string Operation, string Payload);

    public sealed record R2WorkerResponse(int StatusCode, string Payload);

    public sealed record R2WorkerLogin(
        string Username,
        string Password,
        int Firma);
}
