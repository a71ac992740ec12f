/*
 * Exposes a DevExpress grid of CargueArchivo rows and lets the shared base class refresh it on
 * demand.
 */
using DevExpress.Blazor;
using ZalvaZoWebApp.Models;
using ZalvaZoWebApp.Services;

namespace ZalvaZoWebApp.Components;

public partial class CargueArchivosDataGrid : CargueArchivosGridBase<CargueArchivosDataGrid>, INotifyStatusChanged
{
    #region properties
    public DxDataGrid<CargueArchivo> DxDataGrid { get; set; }
    #endregion

    #region methods
    public override async Task RefreshGrid()
    {
        // Any exception from the refresh, including an unassigned grid, is discarded, so callers
        // never see a failure.
        try
        {
            await DxDataGrid.Refresh();
        }
        catch { }
    }
    #endregion
}
