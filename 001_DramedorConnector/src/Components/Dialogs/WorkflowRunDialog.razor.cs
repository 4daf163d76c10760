/*
 * Runs one workflow file through SynchronizationService after the dialog first renders, and shows
 * three steps: a fixed preparation step, an execution step driven by running, and a result step
 * driven by succeeded. OnAfterRenderAsync starts ExecuteAsync once and does not await it, so
 * rendering finishes while the run continues. When the run ends, the outcome or the exception
 * message is recorded, running is cleared and a re-render is requested through InvokeAsync. The
 * close button stays disabled until then.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using Dramedor.Connector.Services;

namespace Dramedor.Connector.Components.Dialogs;

public class WorkflowRunDialog : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "run-dialog");
        __builder.OpenElement(2, "p");
        __builder.AddAttribute(3, "class", "run-file");
        __builder.AddContent(4, WorkflowFileName);
        __builder.CloseElement();
        __builder.AddMarkupContent(5, "\n    ");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "run-steps");
        __builder.AddMarkupContent(8, "<div class=\"run-step done\"><span>✓</span><div><b>Przygotowanie</b><small>Workflow został przekazany do silnika.</small></div></div>\n        ");
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "run-step " + runClass);
        __builder.OpenElement(11, "span");
        __builder.AddContent(12, runIcon);
        __builder.CloseElement();
        __builder.OpenElement(13, "div");
        __builder.AddMarkupContent(14, "<b>Wykonywanie</b>");
        __builder.OpenElement(15, "small");
        __builder.AddContent(16, runText);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n        ");
        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "run-step " + resultClass);
        __builder.OpenElement(20, "span");
        __builder.AddContent(21, resultIcon);
        __builder.CloseElement();
        __builder.OpenElement(22, "div");
        __builder.AddMarkupContent(23, "<b>Wynik</b>");
        __builder.OpenElement(24, "small");
        __builder.AddContent(25, resultText);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(26, "\n    ");
        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", "dialog-actions");
        __builder.OpenComponent<RadzenButton>(29);
        __builder.AddComponentParameter(30, "Text", "Zamknij");
        __builder.AddComponentParameter(31, "ButtonStyle", ButtonStyle.Secondary);
        __builder.AddComponentParameter(32, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, (Action)(() => DialogService.CloseSide())));
        // Keeps the side dialog from being closed while the run is in progress.
        __builder.AddComponentParameter(33, "Disabled", running);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    [Inject]
    private DialogService DialogService { get; set; } = null!;

    [Inject]
    private SynchronizationService Synchronization { get; set; } = null!;

    [Parameter]
    public string WorkflowFileName { get; set; } = string.Empty;

    /// <summary>
    /// Starts true, so the first render shows the execution step as running and the close button as
    /// disabled.
    /// </summary>
    private bool running = true;

    /// <summary>
    /// Null means there is no outcome yet; the result properties map null, false and true to
    /// pending, failed and done.
    /// </summary>
    private bool? succeeded;

    /// <summary>
    /// Guards against starting a second run if the first-render branch is reached again.
    /// </summary>
    private bool started;

    private string? error;

    private string runClass => !running ? "done" : "running";

    private string runIcon => !running ? "✓" : "…";

    private string runText => !running ? "Synchronizacja została zakończona." : "Trwa wykonywanie synchronizacji…";

    private string resultClass => !succeeded.HasValue ? "pending" : !succeeded.Value ? "failed" : "done";

    private string resultIcon => !succeeded.HasValue ? "3" : !succeeded.Value ? "!" : "✓";

    /// <summary>
    /// On failure this shows the caught exception's message, and falls back to a generic text only
    /// if error is null.
    /// </summary>
    private string resultText => !succeeded.HasValue ? "Oczekiwanie na zakończenie." : !succeeded.Value ? (error ?? "Nie udało się uruchomić workflow.") : "Workflow został uruchomiony pomyślnie.";

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && !started)
        {
            started = true;
            // The task is not awaited, so this method returns at once and the run continues after
            // rendering.
            ExecuteAsync();
        }
        return Task.CompletedTask;
    }

    private async Task ExecuteAsync()
    {
        // Yielding first hands control back to the caller before any synchronization work starts.
        await Task.Yield();
        try
        {
            await Synchronization.RunWorkflowAsync(WorkflowFileName, CancellationToken.None);
            succeeded = true;
        }
        catch (Exception ex)
        {
            succeeded = false;
            error = ex.Message;
        }
        finally
        {
            running = false;
            // InvokeAsync posts the re-render to the component's dispatcher, because after the
            // awaited run this code may no longer be on the render context.
            await InvokeAsync(StateHasChanged);
        }
    }

    public WorkflowRunDialog() { }
}
