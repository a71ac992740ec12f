/*
 * Base class for Blazor components that injects a logger, a TService instance, configuration and
 * navigation, and receives cascading error, message, auth and token handlers. On initialization it
 * marks the component busy and calls the abstract RefreshData without requesting a render. The
 * next OnAfterRenderAsync sees the busy flag, clears it and requests one more render through
 * UpdateViewAsync, then logs how long the cycle took. Disposal sets a flag that UpdateViewAsync
 * checks and calls ReleaseResources once.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Comunes.Servicio.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace ComponentesComunLib.Components;

public abstract class ComponentBase<TComponent, TService> : Microsoft.AspNetCore.Components.ComponentBase, IDisposable
    where TComponent : Microsoft.AspNetCore.Components.ComponentBase
    where TService : class
{
    /// <summary>
    /// Started at construction, restarted in OnInitialized and after every render, so each logged
    /// time covers the span since the previous restart.
    /// </summary>
    protected NEStopwatch TotalElapsedTime { get; set; } = NEStopwatch.StartNew();

    private bool _isDisposed;

    public bool IsDisposed => _isDisposed;

    [CascadingParameter]
    public ErrorHandler? ErrorHandler { get; set; }

    [CascadingParameter]
    public MessageHandler? MessageHandler { get; set; }

    [CascadingParameter]
    public Task<AuthenticationState>? AuthStat { get; set; }

    [CascadingParameter]
    public TokenStateProvider? TokenStateProvider { get; set; }

    [Inject]
    protected ILogger<TComponent>? Logger { get; set; }

    [Inject]
    protected TService? Service { get; set; }

    [Inject]
    protected IConfiguration? Configuration { get; set; }

    [Inject]
    protected NavigationManager? NavigationManager { get; set; }

    /// <summary>
    /// Inicializado por OnInitialized.
    /// </summary>
    public bool Initialized { get; protected set; }

    /// <summary>
    /// Cleared before the extra render is requested, so the first render after initialization asks
    /// for only one extra StateHasChanged.
    /// </summary>
    protected bool IsBussy { get; set; }

    protected override void OnInitialized()
    {
        TotalElapsedTime = NEStopwatch.StartNew();
        Initialized = true;
        IsBussy = true;
        Logger?.LogTrace("OnInitialized para {type}", typeof(TComponent).Name);
        // Passes false because Blazor renders after OnInitialized anyway.
        RefreshData(stateHasChanged: false);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        var isBussy = IsBussy;
        if (IsBussy)
        {
            IsBussy = false;
            await UpdateViewAsync();
        }
        Logger?.LogTrace("El cargue de {Name} tomó {TotalElapsedTime}; firstRender={firstRender}; IsBussy={isBussy}",
            typeof(TComponent).Name, TotalElapsedTime, firstRender, isBussy);
        // After every render the stopwatch is restarted to time the next cycle.
        TotalElapsedTime.Restart();
    }

    protected abstract void RefreshData(bool stateHasChanged);

    protected virtual async Task UpdateViewAsync()
    {
        try
        {
            // Skips rendering after disposal or before OnInitialized; any exception from the
            // dispatch is swallowed.
            if (!_isDisposed && Initialized)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
        catch { }
    }

    protected virtual void UpdateView()
    {
        // Fire-and-forget, so synchronous callers don't wait for the render dispatch.
        _ = Task.Run(async () => await UpdateViewAsync());
    }

    public virtual void ReleaseResources()
    {

    }

    protected virtual void Dispose(bool disposing)
    {
        Logger?.LogInformation("In ComponentBase.Dispose.{Name}; disposing={disposing}; _disposed={_isDisposed}", typeof(TComponent).Name, disposing, _isDisposed);
        // The flag makes repeated calls run ReleaseResources only once.
        if (!_isDisposed)
        {
            _isDisposed = true;
            ReleaseResources();
            if (disposing)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
