/*
 * Checks the license, builds the web host, may show an interactive startup menu that can update
 * and exit, and then runs the host until shutdown. BuildApp registers validated options, UI
 * logging, secrets, workflow handling, SQL access, the API client and a hosted synchronization
 * worker. It adds the Razor and Radzen panel only when the UI is enabled.
 */
using Dramedor.Connector.Components;
using Dramedor.Connector.Configuration;
using Dramedor.Connector.Repositories;
using Dramedor.Connector.Services;
using Dramedor.Licensing;
using Dramedor.Updates;
using Microsoft.AspNetCore.Http.HttpResults;
using Radzen;

namespace Dramedor.Connector;

public class Program
{
    public static async Task Main(string[] args)
    {
        try
        {
            // License check runs first, so nothing else starts without a valid license.json.
            LicenseValidator.ValidateFile(Path.Combine(AppContext.BaseDirectory, "license.json"), LicenseProduct.Connector);
        }
        catch (LicenseValidationException ex)
        {
            // When the license fails, the message goes to standard error and Main returns before
            // the host is built, so no service or worker starts.
            Console.Error.WriteLine("Nie można uruchomić Connectora: " + ex.Message);
            return;
        }

        var app = BuildApp(args);

        // The startup menu, which may update and exit, is shown only on an interactive console.
        if (ConnectorStartupMenu.IsInteractiveConsole())
        {
            // A missing Update section falls back to default FtpUpdateOptions instead of null.
            var updateOptions = app.Configuration.GetSection("Update").Get<FtpUpdateOptions>() ?? new FtpUpdateOptions();
            // When the menu returns true, Main returns before RunAsync and the host never starts.
            if (await ConnectorStartupMenu.RunWithUpdateAsync(new FtpApplicationUpdater(updateOptions, "Connector"), CancellationToken.None))
                return;
        }

        await app.RunAsync();
    }

    /// <summary>
    /// Builds the host: services, the background synchronization and, with Ui:Enabled, the panel on
    /// Ui:Url. It starts nothing; the caller has already passed the license check.
    /// </summary>
    public static WebApplication BuildApp(string[] args)
    {
        // The content root is the program folder, so configuration files are found there whatever
        // the current working directory is.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(Program).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });

        AddValidatedOptions<UiOptions>(builder, UiOptions.SectionName);
        AddValidatedOptions<WorkerOptions>(builder, WorkerOptions.SectionName);
        AddValidatedOptions<WorkflowEngineOptions>(builder, WorkflowEngineOptions.SectionName);
        AddValidatedOptions<DatabaseOptions>(builder, DatabaseOptions.SectionName);

        builder.Services.AddSingleton<UiLogStore>();
        builder.Services.AddSingleton<ILoggerProvider, UiLogProvider>();
        builder.Services.AddSingleton<ISecretStore, WindowsSecretStore>();
        builder.Services.AddSingleton<IWorkflowDefinitionProvider, YamlWorkflowDefinitionProvider>();
        builder.Services.AddSingleton<WorkflowEditorService>();
        builder.Services.AddSingleton<ISqlExecutionRepository, SqlExecutionRepository>();
        builder.Services.AddSingleton<IWorkflowTemplateRenderer>(services => new WorkflowTemplateRenderer(
            services.GetRequiredService<ISqlExecutionRepository>(),
            services.GetRequiredService<ISecretStore>()));
        builder.Services.AddHttpClient("DramedorR2API");
        builder.Services.AddSingleton<IApiClient, ApiClient>();
        builder.Services.AddSingleton<SynchronizationService>();
        // The interface resolves to the same singleton as the concrete registration, so both share
        // one instance and its state.
        builder.Services.AddSingleton<ISynchronizationService>(services => services.GetRequiredService<SynchronizationService>());
        builder.Services.AddHostedService<SynchronizationWorker>();

        // UiOptions are read directly here because the validated options are not yet available; a
        // missing section gives defaults. The URL is applied even when the panel is disabled.
        var ui = builder.Configuration.GetSection(UiOptions.SectionName).Get<UiOptions>() ?? new UiOptions();
        builder.WebHost.UseUrls(ui.Url);
        if (!ui.Enabled)
            return builder.Build();

        // Static web assets are otherwise loaded by default only in the Development environment.
        builder.WebHost.UseStaticWebAssets();
        builder.Services.AddRadzenComponents();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();

        var app = builder.Build();
        // The antiforgery middleware is added before the component endpoints, which need it for
        // form posts.
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
        // An address that matches no page still gets App, so Routes shows its not-found content.
        app.MapFallback(() => new RazorComponentResult<App> { StatusCode = StatusCodes.Status404NotFound });
        return app;
    }

    /// <summary>
    /// Binds the section and validates its data annotations when the host starts, so invalid
    /// settings stop startup instead of failing on first use.
    /// </summary>
    private static void AddValidatedOptions<TOptions>(WebApplicationBuilder builder, string sectionName)
        where TOptions : class =>
        builder.Services.AddOptions<TOptions>()
            .Bind(builder.Configuration.GetSection(sectionName))
            .ValidateDataAnnotations()
            .ValidateOnStart();
}
