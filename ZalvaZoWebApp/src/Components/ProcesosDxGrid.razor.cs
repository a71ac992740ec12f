/*
 * Feeds a DevExpress grid of process-list entries from a remote service and refreshes the view
 * only when a fetched page differs from the last one. InitializeComponent builds a DevExtreme data
 * source on the configured base URL, whose HTTP requests go through ExecuteDataSourceHttpRequest
 * and the inherited GetStreamAndCheckData. The CheckResponseData override compares the raw JSON
 * with the cached text, keeps the parsed page and calls UpdateViewAsync when it changed. Page size
 * or index changes clear the cached text, so the next response counts as changed.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Comunes.Servicio.Helpers;
using Comunes.Seguridad.API.Helpers;
using DevExpress.Blazor;
using ZalvaZo.Comunes.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.IO;
using Microsoft.Extensions.Configuration;
using Servicios.zalvaZo.Models;

namespace ZalvaZoWebApp.Components;
public partial class ProcesosDxGrid : ProcesosGridBase<ProcesosDxGrid>
{
    /// <summary>
    /// Raw JSON of the last page with Data; null makes the next such response count as changed.
    /// </summary>
    private string _dataGridText;
    private DataGrid _dataGrid;

    protected DxGrid Grid { get; set; }


    protected object InternalData { get; set; }
    /// <summary>
    /// False while no page has been parsed or its Data is empty.
    /// </summary>
    protected override bool PagerVisible { get => _dataGrid?.Data?.Count>0; }


    protected override void InitializeComponent()
    {
        var urlBase = Configuration.GetValue<string>("ZalvaZoServices:UrlBase", "");
        if (string.IsNullOrEmpty(urlBase))
        {
            Logger?.LogWarning("Invalid url");
            return;
        }

        var uri = new Uri(urlBase + "Procesos/GetDxProcesoLista");

        InternalData = new GridDevExtremeDataSource<ProcesoListaInfo>(ExecuteDataSourceHttpRequest, uri);
    }


    protected async Task<Stream> ExecuteDataSourceHttpRequest(Uri uri, CancellationToken cancellationToken)
    {
        var stopwatch = NEStopwatch.StartNew();
        Logger?.LogDebug("ExecuteDataSourceHttpRequest for uri={uri}", uri);
        Stream stream = await GetStreamAndCheckData(uri.ToString(), cancellationToken);

        Logger?.LogDebug("ExecuteDataSourceHttpRequest tomó {time}", stopwatch.Elapsed);
        return stream;
    }

    protected virtual void OnPageSizeChanged(int newPageSize)
    {
        Logger?.LogDebug("Page size was changed from {PageSize} to {newPageSize}", Grid?.PageSize, newPageSize);
        _dataGridText = null;
    }

    protected virtual void OnPageIndexChanged(int newPageIndex)
    {
        // One is added to the new index so it logs as a one-based page number.
        Logger?.LogDebug("Page index was changed from {PageIndex} to {newPageIndex }", Grid?.PageIndex, newPageIndex + 1);
        _dataGridText = null;
    }

    protected override async Task CheckResponseData(HttpResponseMessage response)
    {
        var stopwatch = NEStopwatch.StartNew();

        var responseBody = await response.Content.ReadAsStringAsync();
        var dataGrid = await Task.FromResult<DataGrid>(JsonConvert.DeserializeObject<DataGrid>(responseBody));
        // -1 is logged when the body did not parse into a page with Data.
        int count = -1;
        if (dataGrid?.Data != null)
        {
            count = dataGrid.Data.Count;
            // Text comparison, so any byte difference in the body counts as a change.
            bool dataChanged = responseBody != _dataGridText;
            _dataGridText = responseBody;
            _dataGrid = dataGrid;
            if (dataChanged)
            {
                try
                {
                    Logger?.LogInformation("DataChanged; count={count}; totalCount={TotalCount}; ThreadId={ThreadId}; ProcessId={ProcessId}",
                        dataGrid?.Data?.Count, dataGrid?.TotalCount,Environment.CurrentManagedThreadId,Environment.ProcessId);

                    await UpdateViewAsync();
                    Logger?.LogDebug("DataChanged off; ThreadId={ThreadId}; ProcessId={ProcessId}", Environment.CurrentManagedThreadId, Environment.ProcessId);
                }
                catch
                {
                }
            }
        }
        Logger?.LogDebug("Proceso de comparación para {count} registros tomó {time}; count={count}; TotalCount={TotalCount}", dataGrid?.Data?.Count, stopwatch.Elapsed, count, dataGrid?.TotalCount);
    }

    protected override void ReloadGrid()
    {
        Grid?.Reload();
    }
}

/// <summary>
/// Page shape read from the service JSON: untyped rows plus total and group counts.
/// </summary>
public class DataGrid
{
    public List<object> Data { get; set; }
    public int TotalCount { get; set; }
    public int GroupCount { get; set; }
}
