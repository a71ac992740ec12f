/*
 * Renders a closable notification box that shows a message, an optional secondary line and a
 * scrollable fragment, styled by message type. Setting Exception switches the type to Error and
 * fills both message lines from it. Setting Message to a different non-empty value makes the box
 * visible. The close button hides it until Message changes again. The markup is built by hand in
 * BuildRenderTree, which emits nothing while hidden.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace ComponentesComunLib.Components;

public class MensajeAplicacion : Microsoft.AspNetCore.Components.ComponentBase
{
    #region Properties and Variables

    private MessageType _messageType = MessageType.Success;
    private Exception _exception;
    private string _message;
    private string _messageClass = "SuccessMessage btn-success";
    private bool _showMessage;

    /// <summary>
    /// Indicates the message type to show.
    /// </summary>
    [Parameter]
    public MessageType MessageType
    {
        get { return _messageType; }
        set
        {
            // The class only changes when the type changes; it starts as the class of the initial
            // Success type.
            if (_messageType != value)
            {
                _messageType = value;
                // Info and any unlisted value share the info style; switching from Success to
                // Warning, for example, sets "WarningMessage btn-warning".
                switch (value)
                {
                    case MessageType.Info:
                    default:
                        _messageClass = "InfoMessage btn-info";
                        break;
                    case MessageType.Error:
                        _messageClass = "ErrorMessage btn-danger";
                        break;
                    case MessageType.Warning:
                        _messageClass = "WarningMessage btn-warning";
                        break;
                    case MessageType.Success:
                        _messageClass = "SuccessMessage btn-success";
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Indicates the message to show.
    /// </summary>
    [Parameter]
    public string Message
    {
        get { return _message; }
        set
        {
            // Only a changed value updates visibility and logs, so setting the same text again
            // after the box was closed leaves it hidden.
            if (_message != value)
            {
                _message = value;
                // Null or empty text hides the box.
                _showMessage = !string.IsNullOrEmpty(_message);
                Logger?.LogInformation("Message: {message}; MessageType: {MessageType}", _message, MessageType);
            }
        }
    }

    /// <summary>
    /// Someties a secondary message need show aslo in a label and panel.
    /// </summary>
    [Parameter]
    public string SecondaryMessage { get; set; }

    /// <summary>
    /// Indicates the exception to show.
    /// </summary>
    [Parameter]
    public Exception Exception
    {
        get { return _exception; }
        set
        {
            _exception = value;
            // A null exception only clears the field; message, type and secondary text keep their
            // previous values.
            if (_exception != null)
            {
                // The type is set before Message so that the log entry written by the Message
                // setter reports Error.
                MessageType = MessageType.Error;
                Message = _exception.Message;
                // The inner exception's message, without its stack trace, appears in the secondary
                // line; it is null when there is no inner exception.
                SecondaryMessage = _exception.InnerException?.Message;
                Logger?.LogError(_exception, "Ha ocurrido un error");
            }
        }
    }

    [Inject] private ILogger<MensajeAplicacion> Logger { get; set; }

    public RenderFragment? ConvertedMarkdown { get; protected set; }

    #endregion

    #region Methods

    /// <summary>
    /// Method to handle error in other pages and show MensajeAplicacion
    /// </summary>
    /// <param name="ex">Error to show</param>
    public void HandleError(Exception ex)
    {
        // Goes through the Exception setter, so the same type, message and logging rules apply.
        Exception = ex;
    }

    private void OnCloseWindow()
    {
        // Blazor re-renders after the click handler returns, which removes the box.
        _showMessage = false;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_showMessage)
            return;
        try
        {
            // Sequence numbers are fixed literals for each position so the diff can match elements
            // between renders; any added element needs its own unique number.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", "NotificationBox");
            builder.AddAttribute(2, "class", _messageClass);

            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "ID", "btnOcultarMensaje");
            builder.AddAttribute(6, "class", "dxbButton close dxbButtonSys dxbTSys");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCloseWindow));
            builder.AddContent(8, "x");
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "contenido");
            builder.OpenElement(12, "label");
            builder.AddAttribute(13, "ID", "lblMensaje");
            builder.AddContent(14, Message);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(15, "div");
            // The secondary label is emitted only for non-empty text, but its container div is
            // always present.
            if (!string.IsNullOrEmpty(SecondaryMessage))
            {
                builder.OpenElement(16, "label");
                builder.AddAttribute(17, "ID", "lblMensaje");
                builder.AddContent(18, SecondaryMessage);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "style", "overflow:auto;max-height:300px");
            // The fragment renders in an area capped at 300 pixels high that scrolls; a null
            // fragment adds nothing.
            builder.AddContent(21, ConvertedMarkdown);
            builder.CloseElement();

            builder.CloseElement();
        }
        catch (Exception ex)
        {
            // Build failures are logged rather than thrown.
            Logger?.LogError(ex, "Mensaje");
        }
    }

    #endregion
}
