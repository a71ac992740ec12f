/*
 * Shows authorized users how long their login token stays valid, refreshed by a timer, and sends
 * them to login when the session is no longer valid. Each tick validates the session, may ping a
 * URL to keep the token in use, and computes the time left against a configured warning threshold.
 * It re-renders only when the displayed text changes. Unauthorized users see a message and are
 * redirected during rendering. Disposal stops the timer and clears _initialized, so late ticks and
 * render requests do nothing.
 */
using Comunes.Seguridad.API;
using Comunes.Seguridad.API.Extensions;
using Comunes.Seguridad.API.Helpers;
using Comunes.Seguridad.API.Models;
using Comunes.Servicio.Helpers;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace ComponentesComunLib.Components;

public class RemainingSessionTime : Microsoft.AspNetCore.Components.ComponentBase, IDisposable
{
    [Parameter]
    public string UserName { get; set; } = string.Empty;
    [Parameter]
    public string UrlPing { get; set; } = string.Empty;
    [CascadingParameter]
    protected Task<AuthenticationState>? AuthenticationState { get; set; }
    [CascadingParameter]
    protected TokenStateProvider? TokenStateProvider { get; set; }
    [Inject]
    public TokenProvider? TokenProvider { get; set; }

    /// <summary>
    /// Class holds the CSS classes applied to both the indicator circle and the heading.
    /// </summary>
    protected string LeftTimeFormatted { get; set; } = string.Empty;
    protected string Class { get; set; } = string.Empty;
    private Timer? _checkTimer;
    private bool _showSessionTime = false;
    /// <summary>
    /// Seconds before expiry at which the display switches to the warning style; defaults to 30
    /// from Session:WarningCloseSession.
    /// </summary>
    private double _warningCloseSession;
    /// <summary>
    /// Starts at initialization, so the first ping comes no earlier than 10 seconds later.
    /// </summary>
    private DateTime _pingTime;
    private bool _disposed;
    private bool _initialized;

    [Inject]
    protected NavigationManager? NavigationManager { get; set; }
    [Inject]
    protected ILogger<RemainingSessionTime>? Logger { get; set; }
    [Inject]
    protected TokensManager? TokensManager { get; set; }
    [Inject]
    protected IConfiguration? Configuration { get; set; }
    [Inject]
    protected IHttpContextAccessor? HttpContextAccessor { get; set; }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        _initialized = true;
        _pingTime = DateTime.UtcNow;
        // Defaults to true; when false, the time appears only near expiry.
        _showSessionTime = Configuration.GetValue("Session:ShowSessionTime", true);
        _warningCloseSession = Configuration.GetValue("Session:WarningCloseSession", 30d);
        // The component itself is passed as timer state with a 1-second interval; rendering from
        // the handler goes through InvokeAsync in UpdateView.
        _checkTimer = TimersHelper.CreateTimerSeconds(OnUpdateTimerHandler, this, 1, Logger);
    }

    /// <summary>
    /// async void fits the timer callback signature; all work after the guard runs inside the try,
    /// so failures are logged instead of escaping the callback.
    /// </summary>
    private async void OnUpdateTimerHandler(object? state)
    {
        // Ticks before initialization, after disposal, or without the injected tokens manager or
        // cascading auth state only log and return.
        if (_disposed || !_initialized || TokensManager == null || AuthenticationState == null)
        {
            Logger?.LogInformation("OnUpdateTimerHandler; _disposed={_disposed}; _initialized={_initialized}; tokensManager={tokensManager}; authenticationState={authenticationState}",
                _disposed, _initialized, TokensManager != null, AuthenticationState != null);
            return;
        }
        try
        {
            // An invalid session redirects to login and skips both the ping and the countdown for
            // this tick.
            if (!await VerificarPermisos.ValidateSession(AuthenticationState, TokensManager, TokenProvider, Logger) && NavigationManager != null)
            {
                Logger?.LogWarning("Cerrando sesión desde RemainingSessionTime.OnUpdateTimerHandler; uri={uri};  baseUri={baseUri}", NavigationManager.Uri, NavigationManager.BaseUri);
                NavigationManager.RedirectToLogin(Logger);
            }
            else
            {
                await CheckPing();
                var loginToken = VerificarPermisos.GetLoginToken(AuthenticationState);
                if (loginToken != null)
                {
                    TimeSpan leftTime = loginToken.Expiration - DateTime.UtcNow;
                    // With a 30-second warning, 20 s left gives "sessionExpiring" and "Validez
                    // token: 20s". With 2 hours left and ShowSessionTime on, it gives "sessionOk"
                    // and "Validez token: 02:00:00". With ShowSessionTime off, it gives "sessionOk
                    // notVisible" and empty text.
                    bool closeToExpiring = leftTime <= TimeSpan.FromSeconds(_warningCloseSession);
                    var oldValue = LeftTimeFormatted;
                    var showExpring = closeToExpiring || _showSessionTime;
                    var validezTokenLabel = "Validez token";
                    Class = closeToExpiring ? "sessionExpiring" : showExpring ? "sessionOk" : "sessionOk notVisible";
                    // Near expiry the whole remaining time is shown in seconds, so 75 seconds left
                    // with a warning of 90 displays 75s; once expired the value goes negative.
                    LeftTimeFormatted = closeToExpiring ? $"{validezTokenLabel}: {(int)leftTime.TotalSeconds}s" : showExpring ? $"{validezTokenLabel}: {leftTime:hh\\:mm\\:ss}" : "";
                    // While hidden the text stays empty, so ticks cause no render; a visible
                    // countdown changes its text on nearly every tick.
                    if (oldValue != LeftTimeFormatted)
                    {
                        await UpdateView();

                    }
                }
                else
                    Logger?.LogWarning("No se encontró el LoginToken");
            }
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Error in RemainingSessionTime");
        }
    }

    private async Task UpdateView()
    {
        // Runs on the renderer's dispatcher; the check inside covers a disposal that happens
        // between the tick and the dispatch.
        await InvokeAsync(() =>
        {
            if (!_disposed && _initialized)
            {
                try
                {
                    StateHasChanged();
                }
                catch { }
            }
        });
    }

    /// <summary>
    /// Esta función se encarga de evitar que falle el token por el hecho de no usar ninguno de los servicios para refrescar el token.
    /// </summary>
    private async Task CheckPing()
    {
        // Pings at most once per 10 seconds and only when UrlPing is set; a tick 12 s after the
        // last ping sends one, a tick at 9 s does not.
        if (!string.IsNullOrEmpty(UrlPing) && DateTime.UtcNow - _pingTime >= TimeSpan.FromSeconds(10))
        {
            // A relative UrlPing is resolved against the app's base URI; without a
            // NavigationManager the url is empty and no request is sent.
            var url = NavigationManager?.ToAbsoluteUri(UrlPing).AbsoluteUri ?? string.Empty;
            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    using (var httpClient = new HttpClient())
                    using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // Headers come from the current JWT through the helper; the response
                        // status is only logged, so an error status changes nothing in the
                        // component.
                        ValidateHeaderHandler.SetupRequestHeaders("SendService.PrepareRequestMessage", requestMessage, TokenProvider?.JWTToken, this.Logger);
                        Logger?.LogInformation("B. Ping({url}); token={token}", url, TokenProvider?.JWTToken != null);
                        using (var response = await httpClient.SendAsync(requestMessage))
                        {
                            Logger?.LogInformation("A. Ping({url}); response={response}", url, response.StatusCode);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Request failures are logged at information level and not rethrown.
                    Logger?.LogInformation("Ping({url}) failed; ={response}", url, ex.Message);
                }
            }
            // Recorded whether the request succeeded, failed or was skipped for an empty url, so
            // the next attempt always waits another 10 seconds.
            _pingTime = DateTime.UtcNow;
        }
    }

    protected void RedirectToLogin()
    {
        Logger?.LogWarning("Usuario no autorizado. Redirigiendo Login; Uri={Uri}; BaseUri={BaseUri}",
            NavigationManager?.Uri, NavigationManager?.BaseUri);
        NavigationManager?.RedirectToLogin(Logger);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthorizeView>(0);
        // Authorized content is a circle whose tooltip holds the time, plus a heading with the
        // same text, both styled by Class.
        builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)(context => authorizedBuilder =>
        {
            authorizedBuilder.OpenElement(2, "div");
            authorizedBuilder.AddAttribute(3, "class", "row");

            authorizedBuilder.OpenElement(4, "div");
            authorizedBuilder.AddAttribute(5, "class", "circle circle-" + Class);
            authorizedBuilder.AddAttribute(6, "title", LeftTimeFormatted);
            authorizedBuilder.CloseElement();

            authorizedBuilder.OpenElement(7, "div");
            authorizedBuilder.OpenElement(8, "h5");
            authorizedBuilder.AddAttribute(9, "class", "remainingTime " + Class);
            authorizedBuilder.AddContent(10, LeftTimeFormatted);
            authorizedBuilder.CloseElement();
            authorizedBuilder.CloseElement();

            authorizedBuilder.CloseElement();
        }));
        // This fragment renders a warning and also calls RedirectToLogin while rendering, so every
        // render in this state starts a navigation.
        builder.AddAttribute(11, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorizedBuilder =>
        {
            notAuthorizedBuilder.AddMarkupContent(12, "<div class=\"row\"><div><h5 style=\"color: red\">Usuario no autorizado</h5></div></div>");
            RedirectToLogin();
        }));
        builder.CloseComponent();
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            _disposed = true;
            // Disposing the timer stops further ticks; nulling it lets repeated calls skip this
            // step.
            if (_checkTimer != null)
            {
                _checkTimer.Dispose();
                _checkTimer = null;
            }
            if (disposing)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }
        // Cleared on every call, so the handler's guard and UpdateView stay inactive afterwards.
        _initialized = false;
    }

    ~RemainingSessionTime()
    {
        // The finalizer path also disposes the timer but skips the forced collection.
        Dispose(disposing: false);
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
