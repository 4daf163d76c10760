/*
 * Gathers the namespace imports shared by the components; the class itself has only an empty
 * Execute method.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using static Microsoft.AspNetCore.Components.Web.RenderMode;
using Dramedor.Connector;
using Dramedor.Connector.Components;

namespace Dramedor.Connector.Components;

public class _Imports
{
    protected void Execute()
    {
    }
}
