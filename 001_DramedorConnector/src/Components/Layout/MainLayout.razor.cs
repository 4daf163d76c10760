/*
 * Lays out every page as a Radzen layout with a sidebar and a body. The sidebar holds a brand link
 * to the root, a navigation list of three NavLinks for the root, secrets and logs routes, and a
 * static footer. The body wraps the routed page, which the router supplies as Body, in a main
 * element. A RadzenComponents host is rendered after the layout with interactive server rendering,
 * giving Radzen's DialogService and similar services a place to show their popups.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Radzen.Blazor;

namespace Dramedor.Connector.Components.Layout;

public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<RadzenLayout>(0);
        __builder.AddComponentParameter(1, "class", "connector-layout");
        __builder.AddAttribute(2, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<RadzenSidebar>(3);
            __builder2.AddComponentParameter(4, "class", "connector-sidebar");
            // The sidebar is fixed as expanded; nothing in this layout toggles it.
            __builder2.AddComponentParameter(5, "Expanded", true);
            __builder2.AddAttribute(6, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.AddMarkupContent(7, "<a class=\"connector-brand\" href=\"/\"><img src=\"/favicon.ico\" alt> <span>Dramedor <b>Connector</b></span></a>\n        ");
                __builder3.OpenElement(8, "nav");
                __builder3.AddAttribute(9, "class", "connector-nav");
                // Gives the nav landmark an accessible name for screen readers.
                __builder3.AddAttribute(10, "aria-label", "Nawigacja główna");
                __builder3.OpenComponent<NavLink>(11);
                __builder3.AddComponentParameter(12, "href", "/");
                // Matches the whole URL, so the root link is active only on "/" and not on every
                // page whose path starts with "/".
                __builder3.AddComponentParameter(13, "Match", NavLinkMatch.All);
                __builder3.AddAttribute(14, "ChildContent", (RenderFragment)(__builder4 =>
                {
                    __builder4.AddMarkupContent(15, "<span class=\"material-symbols-rounded\">account_tree</span>Workflow");
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(16, "\n            ");
                __builder3.OpenComponent<NavLink>(17);
                // This link and the logs link use the default prefix match, so they also stay
                // active on paths below their route.
                __builder3.AddComponentParameter(18, "href", "/secrets");
                __builder3.AddAttribute(19, "ChildContent", (RenderFragment)(__builder4 =>
                {
                    __builder4.AddMarkupContent(20, "<span class=\"material-symbols-rounded\">key</span>Sekrety");
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(21, "\n            ");
                __builder3.OpenComponent<NavLink>(22);
                __builder3.AddComponentParameter(23, "href", "/logs");
                __builder3.AddAttribute(24, "ChildContent", (RenderFragment)(__builder4 =>
                {
                    __builder4.AddMarkupContent(25, "<span class=\"material-symbols-rounded\">article</span>Logi");
                }
                ));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(26, "\n        ");
                __builder3.AddMarkupContent(27, "<div class=\"connector-sidebar-footer\"><span></span>Panel lokalny</div>");
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(28, "\n    ");
            __builder2.OpenComponent<RadzenBody>(29);
            __builder2.AddComponentParameter(30, "class", "connector-body");
            __builder2.AddAttribute(31, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenElement(32, "main");
                __builder3.AddAttribute(33, "class", "connector-main");
                // Body is the content of the page the router is currently showing.
                __builder3.AddContent(34, Body);
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(35, "\n");
        // Rendered once here, next to the layout, so the host for Radzen popups exists on every
        // page that uses this layout.
        __builder.OpenComponent<RadzenComponents>(36);
        // Only this component gets the InteractiveServer render mode here, so it can react to
        // service calls over the server connection even when the layout around it renders without
        // interactivity.
        __builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        __builder.CloseComponent();
    }
}
