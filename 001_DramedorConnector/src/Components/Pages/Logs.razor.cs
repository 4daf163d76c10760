/*
 * Shows a read-only table of log entries taken from the injected UiLogStore, in the reverse of the
 * order the store returns them. The entries are copied when the page initializes and again on each
 * click of the refresh button, so entries added to the store in between stay hidden until the next
 * copy. The render code reads only that copied list. It shows a placeholder paragraph when the
 * list is empty and otherwise one table row per entry.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using Dramedor.Connector.Services;

namespace Dramedor.Connector.Components.Pages;

[Route("/logs")]
public class Logs : ComponentBase
{
    [Inject]
    private UiLogStore LogStore { get; set; } = null!;

    /// <summary>
    /// Starts as an empty list, so a render before Refresh has run shows the placeholder and does
    /// not fail.
    /// </summary>
    private IReadOnlyList<UiLogEntry> entries = [];

    protected override void OnInitialized()
    {
        Refresh();
    }

    private void Refresh()
    {
        // Materializes the reversed sequence into a new array, so the table keeps a fixed
        // snapshot; if the store returns A, B, C, the rows read C, B, A.
        entries = [.. LogStore.GetEntries().Reverse()];
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "page-heading");
        __builder.AddMarkupContent(2, "<div><h1>Logi</h1><p>Ostatnie wpisy z działania Connectora.</p></div>\n    ");
        __builder.OpenComponent<RadzenButton>(3);
        __builder.AddComponentParameter(4, "Text", "Odśwież");
        __builder.AddComponentParameter(5, "ButtonStyle", ButtonStyle.Secondary);
        // The click re-runs Refresh; because the callback is bound to this component, Blazor
        // renders again after it returns, which shows the new snapshot.
        __builder.AddComponentParameter(6, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(Refresh)));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\n");
        __builder.OpenComponent<RadzenCard>(8);
        __builder.AddComponentParameter(9, "class", "logs-card");
        __builder.AddAttribute(10, "ChildContent", (RenderFragment)((__builder2) => {
            if (entries.Count == 0)
            {
                __builder2.AddMarkupContent(11, "<p class=\"empty-text\">Brak wpisów.</p>");
            }
            else
            {
                __builder2.OpenElement(12, "table");
                __builder2.AddAttribute(13, "class", "logs-table");
                __builder2.AddMarkupContent(14, "<thead><tr><th>Czas</th><th>Poziom</th><th>Kategoria</th><th>Komunikat</th></tr></thead>");
                __builder2.OpenElement(15, "tbody");
                foreach (var entry in entries)
                {
                    __builder2.OpenElement(16, "tr");
                    __builder2.OpenElement(17, "td");
                    // Converts to the time zone of the process running this code and prints a
                    // 24-hour clock, e.g. 2024-01-05 14:03:09 in that layout.
                    __builder2.AddContent(18, entry.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                    __builder2.CloseElement();
                    __builder2.OpenElement(19, "td");
                    __builder2.AddContent(20, entry.Level);
                    __builder2.CloseElement();
                    __builder2.OpenElement(21, "td");
                    __builder2.AddContent(22, entry.Category);
                    __builder2.CloseElement();
                    __builder2.OpenElement(23, "td");
                    __builder2.AddContent(24, entry.Message);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
        }));
        __builder.CloseComponent();
    }
}
