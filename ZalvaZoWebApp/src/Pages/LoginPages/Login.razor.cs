/*
 * Shows a login form for user name and password and, on a valid submit, works out where to return
 * to from the current address, checks the credentials with NEUserManager and, on success, saves
 * the token and puts the credentials in LoginMiddleware.Logins under a Guid key. It then makes a
 * full-page request to LoginUser carrying only that key and the escaped return address. Failures
 * and thrown errors become lines in ResultMessageList, which the form lists under the validation
 * summary. CanSubmit gates both the button and the handler. It is cleared for the attempt and set
 * again only when a message was produced. The EditForm's EditContext is captured on the first
 * submit so that later edits clear old messages.
 */
using Comunes.Seguridad.API.Helpers;
using Comunes.Seguridad.API.Models;
using ZalvaZo.Comunes;
using ZalvaZo.Seguridad.API.Helpers;
using ZalvaZoWebApp.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using ComponentesComunLib.Components;

namespace ZalvaZoWebApp.Pages.LoginPages
{
    [Layout(typeof(LoginLayout))]
    [Route("/Login")]
    [Route("/Identity/Account/Login")]
    public class Login : ComponentBase
    {
        /// <summary>
        /// Model of the EditForm; both inputs write straight into it through their ValueChanged
        /// callbacks, and OnInitialized replaces it with an empty instance.
        /// </summary>
        public LoginInfo LoginInfo { get; set; } = new LoginInfo();
        /// <summary>
        /// Messages from the last attempt; cleared at the start of each attempt, on invalid submits
        /// and on every validation change, and rendered as a separate list.
        /// </summary>
        public List<string> ResultMessageList { get; set; } = new List<string>();
        /// <summary>
        /// Passed to ValidationSummary as its extra HTML attributes.
        /// </summary>
        protected Dictionary<string, object> ResultMessages { get; } = new Dictionary<string, object>();
        /// <summary>
        /// Drives the button's disabled attribute and makes HandleValidSubmit return at once while
        /// an attempt is running.
        /// </summary>
        protected bool CanSubmit { get; set; }

        [CascadingParameter]
        protected Task<AuthenticationState> AuthStat { get; set; }
        /// <summary>
        /// May be absent; the token is saved through it only when a provider is cascaded.
        /// </summary>
        [CascadingParameter]
        protected TokenStateProvider TokenStateProvider { get; set; }
        protected EditContext EditContext { get; set; }
        [Inject]
        public ILogger<Login> Logger { get; set; }
        [Inject]
        protected NavigationManager NavigationManager { get; set; }
        [Inject]
        protected NEAppUserManager NEUserManager { get; set; }
        [Inject]
        protected TokenProvider TokenProvider { get; set; }
        [Inject]
        protected IHttpContextAccessor HttpContextAccessor { get; set; }
        [Inject]
        protected IJSRuntime JSRuntime { get; set; }
        protected override void OnInitialized()
        {
            Logger?.LogTrace("In OnInitialized");
            CanSubmit = true;
            LoginInfo = new();
        }

        /// <summary>
        /// Detaches the validation handler and drops the context, so a later CheckEditContext would
        /// capture and subscribe again.
        /// </summary>
        public void Dispose()
        {
            Logger?.LogTrace("In Dispose; EditContext={EditContext}", EditContext != null);
            if (EditContext != null)
                EditContext.OnValidationStateChanged -= OnValidationStateChanged;
            EditContext = null;
        }

        /// <summary>
        /// Called by EditForm when data annotation validation fails; server messages are dropped so
        /// only the validation summary speaks.
        /// </summary>
        private Task HandleInvalidSubmit(EditContext editContext)
        {
            CheckEditContext(editContext);
            ResultMessageList.Clear();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The form's EditContext is only reachable from the submit callbacks, so the first submit
        /// captures it; later calls do nothing, which keeps the handler from being added twice.
        /// </summary>
        private void CheckEditContext(EditContext editContext)
        {
            if (EditContext == null)
            {
                EditContext = editContext;
                EditContext.OnValidationStateChanged += OnValidationStateChanged;
            }
        }

        private async Task HandleValidSubmit(EditContext editContext)
        {
            Logger?.LogInformation("HandleValidSubmit called");
            // Ignores a second submit while one is in flight and any submit with a null field.
            if (NavigationManager == null || !CanSubmit || LoginInfo.UserName == null || LoginInfo.Password == null || NEUserManager == null)
                return;
            CheckEditContext(editContext);
            var returnUrl = NavigationManager.Uri?.Replace(NavigationManager.BaseUri, "").Replace("Login", "") ?? NavigationManager.BaseUri;
            var idx = returnUrl.IndexOf("?returnUrl=");
            // The query value comes percent-encoded; it is decoded here so the checks below see the
            // path and it is escaped only once for LoginUser.
            if (idx >= 0)
                returnUrl = Uri.UnescapeDataString(returnUrl.Substring(idx + "?returnUrl=".Length));
            if (string.IsNullOrEmpty(returnUrl))
                returnUrl = NavigationManager.BaseUri;
            else if (returnUrl.StartsWith('/') && !returnUrl.StartsWith("//"))
                returnUrl = NavigationManager.BaseUri.TrimEnd('/') + returnUrl;

            // Cleared first so the check in finally counts only messages from this attempt.
            ResultMessageList.Clear();
            try
            {
                // Disables the button and blocks re-entry across the awaits below.
                CanSubmit = false;
                Logger?.LogInformation("Login user {User}; returnUrl={returnUrl}", LoginInfo.UserName, returnUrl);
                // Verificar el codigo de usuario
                var user = new IdentityUser { UserName = LoginInfo.UserName };
                var pingPath = $"/Ping";
                // The value returned by the browser-side function and the server connection
                // addresses are only written to the log here.
                var userIP = await JSRuntime.InvokeAsync<string>("JSInterops.GetIPAddress", pingPath);
                var localIP = HttpContextAccessor?.HttpContext?.Connection?.LocalIpAddress?.ToString();
                var remoteIP = HttpContextAccessor?.HttpContext?.Connection?.RemoteIpAddress?.ToString();

                Logger?.LogInformation("Login user; userIP={userIP}; localIP={localIP}; remoteIP={remoteIP}", userIP, localIP, remoteIP);

                // A null result means the credentials were refused; an exception goes to the catch
                // block instead.
                LoginToken login = await NEUserManager.CheckUserPasswordAsync(user,
                                   LoginInfo.Password, default);
                if (login != null)
                {
                    Logger?.LogInformation("Login user {this.LoginInfo.UserName}", this.LoginInfo.UserName);

                    // Uses the token's Guid as the key, or a fresh one when it has none; a Guid
                    // string that does not parse throws and is reported as a failed login.
                    var key = new Guid(login.Guid ?? Guid.NewGuid().ToString());

                    if (TokenStateProvider != null)
                        await TokenStateProvider.SaveChangesAsync(login);

                    // The indexer overwrites any entry with the same key; the LoginUser request
                    // carries only the key, so this static dictionary is how the credentials reach
                    // the next step.
                    LoginMiddleware.Logins[key] =
                        new LoginInfo() { UserName = LoginInfo.UserName, Password = LoginInfo.Password };

                    // The return address was decoded above, so it is escaped here exactly once
                    // before going into the query.
                    var requestLogin =
                                $"{NavigationManager.BaseUri}LoginUser?key={key}" +
                                $"&returnUrl={Uri.EscapeDataString(returnUrl)}";
                    // forceLoad true makes the browser issue a real HTTP request, so the request
                    // reaches server-side handling instead of the Blazor router.
                    NavigationManager.NavigateTo(requestLogin,
                        true
                        );
                }
                else
                {
                    // This message is what lets finally enable the form again.
                    ResultMessageList.Add("No se pudo iniciar la sesión. Verifique su contraseña.");
                }
            }
            catch (Exception ex)
            {
                // Prefers the message two levels down, then one level down, then the exception's
                // own.
                string message = ex.InnerException?.InnerException?.Message ??
                                  ex.InnerException?.Message ?? ex.Message;
                Logger?.LogWarning("Error in Login for user {User}; error={error}; returnUrl={returnUrl}", LoginInfo.UserName, message, returnUrl);
                // A refusal without text (a wrong password) still gets a message, so the form is enabled again.
                var messages = message.Replace("<br />","\n").Split('\n').Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()
                    .DefaultIfEmpty("No se pudo iniciar la sesión. Verifique su contraseña.");
                // For "Bloqueado<br />Intente luego<br />Bloqueado" the list gets "Bloqueado" and
                // "Intente luego", with blanks and repeats removed.
                ResultMessageList.AddRange(messages);
                foreach (var msg in messages)
                {
                    var exist = ResultMessages.ContainsKey(msg);
                }
            }
            finally
            {
                // On success no message exists, so the button stays disabled while the page
                // navigates away; on any failure stored tokens are cleaned and the form is usable
                // again.
                if (ResultMessageList.Count > 0)
                {
                    TokenProvider?.CleanTokens();
                    CanSubmit = true;
                }
            }
        }

        /// <summary>
        /// Runs whenever validation of the captured context changes, as when the user edits a
        /// field, so stale server messages vanish.
        /// </summary>
        private void OnValidationStateChanged(object? sender, ValidationStateChangedEventArgs e)
        {
            Logger?.LogDebug("OnValidationStateChanged");
            ResultMessageList.Clear();
            StateHasChanged();
        }

        /// <summary>
        /// Sequence numbers are fixed literals so Blazor can diff renders; the loop below reuses 46
        /// to 48 for every list item, as Blazor allows.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<div class=\"title\">Ingreso al sistema</div>\r\n\r\n");

            builder.OpenComponent<EditForm>(1);
            builder.AddComponentParameter(2, "Model", LoginInfo);
            builder.AddComponentParameter(3, "OnInvalidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleInvalidSubmit));
            builder.AddComponentParameter(4, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmit));
            // Each InputText gets Value, ValueChanged and ValueExpression; the expression tells
            // validation which model field the input stands for.
            builder.AddComponentParameter(5, "ChildContent", new RenderFragment<EditContext>(editFormContext => formBuilder =>
            {
                formBuilder.OpenElement(6, "div");
                formBuilder.AddAttribute(7, "class", "row");
                formBuilder.OpenElement(8, "div");
                formBuilder.AddAttribute(9, "class", "col-md-12");

                formBuilder.OpenElement(10, "div");
                formBuilder.AddAttribute(11, "class", "form-group");
                formBuilder.AddAttribute(12, "style", "padding-top:1em");
                formBuilder.AddMarkupContent(13, "<label class=\"loginLabel\">Usuario</label>\r\n                ");
                formBuilder.OpenComponent<InputText>(14);
                formBuilder.AddComponentParameter(15, "class", "form-control");
                formBuilder.AddComponentParameter(16, "Value", LoginInfo.UserName);
                formBuilder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => LoginInfo.UserName = value));
                formBuilder.AddComponentParameter(18, "ValueExpression", (Expression<Func<string>>)(() => LoginInfo.UserName));
                formBuilder.CloseComponent();
                formBuilder.CloseElement();

                formBuilder.AddMarkupContent(19, "\r\n            ");

                formBuilder.OpenElement(20, "div");
                formBuilder.AddAttribute(21, "class", "form-group");
                formBuilder.AddAttribute(22, "style", "padding-top:1em");
                formBuilder.AddMarkupContent(23, "<label class=\"loginLabel\">Contraseña</label>\r\n                ");
                formBuilder.OpenComponent<InputText>(24);
                formBuilder.AddComponentParameter(25, "type", "password");
                formBuilder.AddComponentParameter(26, "class", "form-control");
                formBuilder.AddComponentParameter(27, "Value", LoginInfo.Password);
                formBuilder.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<string>(this, value => LoginInfo.Password = value));
                formBuilder.AddComponentParameter(29, "ValueExpression", (Expression<Func<string>>)(() => LoginInfo.Password));
                formBuilder.CloseComponent();
                formBuilder.CloseElement();

                formBuilder.AddMarkupContent(30, "\r\n            ");

                formBuilder.OpenElement(31, "div");
                formBuilder.AddAttribute(32, "class", "form-group");
                formBuilder.AddAttribute(33, "style", "padding-top:2em");
                formBuilder.OpenElement(34, "button");
                formBuilder.AddAttribute(35, "type", "submit");
                // A false value makes Blazor leave the disabled attribute out entirely.
                formBuilder.AddAttribute(36, "disabled", !CanSubmit);
                formBuilder.AddAttribute(37, "class", "btn btn-primary");
                formBuilder.AddContent(38, "Ingresar");
                formBuilder.CloseElement();
                formBuilder.CloseElement();

                formBuilder.CloseElement();
                formBuilder.CloseElement();

                formBuilder.AddMarkupContent(39, "\r\n\r\n    <br>\r\n\r\n    ");
                // Validates LoginInfo against its data annotation attributes on submit, choosing
                // between the invalid and valid callbacks.
                formBuilder.OpenComponent<DataAnnotationsValidator>(40);
                formBuilder.CloseComponent();
                formBuilder.AddMarkupContent(41, "\r\n    ");
                formBuilder.OpenComponent<ValidationSummary>(42);
                formBuilder.AddComponentParameter(43, "AdditionalAttributes", ResultMessages);
                formBuilder.CloseComponent();

                // The list is emitted only when there is something to show.
                if (ResultMessageList.Count > 0)
                {
                    formBuilder.OpenElement(44, "ul");
                    formBuilder.AddAttribute(45, "class", "validation-errors");
                    foreach (var resultMessage in ResultMessageList)
                    {
                        formBuilder.OpenElement(46, "li");
                        formBuilder.AddAttribute(47, "class", "validation-message");
                        formBuilder.AddContent(48, resultMessage);
                        formBuilder.CloseElement();
                    }
                    formBuilder.CloseElement();
                }
            }));
            builder.CloseComponent();
        }
    }
}
