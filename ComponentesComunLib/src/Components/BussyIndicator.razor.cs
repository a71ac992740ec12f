/*
 * Renders a static spinner with a Spanish "loading data" caption. It takes no parameters and keeps
 * no state, so every render produces the same markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ComponentesComunLib.Components;

public class BussyIndicator : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<div class=\"container-spinner\" b-mliy1tb3m3><div class=\"spinner-small-text\" b-mliy1tb3m3>Cargando datos...</div>\r\n    " +
            "<div class=\"spinner-small\" b-mliy1tb3m3></div></div>");
    }
}
