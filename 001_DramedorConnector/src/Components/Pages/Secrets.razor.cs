/*
 * Lists the names of stored secrets and lets the user add or delete them; secret values never pass
 * through this page. Adding goes through a SecretDialog opened by the DialogService, and the page
 * reloads its list only when the dialog closes with a string, which it takes as the saved name.
 * Deleting calls the store directly. After either action the names are reloaded from
 * ISecretStore.GetNames and a success message is set, which the render code shows in an alert
 * above a paged grid of names.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using Dramedor.Connector.Components.Dialogs;
using Dramedor.Connector.Services;

namespace Dramedor.Connector.Components.Pages;

[Route("/secrets")]
public class Secrets : ComponentBase
{
    [Inject]
    private DialogService DialogService { get; set; } = null!;

    [Inject]
    private ISecretStore SecretStore { get; set; } = null!;

    /// <summary>
    /// A snapshot copy of the store's names; only Refresh replaces it, so the grid stays as it was
    /// until an add or delete succeeds.
    /// </summary>
    private IReadOnlyList<string> secretNames = [];
    /// <summary>
    /// An empty message means no alert is shown; it stays empty until the first add or delete.
    /// </summary>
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
        // Awaits until the dialog closes; only its close result tells this page whether anything
        // changed.
        var result = await DialogService.OpenAsync<SecretDialog>(
            "Dodaj sekret",
            null,
            new DialogOptions
            {
                Width = "440px",
                Resizable = false,
                Draggable = true
            });

        // Any result that is not a string, including null from a dialog closed without a value,
        // ends here without refreshing the list or changing the message.
        if (result is not string name)
        {
            return;
        }

        Refresh();
        message = $"Zapisano sekret {name}.";
        messageStyle = AlertStyle.Success;
    }

    private void Delete(string secret)
    {
        // The store call comes before Refresh so that the reloaded list reflects the deletion.
        SecretStore.Delete(secret);
        Refresh();
        message = $"Usunięto sekret {secret}.";
        messageStyle = AlertStyle.Success;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "page-heading");
        __builder.AddMarkupContent(2, "<div><h1>Sekrety</h1><p>Wartości są szyfrowane lokalnie i nigdy nie są wyświetlane ponownie.</p></div>");
        __builder.OpenComponent<RadzenButton>(3);
        __builder.AddComponentParameter(4, "Text", "Dodaj sekret");
        __builder.AddComponentParameter(5, "Icon", "add");
        __builder.AddComponentParameter(6, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(AddAsync)));
        __builder.CloseComponent();
        __builder.CloseElement();
        // The alert is rendered only when the message holds non-whitespace text.
        if (!string.IsNullOrWhiteSpace(message))
        {
            __builder.OpenComponent<RadzenAlert>(7);
            __builder.AddComponentParameter(8, "AlertStyle", messageStyle);
            __builder.AddComponentParameter(9, "class", "page-alert");
            __builder.AddAttribute(10, "ChildContent", (RenderFragment)((__builder2) => __builder2.AddContent(11, message)));
            __builder.CloseComponent();
        }
        __builder.OpenComponent<RadzenCard>(12);
        __builder.AddComponentParameter(13, "class", "secrets-card");
        __builder.AddAttribute(14, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<RadzenDataGrid<string>>(15);
            __builder2.AddComponentParameter(16, "Data", secretNames);
            __builder2.AddComponentParameter(17, "AllowPaging", true);
            // Ten names per page, so 25 names give three pages, the last one holding 5.
            __builder2.AddComponentParameter(18, "PageSize", 10);
            __builder2.AddComponentParameter(19, "EmptyText", "Brak zapisanych sekretów.");
            __builder2.AddAttribute(20, "Columns", (RenderFragment)((__builder3) => {
                __builder3.OpenComponent<RadzenDataGridColumn<string>>(21);
                __builder3.AddComponentParameter(22, "Title", "Nazwa sekretu");
                __builder3.AddAttribute(23, "Template", (RenderFragment<string>)((secret) => (__builder4) => {
                    __builder4.OpenElement(24, "code");
                    __builder4.AddContent(25, secret);
                    __builder4.CloseElement();
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(26, "\n            ");
                __builder3.OpenComponent<RadzenDataGridColumn<string>>(27);
                __builder3.AddComponentParameter(28, "Title", "Akcje");
                __builder3.AddComponentParameter(29, "Width", "120px");
                __builder3.AddComponentParameter(30, "TextAlign", TextAlign.Right);
                __builder3.AddAttribute(31, "Template", (RenderFragment<string>)((secret) => (__builder4) => {
                    __builder4.OpenComponent<RadzenButton>(32);
                    __builder4.AddComponentParameter(33, "Text", "Usuń");
                    __builder4.AddComponentParameter(34, "Icon", "delete");
                    __builder4.AddComponentParameter(35, "ButtonStyle", ButtonStyle.Danger);
                    __builder4.AddComponentParameter(36, "Size", ButtonSize.Small);
                    // Each row's lambda captures that row's own secret, so a click deletes the
                    // name shown on that row.
                    __builder4.AddComponentParameter(37, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => Delete(secret))));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
