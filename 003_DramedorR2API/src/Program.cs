/*
 * Starts R2API: it checks the license, lets a worker process take its own path, and optionally
 * shows the interactive startup menu. It then loads R2 settings, empties the session root and
 * builds the web host with HTTPS, controllers, JWT bearer auth, sessions and health endpoints. Any
 * startup exception is printed, and on an interactive console the window waits for a key before
 * closing.
 */
using Dramedor.Licensing;
using Dramedor.Updates;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.IdentityModel.Tokens;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Dramedor.R2API;

public class Program
{
    public static string GenerateKey(int keySizeInBytes)
    {
        byte[] randomBytes = RandomNumberGenerator.GetBytes(keySizeInBytes);
        return Convert.ToBase64String(randomBytes);
    }

    /// <summary>
    /// Created once per process from random bytes, so bearer tokens signed before a restart no
    /// longer validate.
    /// </summary>
    public static SymmetricSecurityKey SigningKey =
        (SymmetricSecurityKey)GetIssuerSigningKey();
    public static SecurityKey GetIssuerSigningKey()
    {
       // 32 random bytes become a 44-character Base64 string, and its 44 UTF-8 bytes form the key.
       string randomKey = GenerateKey(32);
       byte[] byteKeyValue = Encoding.UTF8.GetBytes(randomKey);
       return new SymmetricSecurityKey(byteKeyValue);
    }
    
    public static async Task Main(string[] args)
    {
        var runAsWindowsService = args.Any(argument =>
            string.Equals(argument, "--windows-service", StringComparison.OrdinalIgnoreCase));

        try
        {
            try
            {
                // A failed license check stops startup before anything else runs.
                LicenseValidator.ValidateFile(Path.Combine(AppContext.BaseDirectory, "license.json"), LicenseProduct.R2API);
            }
            catch (LicenseValidationException ex)
            {
                Console.Error.WriteLine("Nie można uruchomić R2API: " + ex.Message);
                PauseBeforeExit(args, runAsWindowsService);
                return;
            }

            // When the worker runtime reports it handled this run, Main ends without building the
            // web host.
            if (await R2WorkerRuntime.TryRunAsync(args))
                return;

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });

            if (runAsWindowsService)
                builder.Host.UseWindowsService();

            // The startup menu runs only on an interactive console outside service mode; a true
            // result ends the process without starting the API.
            if (!runAsWindowsService && R2StartupMenu.IsInteractiveConsole())
            {
                var updateOptions = builder.Configuration.GetSection("Update").Get<FtpUpdateOptions>()
                    ?? new FtpUpdateOptions();
                var updater = new FtpApplicationUpdater(updateOptions, "R2API");
                if (await R2StartupMenu.RunAsync(updater, CancellationToken.None))
                    return;
            }

            // Must run before CleanSessionRoot, because SessionRootPath is empty until Configure
            // replaces the defaults.
            R2Options.Configure(builder.Configuration);

            // Remove sessions left by an unclean shutdown while no worker can be handling requests.
            ManageSessions.CleanSessionRoot();
            R2WorkerManager.Configure(builder.Configuration);

            var httpsOptions = builder.Configuration.GetSection("Dramedor:Https").Get<HttpsOptions>() ?? new HttpsOptions();
            if (httpsOptions.Enabled)
            {
                // Rejects ports outside 1-65535, for example 0 or 70000, before Kestrel is
                // configured.
                if (httpsOptions.Port is < 1 or > 65535)
                    throw new InvalidOperationException("Włączone HTTPS wymaga portu z zakresu 1-65535.");

                builder.WebHost.ConfigureKestrel(options =>
                {
                    options.ListenAnyIP(
                        httpsOptions.Port,
                        listenOptions => listenOptions.UseHttps(HttpsCertificateLoader.Load(httpsOptions.Certificate)));
                });
            }

            // Registered as scoped and added with AddService, so every controller action gets the
            // filter from dependency injection.
            builder.Services.AddScoped<SessionActivityFilter>();
            builder.Services.AddControllers(options =>
            {
                options.Filters.AddService<SessionActivityFilter>();
                options.Filters.Add<CompatibilityProblemDetailsFilter>();
            });
            builder.Services.AddHostedService<R2SessionCleanupService>();
            builder.Services.AddR2Diagnostics(builder.Configuration);
            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen();
            builder.Services.AddAuthentication();
            builder.Services.AddAuthentication("Bearer")
                .AddJwtBearer(options =>
                {
                    // Tokens must carry issuer and audience "Dramedor" and be signed with
                    // SigningKey.
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKey = SigningKey,
                        ValidateIssuer = true,
                        ValidIssuer = "Dramedor",
                        ValidateAudience = true,
                        ValidAudience = "Dramedor"
                    };
                });
            builder.Services.AddDistributedMemoryCache();
            builder.Services.AddSession();

            var app = builder.Build();
            // The worker manager gets a logger only after Build, and StopAll is hooked to shutdown
            // so that workers stop when the host stops.
            R2WorkerManager.SetLogger(app.Services.GetRequiredService<ILoggerFactory>());
            app.Lifetime.ApplicationStopping.Register(R2WorkerManager.StopAll);
            // Registered first, so the correlation id is on the response and in the log scope for
            // every later middleware and controller.
            app.UseMiddleware<CorrelationIdMiddleware>();
            app.UseMiddleware<ApiProblemDetailsMiddleware>();
            // Error status codes produced without a body get a problem-details body built from the
            // status code.
            app.UseStatusCodePages(async statusCodeContext =>
            {
                var context = statusCodeContext.HttpContext;
                var (title, error) = ApiProblemDetailsWriter.ForStatusCode(context.Response.StatusCode);
                await ApiProblemDetailsWriter.WriteAsync(context, context.Response.StatusCode, title, error);
            });
            app.UseAuthentication();
            if (app.Environment.IsDevelopment())
            {
                app.UseSwagger();
                app.UseSwaggerUI();
            }
            if (httpsOptions.Enabled)
                app.UseHttpsRedirection();
            app.UseAuthorization();
            app.UseSession();
            // Liveness runs only "live" checks and readiness only "ready" checks, matching the
            // tags set in AddR2Diagnostics.
            app.MapHealthChecks("/health/live", new HealthCheckOptions
            {
                Predicate = registration => registration.Tags.Contains("live"),
                ResponseWriter = WriteHealthResponse
            });
            app.MapHealthChecks("/health/ready", new HealthCheckOptions
            {
                Predicate = registration => registration.Tags.Contains("ready"),
                ResponseWriter = WriteHealthResponse
            });
            app.MapControllers();
            app.Run();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Nie można uruchomić R2API:");
            Console.Error.WriteLine(ex);
            PauseBeforeExit(args, runAsWindowsService);
        }
    }

    /// <summary>
    /// Writes only the overall status, such as {"status":"Healthy"}, without per-check details.
    /// </summary>
    private static Task WriteHealthResponse(HttpContext context, HealthReport report)
    {
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(JsonSerializer.Serialize(
            new { status = report.Status.ToString() }));
    }

    private static void PauseBeforeExit(string[] args, bool runAsWindowsService)
    {
        // No key prompt is shown when running as a service or worker or with redirected input,
        // where no one can answer it.
        if (runAsWindowsService || R2WorkerRuntime.IsWorker ||
            args.Length > 0 && args[0] == "--r2-worker" || Console.IsInputRedirected)
            return;

        Console.WriteLine();
        Console.WriteLine("Naciśnij dowolny klawisz, aby zamknąć okno.");
        Console.ReadKey(true);
    }
}
