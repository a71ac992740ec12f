/*
 * Wraps its child content in a cascading value that carries the handler itself, so descendants can
 * receive it and report failures. Each ProcessError call stores a header and a body, sets
 * ShowError and queues a re-render. The next render then opens a modal DevExpress popup with that
 * text. When the user closes the popup, VisibleChanged writes false back into ShowError, so later
 * renders keep it hidden until ProcessError is called again.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace ComponentesComunLib.Components;

public class ErrorHandler : ComponentBase
{
    [Parameter]
    public RenderFragment ChildContent { get; set; }
    [Inject]
    ILogger<ErrorHandler> Logger { get; set; }
    public string ErrorMessage { get; set; }
    public string ErrorHeaderMessage { get; set; } = "Error en el proceso";
    protected bool ShowError { get; set; }
    /// <summary>
    /// Logs the exception type and message, then shows the same text in the popup under the default
    /// header. The stack trace is neither logged nor shown.
    /// </summary>
    public void ProcessError(Exception ex)
    {
        Logger?.LogError("Error:ProcessError - Type: {Type} Message: {Message}", ex.GetType(), ex.Message);
        ProcessError($"Error:ProcessError - Type: {ex.GetType()} Message: {ex.Message}");
    }
    /// <summary>
    /// The header falls back to its default on every call, so a custom header from an earlier call
    /// does not carry over.
    /// </summary>
    public void ProcessError(string errorMessage, string errorHeaderMessage = "Error en el proceso")
    {
        ErrorMessage = errorMessage;
        ErrorHeaderMessage = errorHeaderMessage;
        ShowError = true;
        // Runs StateHasChanged through the renderer's dispatcher, so callers on other threads can
        // use this method. The task is not awaited, so the method returns before the render
        // happens.
        InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<ErrorHandler>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "ChildContent", ChildContent);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.OpenComponent<DxPopup>(4);
        builder.AddComponentParameter(5, "HeaderText", ErrorHeaderMessage);
        builder.AddComponentParameter(6, "HeaderCssClass", "ErrorMessage");
        builder.AddComponentParameter(7, "BodyCssClass", "ErrorMessageBody");
        // Outside clicks do not dismiss the popup, so the user must close it explicitly.
        builder.AddComponentParameter(8, "CloseOnOutsideClick", false);
        builder.AddComponentParameter(9, "Width", "40%");
        builder.AddComponentParameter(10, "Height", "auto");
        builder.AddComponentParameter(11, "BodyText", ErrorMessage);
        builder.AddComponentParameter(12, "Visible", ShowError);
        // Without this callback ShowError would stay true after the user closes the popup, and the
        // next render would show it again.
        builder.AddComponentParameter(13, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, (bool value) => { ShowError = value; }));
        builder.CloseComponent();
    }
}
