/*
 * Shows the user's processes in a DevExpress DxDataGrid that pages, sorts and filters through a
 * remote service, wrapped in a SpinLoader that shows a spinner while IsBussy is true and the grid
 * otherwise. The grid calls ObtenerProcesoLista with its load options. That method builds the
 * endpoint from configuration, and LoadCustomData turns the options into a GET query, reads the
 * response stream and deserializes it into a LoadResult. Two columns appear only when AuthStat
 * grants the matching operation or module. Cell templates draw a colored state, a progress bar and
 * download links that call DownloadFile. ReloadGrid refreshes the grid through the reference
 * captured during rendering.
 */
using BlazorPro.Spinkit;
using Comunes.Seguridad.API.Helpers;
using Comunes.Servicio.Helpers;
using DevExpress.Blazor;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using ZalvaZo.Comunes;
using ZalvaZo.Comunes.Models;
using ZalvaZoWebApp.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Servicios.zalvaZo.Models;
using System.Text.Json;
using static DevExpress.Blazor.DataSourceLoadOptionsExtensions;

namespace ZalvaZoWebApp.Components
{
    /// <summary>
    /// Renders its tree by hand instead of through Razor markup. The sequence numbers passed to the
    /// builder are shared across the nested fragments and should stay fixed literal constants so
    /// Blazor can diff renders correctly.
    /// </summary>
    public class ProcesosDataGrid : ProcesosGridBase<ProcesosDataGrid>
    {
        #region Propiedades y variables
        /// <summary>
        /// colocación de la referencia del componente DxDataGrid
        /// </summary>
        protected DxDataGrid<ProcesoListaInfo> Grid { get; set; }

        /// <summary>
        /// Estilo aplicado a las filas de la grilla de procesos
        /// </summary>
        private const string EstiloGrid =
            "<style>\r\n    .procesos-grid .dxbs-grid-table td {\r\n        padding-top: 2px !important;\r\n        padding-bottom: 2px !important;\r\n    }\r\n</style>\r\n\r\n";
        #endregion

        /// <summary>
        /// Obtener lista de procesos existentes
        /// </summary>
        /// <param name="options"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected async Task<LoadResult> ObtenerProcesoLista(DataSourceLoadOptionsBase options, CancellationToken cancellationToken)
        {
            // The configured base is joined to the relative path by plain concatenation, so it
            // must already end with a separator. For a base ending in "/api/", the request goes to
            // ".../api/Procesos/GetDxProcesoLista".
            string endPoint = Configuration.GetValue("ZalvaZoServices:UrlBase", "");
            // A missing key falls back to the empty default. The method then stops before any
            // request is made, and the grid receives no LoadResult.
            if (string.IsNullOrEmpty(endPoint))
            { //En este caso, la url del procesamiento es inválida
                Logger?.LogWarning("Invalid url");
                return null;
            }
            endPoint += "Procesos/GetDxProcesoLista";

            // Paging, sorting and filtering are done by the service, which gets the grid's options
            // as query parameters added in LoadCustomData.
            return await LoadCustomData(endPoint, options, cancellationToken);
        } //ObtenerProcesoLista

        /// <summary>
        /// Cargar y preparar los datos del procesamiento
        /// </summary>
        /// <param name="dataEndpointUri"></param>
        /// <param name="options"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected async Task<LoadResult> LoadCustomData(string dataEndpointUri, DataSourceLoadOptionsBase options, CancellationToken cancellationToken)
        {//Cargar y preparar los datos del efecto 
            // Starts a timer whose elapsed time is only used in the debug log at the end.
            NEStopwatch neSW = NEStopwatch.StartNew();
            // Serializes the grid's skip, take, sort and filter options into the query string of
            // the endpoint URI.
            string dxRequestUri = options.ConvertToGetRequestUri(dataEndpointUri);
            using Stream? stream = await GetStreamAndCheckData(dxRequestUri, cancellationToken);
            // A null stream means GetStreamAndCheckData returned no data, so nothing is
            // deserialized and the grid gets null.
            if (stream is null)
            { //En este caso no hay datos
                return null;
            }
            // System.Text.Json matches property names case-sensitively by default, so the
            // service's JSON must use the same names as LoadResult (such as totalCount). The
            // result can be null if the payload is the JSON literal null.
            LoadResult? result = await JsonSerializer.DeserializeAsync<LoadResult>(stream, cancellationToken: cancellationToken);
            // Awaited only after the data has been read, so it runs once per successful load and
            // not on the null-return paths above.
            await UpdateViewAsync();
            // Uses the null-conditional operator because a null result is still logged rather than
            // treated as an error.
            Logger?.LogDebug("LoadCustomData para {count} registros tomó {time}", result?.totalCount, neSW.Elapsed);
            return result;
        }

        /// <summary>
        /// Overrides the base hook so that base-class logic can ask for fresh data without knowing
        /// about the concrete grid type.
        /// </summary>
        protected override void ReloadGrid()
        {
            // Grid is assigned only by the reference capture in RenderGrid, so before the first
            // render this call does nothing instead of throwing.
            Grid?.Refresh();
        } //ReloadGrid

        /// <summary>
        /// Construir la vista del componente
        /// </summary>
        /// <param name="builder"></param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Injects the style block first, so the compact row padding targets the
            // "procesos-grid" class given to the grid in RenderGrid.
            builder.AddMarkupContent(0, EstiloGrid);
            builder.OpenComponent<SpinLoader>(1);
            // The loader switches between its two templates based on IsBussy at render time, so
            // the grid is not present in the tree while IsBussy is true.
            builder.AddComponentParameter(2, "IsLoading", IsBussy);
            builder.AddAttribute(3, "LoadingTemplate", (RenderFragment)RenderCargando);
            // Sequence 12 follows the numbers 4–11 used inside RenderCargando, which keeps the
            // numbering of the loading fragment and the grid fragment apart.
            builder.AddAttribute(12, "ContentTemplate", (RenderFragment)RenderGrid);
            builder.CloseComponent();
        } //BuildRenderTree

        /// <summary>
        /// Indicador de carga mientras se obtienen los datos
        /// </summary>
        /// <param name="builder"></param>
        private void RenderCargando(RenderTreeBuilder builder)
        {
            // Gives the placeholder a fixed 400px height so the page layout does not collapse
            // while the grid is missing.
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col-12");
            builder.AddAttribute(6, "style", "background-color: lightgray; height:400px; vertical-align:middle");
            builder.AddMarkupContent(7, "<br><br>");
            builder.OpenComponent<Chase>(8);
            builder.AddComponentParameter(9, "Center", true);
            builder.AddComponentParameter(10, "Color", "var(--bs-primary)");
            builder.AddComponentParameter(11, "Size", "50px");
            builder.CloseComponent();
            builder.CloseElement();
        } //RenderCargando

        /// <summary>
        /// Grilla con la lista de procesos
        /// </summary>
        /// <param name="builder"></param>
        private void RenderGrid(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxDataGrid<ProcesoListaInfo>>(13);
            builder.AddComponentParameter(14, "CssClass", "procesos-grid");
            // The grid calls this delegate for every page, sort or filter change, passing its
            // current options and a cancellation token.
            builder.AddComponentParameter(15, "CustomData", new Func<DataSourceLoadOptionsBase, CancellationToken, Task<LoadResult>>(ObtenerProcesoLista));
            builder.AddComponentParameter(16, "HorizontalScrollBarMode", ScrollBarMode.Auto);
            builder.AddComponentParameter(17, "VerticalScrollBarMode", ScrollBarMode.Auto);
            builder.AddComponentParameter(18, "VerticalScrollableHeight", 300);
            builder.AddComponentParameter(19, "PageSize", 10);
            builder.AddComponentParameter(20, "PagerNavigationMode", PagerNavigationMode.Auto);
            builder.AddComponentParameter(21, "PagerAllDataRowsItemVisible", false);
            // The default PageSize of 10 is the first choice in this list, and the "all rows"
            // pager item is hidden above, so every load stays paged.
            builder.AddComponentParameter(22, "PagerAllowedPageSizes", new[] { 10, 20, 50, 100, 200 });
            builder.AddComponentParameter(23, "ShowFilterRow", true);
            builder.AddComponentParameter(24, "ColumnResizeMode", DataGridColumnResizeMode.Component);
            builder.AddAttribute(25, "Columns", (RenderFragment)RenderColumnas);
            // Runs after the grid is rendered and stores the instance that ReloadGrid uses. It is
            // re-run on each render, so it always points to the current instance.
            builder.AddComponentReferenceCapture(86, value => Grid = (DxDataGrid<ProcesoListaInfo>)value);
            builder.CloseComponent();
        } //RenderGrid

        /// <summary>
        /// Columnas de la grilla de procesos
        /// </summary>
        /// <param name="builder"></param>
        private void RenderColumnas(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxDataGridDateEditColumn>(26);
            builder.AddComponentParameter(27, "Field", "FechaCargue");
            // Shows abbreviated month, 12-hour time and milliseconds, for example 05/Mar/2024
            // 3:07:09.123 PM. The descending sort puts the newest upload first.
            builder.AddComponentParameter(28, "DisplayFormat", "dd/MMM/yyyy h:mm:ss.fff tt");
            builder.AddComponentParameter(29, "Caption", "Fecha de cargue");
            builder.AddComponentParameter(30, "Width", "170px");
            builder.AddComponentParameter(31, "SortOrder", DataGridColumnSortOrder.Descending);
            builder.CloseComponent();

            // Checked each time the column fragment renders, so the user column follows the
            // current authentication state rather than a cached value.
            if (VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(AuthStat, new[] { ZalvaZoOperation.ConsultarProcesosTodosUsuarios }))
            { //Solo con este permiso se muestra el usuario del proceso
                builder.OpenComponent<DxDataGridColumn>(32);
                builder.AddComponentParameter(33, "Field", "Usuario");
                builder.AddComponentParameter(34, "Width", "100px");
                builder.CloseComponent();
            }

            builder.OpenComponent<DxDataGridColumn>(35);
            builder.AddComponentParameter(36, "Field", "ProcesoTipo");
            builder.AddComponentParameter(37, "Caption", "Tipo de consulta");
            builder.AddComponentParameter(38, "Width", "110px");
            builder.CloseComponent();

            builder.OpenComponent<DxDataGridColumn>(40);
            builder.AddComponentParameter(41, "Field", "NombreArchivo");
            builder.AddComponentParameter(42, "Caption", "Nombre del archivo");
            builder.AddComponentParameter(43, "Width", "200px");
            builder.CloseComponent();

            builder.OpenComponent<DxDataGridColumn>(45);
            builder.AddComponentParameter(46, "Field", "Estado");
            builder.AddComponentParameter(47, "Width", "70px");
            // DevExpress passes the row as an object, and RenderEstado casts it back to
            // ProcesoListaInfo.
            builder.AddAttribute(48, "DisplayTemplate", (RenderFragment<object>)(context => b => RenderEstado(b, context)));
            builder.CloseComponent();

            builder.OpenComponent<DxDataGridColumn>(53);
            builder.AddComponentParameter(54, "Field", "Progreso");
            builder.AddComponentParameter(55, "Width", "100px");
            builder.AddAttribute(56, "DisplayTemplate", (RenderFragment<object>)(context => b => RenderProgreso(b, context)));
            builder.CloseComponent();

            // Gated by module access, not by operation as the user column is.
            if (VerificarPermisos<ZalvaZoModule>.PermiteModulos(AuthStat, new[] { ZalvaZoModule.Resultados }))
            { //Solo con este módulo se permite descargar los resultados
                builder.OpenComponent<DxDataGridColumn>(65);
                // Bound to Progreso only so that the column has a field. Sorting, grouping and
                // filtering are turned off because the cell shows links, not the value.
                builder.AddComponentParameter(66, "Field", "Progreso");
                builder.AddComponentParameter(67, "Caption", "Descargar");
                builder.AddComponentParameter(68, "Width", "70px");
                builder.AddComponentParameter(69, "AllowSort", false);
                builder.AddComponentParameter(70, "AllowGroup", false);
                builder.AddComponentParameter(71, "AllowFilter", false);
                builder.AddAttribute(72, "DisplayTemplate", (RenderFragment<object>)(context => b => RenderDescargar(b, context)));
                builder.CloseComponent();
            }
        } //RenderColumnas

        /// <summary>
        /// Estado del proceso con su color
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="context"></param>
        private void RenderEstado(RenderTreeBuilder builder, object context)
        {
            // Any context that is not a ProcesoListaInfo leaves the cell empty instead of
            // throwing.
            if (context is not ProcesoListaInfo proceso)
            {
                return;
            }
            builder.OpenElement(49, "div");
            // The color comes from the row's ProcesoEstado value cast to the enum. The text shown
            // is the separate Estado string, so the two should describe the same state.
            builder.AddAttribute(50, "style", "color:" + ZalvaZoWebAppService.GetProcesoEstadoColor((ProcesoEstado)proceso.ProcesoEstado));
            builder.AddContent(51, proceso.Estado);
            builder.CloseElement();
        } //RenderEstado

        /// <summary>
        /// Barra de progreso del proceso
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="context"></param>
        private void RenderProgreso(RenderTreeBuilder builder, object context)
        {
            if (context is not ProcesoListaInfo proceso)
            {
                return;
            }
            // For Progreso 45 and Estado "En curso", this gives width "45%" and the tooltip "En
            // curso (45%)", and the bar is striped and animated. At 100 the tooltip is just "En
            // curso" and the bar is solid.
            string porcentaje = $"{proceso.Progreso}%";
            string titulo = proceso.Estado;
            string clase = "progress-bar";
            // Only values below 100 count as running. Any value of 100 or more gets the static
            // bar.
            if (proceso.Progreso < 100)
            { //El proceso aún está en curso
                titulo = titulo + " (" + porcentaje + ")";
                clase += " progress-bar-striped progress-bar-animated";
            }
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "progress");
            builder.AddAttribute(59, "title", titulo);
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", clase);
            builder.AddAttribute(62, "role", "progressbar");
            // The bar reuses the state color from RenderEstado, so both columns show the same
            // color for a row.
            builder.AddAttribute(63, "style", "width: " + porcentaje + "; background-color: " + ZalvaZoWebAppService.GetProcesoEstadoColor((ProcesoEstado)proceso.ProcesoEstado));
            builder.AddContent(64, porcentaje);
            builder.CloseElement();
            builder.CloseElement();
        } //RenderProgreso

        /// <summary>
        /// Enlaces de descarga de los resultados del proceso
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="context"></param>
        private void RenderDescargar(RenderTreeBuilder builder, object context)
        {
            // Rows with Progreso zero or negative get no links, which assumes results exist once
            // any progress has been reported.
            if (context is not ProcesoListaInfo proceso || proceso.Progreso <= 0)
            {
                return;
            }
            string estilo = "padding-right: 5px; font-size: 20px";
            string titulo = "Descargar los resultados en formato ";
            // The trailing tipoDescarga parameter is left open and completed per link: "0" for the
            // Json link and "1" for the csv link.
            string href = $"DescargarResultados?resultadoId={proceso.Guid}&tipoCertificado={proceso.TipoCertificado}&tipoDescarga=";
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "style", "width: 100%; text-align: center;");

            builder.OpenElement(75, "a");
            builder.AddAttribute(76, "class", "fas fa-file-download");
            builder.AddAttribute(77, "style", estilo);
            builder.AddAttribute(78, "title", titulo + "Json");
            // The handler captures href and appends the type only when clicked, and
            // EventCallback.Factory.Create ties the callback to this component so it re-renders
            // afterwards.
            builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadFile(href + "0")));
            builder.CloseElement();

            builder.OpenElement(81, "a");
            builder.AddAttribute(82, "class", "fas fa-cloud-arrow-down");
            builder.AddAttribute(83, "style", estilo);
            builder.AddAttribute(84, "title", titulo + "csv");
            // Same URL as the Json link except for the final "1", so the two links differ only in
            // the requested download type.
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadFile(href + "1")));
            builder.CloseElement();

            builder.CloseElement();
        } //RenderDescargar
    }
}
