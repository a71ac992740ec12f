/*
 * Cascades itself to its child content and shows an informational modal popup when ProcessMessage
 * is called. The flow matches the error handler, but it uses the info CSS classes and a default
 * header of "Información". Visibility is kept in ShowMessage, which the popup's VisibleChanged
 * callback resets when the user closes it.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace ComponentesComunLib.Components;

public class MessageHandler : ComponentBase
{
    [Parameter]
    public RenderFragment ChildContent { get; set; }
    public string Message { get; set; } = string.Empty;
    public string HeaderMessage { get; set; } = string.Empty;
    public string BackgroundColor { get; set; } = "var(--success)";
    public string Color { get; set; } = "var(--light)";
    [Inject]
    ILogger<ErrorHandler> Logger { get; set; }
    protected bool ShowMessage { get; set; }
    /// <summary>
    /// Both texts are replaced on every call, and the header reverts to "Información" unless one is
    /// passed.
    /// </summary>
    public void ProcessMessage(string message, string headerMessage = "Información")
    {
        Message = message;
        HeaderMessage = headerMessage;
        ShowMessage = true;
        // The call is queued on the renderer's dispatcher and not awaited, so the popup appears on
        // a later render rather than before this method returns.
        InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<MessageHandler>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "ChildContent", ChildContent);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.OpenComponent<DxPopup>(4);
        builder.AddComponentParameter(5, "HeaderText", HeaderMessage);
        builder.AddComponentParameter(6, "HeaderCssClass", "InfoMessage");
        builder.AddComponentParameter(7, "BodyCssClass", "InfoMessageBody");
        builder.AddComponentParameter(8, "CloseOnOutsideClick", false);
        builder.AddComponentParameter(9, "Width", "40%");
        builder.AddComponentParameter(10, "Height", "auto");
        builder.AddComponentParameter(11, "BodyText", Message);
        builder.AddComponentParameter(12, "Visible", ShowMessage);
        builder.AddComponentParameter(13, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, (bool value) => { ShowMessage = value; }));
        builder.CloseComponent();
    }
}
