using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Dramedor.Connector.Components;

/// <summary>
/// Root component: the HTML page with Radzen's theme and script, the app's stylesheet and the
/// diagram script. Routes runs interactively on the server, because the pages use buttons, a
/// select, dialogs and JS interop.
/// </summary>
public class App : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        __builder.OpenElement(1, "html");
        __builder.AddAttribute(2, "lang", "pl");
        __builder.OpenElement(3, "head");
        __builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n    <base href=\"/\">\n    <title>Dramedor Connector</title>\n    <link rel=\"stylesheet\" href=\"_content/Radzen.Blazor/css/material.css\">\n    <link rel=\"stylesheet\" href=\"app.css\">\n    <link rel=\"icon\" href=\"favicon.ico\">\n    ");
        __builder.OpenComponent<HeadOutlet>(5);
        __builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(6, "\n");
        __builder.OpenElement(7, "body");
        __builder.OpenComponent<Routes>(8);
        __builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        __builder.CloseComponent();
        __builder.AddMarkupContent(9, "\n    <script src=\"_framework/blazor.web.js\"></script>\n    <script src=\"_content/Radzen.Blazor/Radzen.Blazor.js\"></script>\n    <script src=\"workflow-diagram.js\"></script>");
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
