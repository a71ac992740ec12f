/*
 * Supplies the shared base for Blazor grid components that show CargueArchivo records: an
 * observable list for the grid, static value lists for its column filters (progress ranges, estado
 * texts, yes/no), and refresh, status-notification and download plumbing. Status notifications go
 * through InvokeAsync before raising the property event and re-rendering. RefreshData re-renders
 * only once the component is initialized. Subclasses supply RefreshGrid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using DevExpress.Blazor;
using DevExpress.Data.Filtering;
using ZalvaZoWebApp.Models;
using ZalvaZoWebApp.Services;
using Servicios.zalvaZo.Models;
using Microsoft.Extensions.Logging;
using ComponentesComunLib.Components;

namespace ZalvaZoWebApp.Components;

public record ProgressFilterInterval(CriteriaOperator Criteria, string DisplayText)
{
    /// <summary>
    /// The string overload parses the criteria text once, when the interval is built, so each
    /// filter entry holds a ready CriteriaOperator.
    /// </summary>
    public ProgressFilterInterval(string criteriaText, string displayText)
    : this(CriteriaOperator.Parse(criteriaText), displayText)
    { }
}

// Represents a CargueArchivos grid base implementation
public abstract partial class CargueArchivosGridBase<TComponent>
    : ComponentBase<TComponent, ZalvaZoWebAppService>, ICargueArchivosGridBase, INotifyStatusChanged
    where TComponent : Microsoft.AspNetCore.Components.ComponentBase
{
    // A list of CargueArchivosList represented in the Grid
    public ObservableCollection<CargueArchivo> CargueArchivosList { get; } = [];

    // Defines intervals for CargueArchivos
    // Used in the list of the Grid's filter.
    public static readonly IReadOnlyList<ProgressFilterInterval>
        ProgressIntervals = [
            new ProgressFilterInterval("[Progreso] < 20", "< 20%"),
            new ProgressFilterInterval("[Progreso] between (20, 40)", "20% al 40%"),
            new ProgressFilterInterval("[Progreso] between (40, 60)", "40% al 60%"),
            new ProgressFilterInterval("[Progreso] between (60, 80)", "60% al 80%"),
            new ProgressFilterInterval("[Progreso] between (80, 100)", "80% al 100%")
        ];

    /// <summary>
    /// Built once at type initialization. Skip(1) leaves out the first enum value, and Distinct
    /// collapses values that map to the same text, so two states sharing a label appear once in the
    /// filter list.
    /// </summary>
    public static readonly IReadOnlyList<string>
        ProcesoEstadoValues = GetProcesoEstadoIntervals();

    // The texts the Estado column shows, for the Grid's filter.
    private static IReadOnlyList<string> GetProcesoEstadoIntervals() =>
        Enum.GetValues<ProcesoCargueEstado>().Skip(1).Select(ZalvaZoWebAppService.GetProcesoEstadoText).Distinct().ToList();

    /// <summary>
    /// Value is nullable, but BooleanStates only offers true and false.
    /// </summary>
    public record BooleanState(bool? Value, string DisplayText);

    // Defines Boolean state for CargueArchivos
    // Used in the list of the Grid's filter.
    public static readonly IReadOnlyList<BooleanState>
        BooleanStates = [
            new BooleanState(true, "Si"),
            new BooleanState(false, "No")
        ];

    // abstract member
    public abstract Task RefreshGrid();

    // override RefreshData
    protected override void RefreshData(bool stateHasChanged)
    {
        // Calls before initialization are dropped with only a trace entry, and once initialized,
        // passing false skips the re-render.
        if (!this.Initialized)
        {
            this.Logger?.LogTrace("Saliendo de RefreshData porque el componente no se ha inicializado");
            return;
        }

        this.Logger?.LogTrace("RefreshData; stateHasChanged={stateHasChanged}", stateHasChanged);

        if (stateHasChanged)
        {
            this.StateHasChanged();
        }
    }

    // NotifyStatusChanged
    public virtual async Task OnNotifyStatusChanged(
        bool updateAll, PropertyChangedEventHandler? eventHandler, object sender, string propertyName)
    {
        this.Logger?.LogDebug(
            "NotifyStatusChanged<{Type}> for {propertyName}; eventHandler={eventHandler}; updateAll={updateAll}; IsDisposed={IsDisposed}",
            typeof(TComponent).Name, propertyName, eventHandler != null,
            updateAll, this.IsDisposed);

        // Once disposed, no handler is invoked and no render is requested.
        if (this.IsDisposed)
            return;
           
        try
        {
            // InvokeAsync runs the handler and StateHasChanged on the renderer's synchronization
            // context, so this may be called from any thread. The handler runs first, so the
            // render sees the updated value.
            await this.InvokeAsync(() =>
            {
                // The event is raised only with a handler and a non-empty property name, but the
                // re-render happens either way. updateAll is only logged.
                if (eventHandler != null && !string.IsNullOrEmpty(propertyName))
                {
                    eventHandler.Invoke(sender, new PropertyChangedEventArgs(propertyName));
                }

                this.StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            // Exceptions from the handler or the render are logged, not rethrown, so the awaiting
            // caller never sees them.
            this.Logger?.LogError(ex,
                "Exception in NotifyStatusChanged<{Type}>; updateAll={updateAll}; Message={Message}",
                typeof(TComponent).Name, updateAll, ex.Message);
        }
    }

    // Clear
    public virtual void Clear()
    {
        // ObservableCollection.Clear raises a Reset notification, so a bound grid empties.
        this.CargueArchivosList.Clear();
    }

    protected virtual void DownloadFile(string url)
    {
        this.Logger?.LogInformation("DownloadFile; url={url}", url);

        // forceLoad true makes the browser request the URL with a full load instead of client-side
        // routing, so the server answers it directly.
        this.NavigationManager?.NavigateTo(url, true);
    }
}
