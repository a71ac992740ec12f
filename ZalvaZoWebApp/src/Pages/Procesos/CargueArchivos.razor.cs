/*
 * Serves the root address and /CargueArchivos with two buttons, a grid of processes and an upload
 * popup. Refrescar asks the captured grid to reload. Cargar pauses the grid's verification and
 * opens the popup. When the popup reports completion, OnProcessCompleted hides it, resumes
 * verification and reloads the grid unless the run was canceled. The base class supplies Logger,
 * Initialized and IsBussy and calls RefreshData. Because UseProcesosDxGrid is always true, only
 * ProcesosDxGrid is rendered and captured, and every call on ProcesosDataGrid is skipped by its
 * null check.
 */
using BlazorPro.Spinkit;
using ComponentesComunLib.Components;
using DevExpress.Blazor;
using ZalvaZo.Comunes;
using ZalvaZoWebApp.Components;
using Comunes.Servicio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System;
using ZalvaZoWebApp.Services;

namespace ZalvaZoWebApp.Pages.Procesos
{
    [Route("/")]
    [Route("/CargueArchivos")]
    public class CargueArchivos : ComponentBase<CargueArchivos, ZalvaZoWebAppService>
    {
        /// <summary>
        /// Two-way bound to the popup's Visible parameter; set by CargarArchivos and
        /// OnProcessCompleted, and updated back through VisibleChanged.
        /// </summary>
        protected bool PopupCargueArchivosVisible { get; set; }

        /// <summary>
        /// Filled by reference capture during rendering, so it is null until the first render
        /// completes.
        /// </summary>
        protected ProcesosDxGrid ProcesosDxGrid { get; set; }
        protected ProcesosDataGrid ProcesosDataGrid { get; set; }

        /// <summary>
        /// Constant true, which makes BuildRenderTree pick the DevExpress grid.
        /// </summary>
        public bool UseProcesosDxGrid { get { return true; } }

        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        /// <summary>
        /// Whichever grid has been captured reloads itself; before the first render neither exists
        /// and nothing happens.
        /// </summary>
        private void RefreshGrid()
        {
            // DxGrid or DataGrid?
            if (ProcesosDxGrid != null)
                ProcesosDxGrid.RefreshGrid();
            if (ProcesosDataGrid != null)
                ProcesosDataGrid.RefreshGrid();
        }

        /// <summary>
        /// Returns without work until the base reports the component as initialized; afterwards it
        /// only re-renders, and only when asked, without touching the grid.
        /// </summary>
        protected override void RefreshData(bool stateHasChanged)
        {
            if (!Initialized)
            {
                Logger?.LogInformation("Saliendo de RefreshData porque el componente no se ha inicializado");
                return;
            }
            Logger?.LogInformation("RefreshData; stateHasChanged={stateHasChanged}", stateHasChanged);
            if (stateHasChanged)
                StateHasChanged();
        }

        protected void Refrescar(MouseEventArgs e)
        {
            RefreshGrid();
        }

        /// <summary>
        /// Verification is paused before the popup opens and stays paused until OnProcessCompleted
        /// resumes it.
        /// </summary>
        protected void CargarArchivos(MouseEventArgs e)
        {
            SuspendVerification(true);
            PopupCargueArchivosVisible = true;
        }

        /// <summary>
        /// Called by the popup with canceled true or false; a canceled run leaves the grid as it
        /// was.
        /// </summary>
        protected void OnProcessCompleted(bool canceled)
        {
            PopupCargueArchivosVisible = false;
            ResumeVerification();

            if (!canceled)
                RefreshGrid();
        }

        /// <summary>
        /// Null-conditional calls make this a no-op for any grid not yet captured.
        /// </summary>
        private void SuspendVerification(bool suspend)
        {
            ProcesosDxGrid?.SuspendVerification(suspend);
            ProcesosDataGrid?.SuspendVerification(suspend);
        }

        /// <summary>
        /// An exception here is logged and swallowed so OnProcessCompleted still goes on to refresh
        /// the grid.
        /// </summary>
        private void ResumeVerification()
        {
            try
            {
                Logger?.LogInformation($"Reanudando verificación");
                SuspendVerification(false);
                Logger?.LogInformation($"Verificación reanudada");
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Exception in ResumeVerification");
            }
        }

        /// <summary>
        /// The style block shrinks cell padding only inside elements with class procesos-grid2;
        /// SpinLoader shows the Chase spinner while IsBussy is true and the content template
        /// otherwise.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<style>\r\n    .procesos-grid2 .dxbs-grid-table td {\r\n        padding-top: 2px !important;\r\n        padding-bottom: 2px !important;\r\n    }\r\n</style>\r\n\r\n");

            builder.OpenComponent<SpinLoader>(1);
            builder.AddComponentParameter(2, "IsLoading", IsBussy);
            builder.AddComponentParameter(3, "LoadingTemplate", new RenderFragment(loadingBuilder =>
            {
                loadingBuilder.OpenElement(4, "div");
                loadingBuilder.AddAttribute(5, "class", "col-12");
                loadingBuilder.AddAttribute(6, "style", "background-color: transparent; height:100%");
                loadingBuilder.AddMarkupContent(7, "<br><br>\r\n            ");
                loadingBuilder.OpenComponent<Chase>(8);
                loadingBuilder.AddComponentParameter(9, "Center", true);
                loadingBuilder.AddComponentParameter(10, "Color", "var(--bs-primary)");
                loadingBuilder.AddComponentParameter(11, "Size", "40px");
                loadingBuilder.CloseComponent();
                loadingBuilder.CloseElement();
            }));
            builder.AddComponentParameter(12, "ContentTemplate", new RenderFragment(contentBuilder =>
            {
                contentBuilder.AddMarkupContent(13, "<h4>Consultas masivas</h4>\r\n        ");

                contentBuilder.OpenComponent<DxFormLayout>(14);
                contentBuilder.AddComponentParameter(15, "ChildContent", new RenderFragment(layoutBuilder =>
                {
                    layoutBuilder.OpenComponent<DxFormLayoutItem>(16);
                    layoutBuilder.AddComponentParameter(17, "Template", new RenderFragment<object>(context => itemBuilder =>
                    {
                        itemBuilder.OpenComponent<DxButton>(18);
                        itemBuilder.AddComponentParameter(19, "Text", "Refrescar");
                        itemBuilder.AddComponentParameter(20, "IconCssClass", "fas fa-sync button-icon");
                        itemBuilder.AddComponentParameter(21, "Title", "Consulta y refresca el estado de archivos procesados");
                        itemBuilder.AddComponentParameter(22, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Refrescar));
                        itemBuilder.CloseComponent();

                        itemBuilder.AddMarkupContent(23, "\r\n\r\n                    ");

                        itemBuilder.OpenComponent<DxButton>(24);
                        itemBuilder.AddComponentParameter(25, "Text", "Cargar");
                        itemBuilder.AddComponentParameter(26, "IconCssClass", "fas fa-upload button-icon");
                        itemBuilder.AddComponentParameter(27, "Title", "Cargar archivos");
                        itemBuilder.AddComponentParameter(28, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CargarArchivos));
                        itemBuilder.CloseComponent();
                    }));
                    layoutBuilder.CloseComponent();
                }));
                contentBuilder.CloseComponent();

                contentBuilder.AddMarkupContent(29, "\r\n\r\n        ");

                contentBuilder.OpenComponent<DxFormLayout>(30);
                contentBuilder.AddComponentParameter(31, "CaptionPosition", CaptionPosition.Horizontal);
                contentBuilder.AddComponentParameter(32, "CssClass", "w-100");
                contentBuilder.AddComponentParameter(33, "ChildContent", new RenderFragment(layoutBuilder =>
                {
                    layoutBuilder.OpenComponent<DxFormLayoutItem>(34);
                    layoutBuilder.AddComponentParameter(35, "ColSpanMd", 12);
                    layoutBuilder.AddComponentParameter(36, "Template", new RenderFragment<object>(context => itemBuilder =>
                    {
                        if (UseProcesosDxGrid)
                        {
                            itemBuilder.OpenComponent<ProcesosDxGrid>(37);
                            // Stores the rendered grid so RefreshGrid and SuspendVerification can
                            // call it.
                            itemBuilder.AddComponentReferenceCapture(38, value => ProcesosDxGrid = (ProcesosDxGrid)value);
                            itemBuilder.CloseComponent();
                        }
                        else
                        {
                            itemBuilder.OpenComponent<ProcesosDataGrid>(39);
                            itemBuilder.AddComponentReferenceCapture(40, value => ProcesosDataGrid = (ProcesosDataGrid)value);
                            itemBuilder.CloseComponent();
                        }
                    }));
                    layoutBuilder.CloseComponent();
                }));
                contentBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(41, "\r\n\r\n");

            builder.OpenComponent<CargueArchivosPopup>(42);
            // Unlike an EventCallback such as VisibleChanged, a plain Action<bool> does not make
            // Blazor re-render this page by itself after OnProcessCompleted runs.
            builder.AddComponentParameter(43, "ProcessCompleted", new Action<bool>(OnProcessCompleted));
            builder.AddComponentParameter(44, "Visible", PopupCargueArchivosVisible);
            // Keeps PopupCargueArchivosVisible in step when the popup changes its own visibility.
            builder.AddComponentParameter(45, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => PopupCargueArchivosVisible = value));
            builder.CloseComponent();
        }
    }
}
