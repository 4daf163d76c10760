using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Radzen;
using Radzen.Blazor;
using Dramedor.Connector.Components.Dialogs;
using Dramedor.Connector.Services;

namespace Dramedor.Connector.Components.Pages;

/// <summary>
/// Lists only secret names. Values are written by SecretDialog and are never read back on this
/// page.
/// </summary>
[Route("/secrets")]
public class Secrets : ComponentBase
{
    [Inject]
    private DialogService DialogService { get; set; } = null!;

    [Inject]
    private ISecretStore SecretStore { get; set; } = null!;

    private IReadOnlyList<string> secretNames = [];
    private string message = string.Empty;
    private AlertStyle messageStyle = AlertStyle.Info;

    protected override void OnInitialized()
    {
        Refresh();
    }

    private void Refresh()
    {
        secretNames = [.. SecretStore.GetNames()];
    }

    private async Task AddAsync()
    {
        // SecretDialog is expected to save the secret itself and close with its name. Any other
        // result, including null from a cancel, leaves the page unchanged.
        var result = await DialogService.OpenAsync<SecretDialog>(
            "Dodaj sekret",
            null,
            new DialogOptions
            {
                Width = "440px",
                Resizable = false,
                Draggable = true
            });

        if (result is not string name)
        {
            return;
        }

        // The list is reloaded from the store rather than edited locally, so it always shows what
        // was actually saved.
        Refresh();
        message = $"Zapisano sekret {name}.";
        messageStyle = AlertStyle.Success;
    }

    /// <summary>
    /// Deletes right away with no confirmation step. The name comes from the grid row that was
    /// clicked.
    /// </summary>
    private void Delete(string secret)
    {
        SecretStore.Delete(secret);
        Refresh();
        message = $"Usunięto sekret {secret}.";
        messageStyle = AlertStyle.Success;
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "page-heading");
        __builder.AddMarkupContent(2, "<div><h1>Sekrety</h1><p>Wartości są szyfrowane lokalnie i nigdy nie są wyświetlane ponownie.</p></div>");
        __builder.OpenComponent<global::Radzen.Blazor.RadzenButton>(3);
        __builder.AddComponentParameter(4, "Text", (object)"Dodaj sekret");
        __builder.AddComponentParameter(5, "Icon", (object)"add");
        __builder.AddComponentParameter(6, "Click", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new global::System.Func<global::System.Threading.Tasks.Task>(this.AddAsync))));
        __builder.CloseComponent();
        __builder.CloseElement();
        // The alert stays until another action replaces the message, because nothing clears it
        // after a success.
        if (!string.IsNullOrWhiteSpace(message))
        {
            __builder.OpenComponent<global::Radzen.Blazor.RadzenAlert>(7);
            __builder.AddComponentParameter(8, "AlertStyle", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Radzen.AlertStyle>(messageStyle));
            __builder.AddComponentParameter(9, "class", (object)"page-alert");
            __builder.AddAttribute(10, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => __builder2.AddContent(11, message)));
            __builder.CloseComponent();
        }
        __builder.OpenComponent<global::Radzen.Blazor.RadzenCard>(12);
        __builder.AddComponentParameter(13, "class", (object)"secrets-card");
        __builder.AddAttribute(14, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<global::Radzen.Blazor.RadzenDataGrid<string>>(15);
            __builder2.AddComponentParameter(16, "Data", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IEnumerable<string>>((global::System.Collections.Generic.IEnumerable<string>)secretNames));
            __builder2.AddComponentParameter(17, "AllowPaging", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.AddComponentParameter(18, "PageSize", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(10));
            __builder2.AddComponentParameter(19, "EmptyText", (object)"Brak zapisanych sekretów.");
            __builder2.AddAttribute(20, "Columns", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenDataGridColumn<string>>(21);
                __builder3.AddComponentParameter(22, "Title", (object)"Nazwa sekretu");
                __builder3.AddAttribute(23, "Template", (global::Microsoft.AspNetCore.Components.RenderFragment<string>)((secret) => (__builder4) => {
                    __builder4.OpenElement(24, "code");
                    __builder4.AddContent(25, secret);
                    __builder4.CloseElement();
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(26, "\n            ");
                __builder3.OpenComponent<global::Radzen.Blazor.RadzenDataGridColumn<string>>(27);
                __builder3.AddComponentParameter(28, "Title", (object)"Akcje");
                __builder3.AddComponentParameter(29, "Width", (object)"120px");
                __builder3.AddComponentParameter(30, "TextAlign", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Radzen.TextAlign>(global::Radzen.TextAlign.Right));
                __builder3.AddAttribute(31, "Template", (global::Microsoft.AspNetCore.Components.RenderFragment<string>)((secret) => (__builder4) => {
                    __builder4.OpenComponent<global::Radzen.Blazor.RadzenButton>(32);
                    __builder4.AddComponentParameter(33, "Text", (object)"Usuń");
                    __builder4.AddComponentParameter(34, "Icon", (object)"delete");
                    __builder4.AddComponentParameter(35, "ButtonStyle", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Radzen.ButtonStyle>(global::Radzen.ButtonStyle.Danger));
                    __builder4.AddComponentParameter(36, "Size", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Radzen.ButtonSize>(global::Radzen.ButtonSize.Small));
                    // Each row's lambda captures that row's secret, so the right name reaches
                    // Delete even as the list is rebuilt.
                    __builder4.AddComponentParameter(37, "Click", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new global::System.Action(() => Delete(secret)))));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
