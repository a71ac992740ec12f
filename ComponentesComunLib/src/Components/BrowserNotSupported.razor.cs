/*
 * Renders a fixed, full-height page, centred with flex utility classes, telling the user that
 * their browser is not supported. It has no parameters or state, so every render produces the same
 * output.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ComponentesComunLib.Components;
public class BrowserNotSupported : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The whole page is one markup frame at sequence 0, so diffing never finds anything to
        // update. The image path is relative and resolves against the page's base address.
        builder.AddMarkupContent(0,
            "<div class=\"d-flex flex-column justify-content-center align-items-center vh-100\">" +
            "<div class=\"d-flex\"><img class=\"mt-2 mr-4\" src=\"images/sad.svg\" width=\"60\" height=\"60\">\r\n        " +
            "<div><div class=\"h1\">Your browser is not supported.</div>\r\n            " +
            "<p style=\"font-size: 1rem; opacity: 0.75;\" class=\"m-0\">In .NET 5.0, Blazor does not support Microsoft Internet Explorer and Microsoft Edge Legacy " +
            "(refer to <a target=\"_blank\" href=\"https://docs.devexpress.com/Blazor/401588/common-concepts/supported-browsers\">Supported Browsers</a>)." +
            "<br>Please use a different browser to run ZalvaZoWebApp.</p></div></div></div>");
    }
}
