/*
 * Provides a generic Blazor base for grid components that show processes and refresh themselves on
 * a timer. OnInitialized marks the component busy and runs the InitializeComponent hook. The first
 * render then clears that flag, re-renders through UpdateViewAsync and starts two thread-pool
 * timers: one calls the subclass's ReloadGrid through InternalRefreshGrid at a configured
 * interval, and one sweeps the upload folder every hour. Subclasses also get helpers to fetch a
 * response stream over HTTP and to start a browser download, plus shared filter lists for progress
 * ranges and process states. Disposal stops both timers and turns later ticks into no-ops.
 */
using Comunes.Seguridad.API;
using Comunes.Seguridad.API.Helpers;
using Comunes.Seguridad.API.Models;
using Comunes.Servicio.Helpers;
using DevExpress.Blazor;
using DevExpress.Blazor.DataGrid.Internal;
using DevExpress.Data.Filtering;
using ZalvaZo.Seguridad.API.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using Comunes.Servicio;
using ZalvaZoWebApp.Services;
using Servicios.zalvaZo.Models;

namespace ZalvaZoWebApp.Components
{
    /// <summary>
    /// TComponent only sets the category of the injected logger, so log entries are attributed to
    /// the derived component.
    /// </summary>
    public abstract class ProcesosGridBase<TComponent> : ComponentBase, IDisposable
        where TComponent : ComponentBase
    {
        protected record ProgressFilterInterval(CriteriaOperator Criteria, string DisplayText)
        {
            /// <summary>
            /// Parses the criteria text with CriteriaOperator.Parse, so a malformed string fails
            /// when the static list is built.
            /// </summary>
            public ProgressFilterInterval(string criteriaText, string displayText) : this(CriteriaOperator.Parse(criteriaText), displayText)
            {
            }
        }
        protected record ProcesoEstadoFilterInterval(string Value, string DisplayText);

        /// <summary>
        /// Five progress ranges for a grid filter on the Progreso column, each paired with display
        /// text giving the same bounds as percentages; for example, [Progreso] between (20, 40) is
        /// shown as 20% al 40%.
        /// </summary>
        protected static readonly IReadOnlyList<ProgressFilterInterval> ProgressIntervals = new[] {
            new ProgressFilterInterval("[Progreso] < 20", $"< 20%"),
            new ProgressFilterInterval("[Progreso] between (20, 40)", $"20% al 40%"),
            new ProgressFilterInterval("[Progreso] between (40, 60)", $"40% al 60%"),
            new ProgressFilterInterval("[Progreso] between (60, 80)", $"60% al 80%"),
            new ProgressFilterInterval("[Progreso] between (80, 100)", $"80% al 100%")
        };

        protected static readonly IReadOnlyList<string> ProcesoEstadoIntervals = GetProcesoEstadoIntervals();
        /// <summary>
        /// Builds one display string per ProcesoEstado value by passing it to
        /// ZalvaZoWebAppService.GetProcesoEstado. It skips the first value in Enum.GetValues order,
        /// which is sorted by underlying value, so an enum with four members yields three strings.
        /// </summary>
        protected static IReadOnlyList<string> GetProcesoEstadoIntervals()
        {
            var values = Enum.GetValues<ProcesoEstado>().ToList();
            var result = new List<string>();
            foreach (var value in values.Skip(1))
            {
                result.Add(ZalvaZoWebAppService.GetProcesoEstado(value));
            }
            return result;
        }

        [CascadingParameter]
        public Task<AuthenticationState>? AuthStat { get; set; }

        [Inject]
        protected ILogger<TComponent>? Logger { get; set; }

        [Inject]
        protected IConfiguration? Configuration { get; set; }

        [Inject]
        protected NavigationManager? NavigationManager { get; set; }

        [Inject]
        public TokenProvider? TokenProvider { get; set; }
        
        [Inject]
        protected HttpClient? HttpClient { get; set; }

        [Inject]
        protected ISendService? SendService { get; set; }

        /// <summary>
        /// Set in OnInitialized and cleared on the first OnAfterRenderAsync that sees it, so the
        /// initial view update and timer setup run once.
        /// </summary>
        protected bool IsBussy { get; set; }

        /// <summary>
        /// Static, so every instance of one closed generic type shares the lock. Ticks from two
        /// grids with the same TComponent run ReloadGrid one after the other, while grids with
        /// different TComponent types do not block each other.
        /// </summary>
        private static readonly object _checkTimerLock = new();
        private System.Threading.Timer? _checkStatusTimer;
        private System.Threading.Timer? _checkTempFilesTimer;
        private bool _isDisposed = false;

        public bool IsDisposed => _isDisposed;
        
        protected bool Initialized { get; private set; }

        protected bool VerificationIsSuspended { get; set; }

        protected virtual bool PagerVisible => true;

        /// <summary>
        /// Called from the status timer on a thread-pool thread, not the renderer's, so an
        /// implementation that renders has to go through InvokeAsync, as UpdateViewAsync does.
        /// </summary>
        protected abstract void ReloadGrid();

        public virtual void RefreshGrid()
        {
            InternalRefreshGrid("RefreshGrid");
        }

        /// <summary>
        /// While suspended, timer ticks still fire but return before reloading; the grid refreshes
        /// again on the first tick after resuming.
        /// </summary>
        public virtual void SuspendVerification(bool suspend)
        {
            VerificationIsSuspended = suspend;
        }

        protected virtual void InitializeComponent()
        {
        }

        /// <summary>
        /// Hook run by GetStreamAndCheckData after the body stream is opened, receiving the whole
        /// response so headers can be read; the default does nothing.
        /// </summary>
        protected virtual Task CheckResponseData(HttpResponseMessage response)
        {
            return Task.CompletedTask;
        }

        protected override void OnInitialized()
        {
            IsBussy = true;
            InitializeComponent();
            Logger?.LogInformation("In ProcesosGridBase.OnInitialized<{Name}>; Thread={Thread}; Process={Process}", typeof(TComponent).Name, Environment.CurrentManagedThreadId, Environment.ProcessId);
            Initialized = true;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            Logger?.LogDebug("OnAfterRenderAsync; firstRender={firstRender}", firstRender);

            // Only the first pass after OnInitialized enters here; later renders skip it, so the
            // timers are not recreated on each re-render.
            if (IsBussy)
            {
                IsBussy = false;
                // A component disposed before its first render never starts its timers.
                if (!_isDisposed)
                {
                    if (firstRender)
                    {
                        var stopwatch = NEStopwatch.StartNew();

                        Logger?.LogInformation("B. UpdateView desde OnAfterRenderAsync");
                        await UpdateViewAsync();

                        Logger?.LogInformation("A. UpdateView desde OnAfterRenderAsync; tiempo={time}", stopwatch.Elapsed);
                    }
                    // Timers start only here, after OnInitialized has set Initialized, so the
                    // immediate first tick is not rejected by the Initialized check.
                    InitializeTimers();
                }
            }
        }

        private void InternalRefreshGrid(string origin)
        {
            var stopwatch = NEStopwatch.StartNew();
            Logger?.LogDebug("B. ReloadGrid() from {origin}; ThreadId={ThreadId}; ProcessId={ProcessId}", origin, Environment.CurrentManagedThreadId, Environment.ProcessId);
            // A failing ReloadGrid is logged and swallowed so a timer tick cannot throw on a
            // thread-pool thread. The "A." log line is still written.
            try
            {
                ReloadGrid();
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error en ReloadGrid() from {origin}", origin);
            }
            Logger?.LogDebug("A. ReloadGrid() from {origin}; ThreadId={ThreadId}; ProcessId={ProcessId}; tiempo={time}", origin, Environment.CurrentManagedThreadId, Environment.ProcessId, stopwatch.Elapsed);
        }

        private void OnCheckCargarArchivosTimer(object? state)
        {
            Logger?.LogDebug("In OnCheckCargarArchivosTimer; ThreadId={ThreadId}; ProcessId={ProcessId}", Environment.CurrentManagedThreadId, Environment.ProcessId);

            // The checks sit inside the lock, so a tick that waited on another grid's reload
            // re-reads the disposal and suspension state before it reloads.
            lock (_checkTimerLock)
            {
                if (IsDisposed || !Initialized || VerificationIsSuspended)
                    return;

                InternalRefreshGrid("OnCheckCargarArchivosTimer");
            }
        }

        private void OnRemoveTempFiles(object? state)
        {
            // Reads the folder setting anew on each tick and deletes files matching any name that
            // are older than one day.
            Comunes.Servicio.Helpers.Utility.RemoveTempFilesAfterDelay(Configuration!.GetValue<string>("UploadFiles:Uploads", "")!, "*.*", TimeSpan.FromDays(1));
        }

        protected virtual async Task UpdateViewAsync()
        {
            // InvokeAsync moves the work onto the renderer's dispatcher, which lets this be called
            // from timer threads. The disposal and Initialized checks run there too, and any
            // exception from StateHasChanged is discarded.
            await InvokeAsync(() =>
            {
                if (!_isDisposed && Initialized)
                {
                    try
                    {
                        StateHasChanged();
                    }
                    catch { }
                }
            });
        }

        protected virtual void InitializeTimers()
        {
            Logger?.LogInformation("In InitializeTimer({checkTimer}); Thread={Thread}; Process={Process}", _checkStatusTimer != null, Environment.CurrentManagedThreadId, Environment.ProcessId);
            // Disposing the old status timer first means a repeated call replaces it instead of
            // leaving two timers calling ReloadGrid.
            if (_checkStatusTimer != null)
            {
                _checkStatusTimer.Dispose();
                _checkStatusTimer = null;
            }

            var seconds = Configuration!.GetValue<double>("ZalvaZoServices:ProgresoConsultarEsperarSeconds", 30);
            Logger?.LogInformation("In InitializeTimer; CreateTimerSeconds for {CreateTimerSeconds}", seconds);
            // The first status check fires immediately (due time 0), then repeats every
            // ZalvaZoServices:ProgresoConsultarEsperarSeconds seconds, 30 when unset. Callbacks
            // run on thread-pool threads, not the renderer's.
            _checkStatusTimer = new System.Threading.Timer(OnCheckCargarArchivosTimer, this, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(seconds));
            // The first temp-file sweep runs 30 seconds after start, then hourly. It passes the
            // "UploadFiles:Uploads" folder, every file pattern and a one-day age.
            _checkTempFilesTimer = new System.Threading.Timer(OnRemoveTempFiles, this, TimeSpan.FromSeconds(30), TimeSpan.FromHours(1));
        }

        /// <summary>
        /// Returns null only when HttpClient or SendService was not injected. A non-success status
        /// throws HttpRequestException from EnsureSuccessStatusCode instead, and the caller takes
        /// the returned stream.
        /// </summary>
        protected async Task<Stream?> GetStreamAndCheckData(string requestUri, CancellationToken cancellationToken)
        {
            if (HttpClient == null || SendService == null)
            {
                Logger?.LogError("HttpClient or SendService are null");
                return null;
            }

            var stopwatch = NEStopwatch.StartNew();
            Logger?.LogDebug("GetStream for requestUri={requestUri}", requestUri);

            // SendService builds the GET message; the using declaration disposes the request
            // message when the method ends.
            using var request = SendService!.PrepareRequestMessage(HttpMethod.Get, requestUri);
            var response = await HttpClient!.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();

            var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);

            await CheckResponseData(response);

            Logger?.LogDebug("GetStream tomó {time}", stopwatch.Elapsed);

            return responseStream;
        }

        protected virtual void DownloadFile(string url)
        {
            // A token is set up only when none exists yet, using the login token taken from the
            // cascaded AuthStat.
            if (TokenProvider != null && TokenProvider.JWTToken == null)
            {
                var token = VerificarPermisos.GetLoginToken(AuthStat);
                TokenProvider.SetupTokens(token);
            }
            Logger?.LogInformation("DownloadFile; url={url}; token={token}", url, TokenProvider?.JWTToken != null);
            if (NavigationManager != null)
            {
                // Trimming the leading slash makes the URL relative to the navigation base URI, so
                // an app hosted under a sub-path keeps that path instead of resolving from the
                // host root. forceLoad makes the browser send a full request, so the file is
                // downloaded rather than routed inside the app.
                var absoluteUri = NavigationManager.ToAbsoluteUri(url.TrimStart('/'));
                NavigationManager.NavigateTo(absoluteUri.ToString(), forceLoad: true);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            Logger?.LogInformation("In ProcesosGrid.Dispose; disposing={disposing}; _disposed={_isDisposed}", disposing, _isDisposed);
            // Guarded by _isDisposed, so repeated Dispose calls release resources only once.
            // Setting the flag first also makes later timer ticks and UpdateViewAsync return
            // without doing work.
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

        /// <summary>
        /// Overridable cleanup step called once from Dispose; the base version stops and clears
        /// both timers.
        /// </summary>
        protected virtual void ReleaseResources()
        {
            _checkStatusTimer?.Dispose();
            _checkStatusTimer = null;
            _checkTempFilesTimer?.Dispose();
            _checkTempFilesTimer = null;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
