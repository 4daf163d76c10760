/*
 * Serves as the root routing component. The router scans the assembly holding Program for page
 * components with route attributes and renders a match inside MainLayout, or shows a not-found
 * heading inside the same layout when no route matches.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using System.Reflection;
using Dramedor.Connector.Components.Layout;

namespace Dramedor.Connector.Components;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Router>(0);
        __builder.AddComponentParameter(1, "AppAssembly", typeof(Program).Assembly);
        __builder.AddAttribute(2, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder2) => {
            __builder2.OpenComponent<RouteView>(3);
            __builder2.AddComponentParameter(4, "RouteData", routeData);
            // Pages that declare no layout of their own are wrapped in MainLayout.
            __builder2.AddComponentParameter(5, "DefaultLayout", typeof(MainLayout));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(6, "\n        ");
            // After each navigation FocusOnNavigate moves focus to the element matching the h1
            // selector, so keyboard and screen-reader users land on the new page's heading.
            __builder2.OpenComponent<FocusOnNavigate>(7);
            __builder2.AddComponentParameter(8, "RouteData", routeData);
            __builder2.AddComponentParameter(9, "Selector", "h1");
            __builder2.CloseComponent();
        }));
        __builder.AddAttribute(10, "NotFound", (RenderFragment)((__builder2) => {
            // LayoutView applies MainLayout explicitly, because no RouteView takes part on this
            // path.
            __builder2.OpenComponent<LayoutView>(11);
            __builder2.AddComponentParameter(12, "Layout", typeof(MainLayout));
            __builder2.AddAttribute(13, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(14, "<h1>Nie znaleziono strony</h1>");
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
