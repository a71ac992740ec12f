/*
 * A Blazor popup, built in code rather than markup, lets the user pick a process type, upload
 * files, review the resulting rows in a grid and then process them. The combo sets ProcesoTipo and
 * the upload button shows the UploadFile child. OnProcessCompleted turns the uploaded files into
 * ArchivoInfo entries and starts a thread running DoCargueArchivos, which gets CargueArchivo rows
 * from the service and loads them. Continuar removes unchecked rows and starts a second thread
 * running DoProcesarListas. The flags ConvirtiendoArchivos and CargandoArchivos are shared with
 * those threads and decide which controls are enabled. Each change of Visible goes through
 * CheckVisible, which resets state on open and cleans up and reports Canceled on close.
 */
#define _MOSTRAR_ERRORES_DETALLADOS_
#define _NO_INCLUIR_ORIGEN_

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using ComponentesComunLib.Components;
using DevExpress.Blazor;
using ZalvaZo.Comunes.Models;
using ZalvaZoWebApp.Models;
using ZalvaZoWebApp.Services;
using GestionCertificados.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Servicios.zalvaZo.Models;
using Comunes.Seguridad.API.Helpers;
using Comunes.Servicio.Helpers;

namespace ZalvaZoWebApp.Components;

/// <summary>
/// Implements INotifyStatusChanged because the component passes itself to
/// Service.ObtenerListaArchivos as the target for status notifications.
/// </summary>
public class CargueArchivosPopup : ComponentBase<CargueArchivosPopup, ZalvaZoWebAppService>, INotifyStatusChanged
{
	#region Protected Properties

	/// <summary>
	/// Assigned by the reference capture at sequence 82 during rendering, so it holds no instance
	/// before the first render.
	/// </summary>
	protected DxPopup DxPopup { get; set; } = null!;

	/// <summary>
	/// Only one of the two grids is rendered, chosen by UseCargueArchivosDataGrid, so the other
	/// reference stays null.
	/// </summary>
	protected CargueArchivosDataGrid? CargueArchivosDataGrid { get; set; }

	protected CargueArchivosDxGrid? CargueArchivosDxGrid { get; set; }

	[Inject]
	protected IWebHostEnvironment HostingEnvironment { get; set; } = null!;

	#endregion Protected Properties

	#region Parameters

	/// <summary>
	/// Invoked by CheckVisible when the popup is hidden, with the current Canceled value.
	/// </summary>
	[Parameter]
	public System.Action<bool>? ProcessCompleted { get; set; }

	#endregion Parameters

	#region Properties

	/// <summary>
	/// Prefers the data grid when it has been captured and falls back to the DevExpress grid;
	/// before the first render both are null, so CargueArchivosList is null as well.
	/// </summary>
	protected ICargueArchivosGridBase? CargueArchivosGridBase => (ICargueArchivosGridBase?)CargueArchivosDataGrid ?? CargueArchivosDxGrid;

	public ObservableCollection<CargueArchivo>? CargueArchivosList => CargueArchivosGridBase?.CargueArchivosList;

	/// <summary>
	/// Set to true when the popup opens and by Cancelar, and to false by Continuar and by a run in
	/// which every row finished cleanly, so closing with the X or Escape reports whatever value was
	/// last set.
	/// </summary>
	public bool Canceled { get; protected set; } = false;

	/// <summary>
	/// With three rows and none marked Procesar this is false and Continuar stays disabled; it is
	/// also false while either background step runs.
	/// </summary>
	public bool CanProcessFiles => !ConvirtiendoArchivos && !CargandoArchivos && CargueArchivosList?.Any(x => x.Procesar) == true;

	protected List<ComboInfoOperation>? ProcesoTipos { get; set; }

	public bool CargandoArchivos { get; set; } = false;

	public bool ConvirtiendoArchivos { get; set; } = false;

	/// <summary>
	/// Requires a chosen type and no conversion in progress; because OcultarCargarArchivos is true,
	/// it turns false once files are loaded and stays so until reopening resets ArchivosCargados.
	/// </summary>
	protected bool CanLoadData => ProcesoTipo != null && !ConvirtiendoArchivos && (!ArchivosCargados || !OcultarCargarArchivos);

	/// <summary>
	/// Controla la visibilidad del <see cref="UploadFile"/> para seleccionar los archivos a cargar
	/// </summary>
	protected bool PopupCargarArchivosVisible { get; set; }

	protected ComboInfoOperation? ProcesoTipo { get; set; }

	protected bool GuardarSoportes { get; set; } = false;

	/// <summary>
	/// Set on the non-canceled upload path in OnProcessCompleted and cleared when the popup opens;
	/// it hides the file-type selector and the uploader.
	/// </summary>
	protected bool ArchivosCargados { get; set; } = false;

	protected bool UseCargueArchivosDataGrid => true;

	protected bool OcultarCargarArchivos => true;

	#endregion Properties

	#region Events

	#endregion Events

	#region Parameters - Public Properties

	/// <summary>
	/// Backing field written only by CheckVisible, so the setter and the cleanup logic share one
	/// source of truth.
	/// </summary>
	private bool _visible;
	[Parameter]
	public bool Visible
	{
		get
		{
			return _visible;
		}
		set
		{
			// Acts only on an actual change, so re-applying the same parameter value never repeats
			// the open reset or the close cleanup.
			if (_visible != value)
			{
				CheckVisible(value);
			}
		}
	}

	[Parameter]
	public EventCallback<bool> VisibleChanged { get; set; }
	#endregion Parameters - Public Properties

	#region Overrides

	protected override void OnInitialized()
	{
		base.OnInitialized();
	}

	/// <summary>
	/// Sequence numbers are fixed literals so the renderer can diff frames stably. UploadFile is
	/// rendered as a sibling of the popup, not inside it.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<DxPopup>(0);
		builder.AddComponentParameter(1, "HeaderText", "Cargue y validación archivos de consulta");
		builder.AddComponentParameter(2, "CloseOnEscape", true);
		builder.AddComponentParameter(3, "ShowCloseButton", true);
		builder.AddComponentParameter(4, "CloseOnOutsideClick", false);
		builder.AddComponentParameter(5, "MinWidth", "1400px");
		builder.AddComponentParameter(6, "Width", "70%");
		builder.AddComponentParameter(7, "Visible", Visible);
		// Routes popup closes through the Visible setter, so closing with the X or Escape runs the
		// same CheckVisible cleanup as Cancelar.
		builder.AddComponentParameter(8, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => Visible = value));
		builder.AddAttribute(9, "ChildContent", (RenderFragment)(popupBuilder =>
		{
			// Once files have been loaded the selector disappears, because OcultarCargarArchivos
			// is always true.
			if (!ArchivosCargados || !OcultarCargarArchivos)
			{
				BuildTipoArchivoLayout(popupBuilder);
			}

			BuildResultadosLayout(popupBuilder);
			BuildBotonesLayout(popupBuilder);
		}));
		builder.AddComponentReferenceCapture(82, value => DxPopup = (DxPopup)value);
		builder.CloseComponent();

		// The uploader exists only while CanLoadData holds; after a load it is removed from the
		// tree entirely, not just hidden.
		if (CanLoadData)
		{
			builder.OpenComponent<UploadFile>(83);
			builder.AddComponentParameter(84, "ProcessCompleted", new System.Action<IEnumerable<UploadFileInfo>, bool>(OnProcessCompleted));
			builder.AddComponentParameter(85, "Visible", PopupCargarArchivosVisible);
			builder.AddComponentParameter(86, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => PopupCargarArchivosVisible = value));
			builder.CloseComponent();
		}
	}

	#endregion Overrides

	#region Layout

	/// <summary>
	/// Lays out the type combo, upload button and "Guardar soportes" checkbox in one stack row
	/// whose widths are 5fr, 5px, 32px, 10px and 3fr.
	/// </summary>
	private void BuildTipoArchivoLayout(RenderTreeBuilder builder)
	{
		builder.OpenComponent<DxFormLayout>(10);
		builder.AddComponentParameter(11, "CaptionPosition", CaptionPosition.Vertical);
		builder.AddComponentParameter(12, "CssClass", "overflow-auto");
		builder.AddAttribute(13, "ChildContent", (RenderFragment)(layoutBuilder =>
		{
			layoutBuilder.OpenComponent<DxFormLayoutItem>(14);
			layoutBuilder.AddComponentParameter(15, "Caption", "Tipo de archivo");
			layoutBuilder.AddComponentParameter(16, "ColSpanXs", 5);
			layoutBuilder.AddAttribute(17, "Template", (RenderFragment<object>)(context => itemBuilder =>
			{
				itemBuilder.OpenComponent<DxStackLayout>(18);
				itemBuilder.AddAttribute(19, "Items", (RenderFragment)(stackBuilder =>
				{
					stackBuilder.OpenComponent<DxStackLayoutItem>(20);
					stackBuilder.AddComponentParameter(21, "Length", "5fr");
					stackBuilder.AddAttribute(22, "Template", (RenderFragment)(comboBuilder =>
					{
						comboBuilder.OpenComponent<DxComboBox<ComboInfoOperation, ComboInfoOperation>>(23);
						// May still be null here if neither RefreshData nor opening the popup has
						// loaded the types yet.
						comboBuilder.AddComponentParameter(24, "Data", ProcesoTipos);
						comboBuilder.AddComponentParameter(25, "NullText", "Seleccione un tipo de archivo");
						comboBuilder.AddComponentParameter(26, "FilteringMode", DataGridFilteringMode.Contains);
						comboBuilder.AddComponentParameter(27, "TextFieldName", "Nombre");
						comboBuilder.AddComponentParameter(28, "Value", ProcesoTipo);
						// Choosing a type is what makes CanLoadData true and enables the upload
						// button.
						comboBuilder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<ComboInfoOperation>(this, value => ProcesoTipo = value));
						comboBuilder.AddComponentParameter(30, "ValueExpression", (Expression<Func<ComboInfoOperation?>>)(() => ProcesoTipo));
						comboBuilder.CloseComponent();
					}));
					stackBuilder.CloseComponent();

					stackBuilder.OpenComponent<DxStackLayoutItem>(32);
					stackBuilder.AddComponentParameter(33, "Length", "5px");
					stackBuilder.CloseComponent();

					stackBuilder.OpenComponent<DxStackLayoutItem>(35);
					stackBuilder.AddComponentParameter(36, "Length", "32px");
					stackBuilder.AddAttribute(37, "Template", (RenderFragment)(buttonBuilder =>
					{
						buttonBuilder.OpenComponent<DxButton>(38);
						buttonBuilder.AddComponentParameter(39, "IconCssClass", "fas fa-upload");
						buttonBuilder.AddComponentParameter(40, "Enabled", CanLoadData);
						buttonBuilder.AddComponentParameter(41, "Title", "Cargar archivos");
						buttonBuilder.AddComponentParameter(42, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CargarArchivos));
						buttonBuilder.CloseComponent();
					}));
					stackBuilder.CloseComponent();

					stackBuilder.OpenComponent<DxStackLayoutItem>(44);
					stackBuilder.AddComponentParameter(45, "Length", "10px");
					stackBuilder.CloseComponent();

					stackBuilder.OpenComponent<DxStackLayoutItem>(47);
					stackBuilder.AddComponentParameter(48, "Length", "3fr");
					stackBuilder.AddAttribute(49, "Template", (RenderFragment)(checkBuilder =>
					{
						checkBuilder.OpenComponent<DxCheckBox<bool>>(50);
						// GuardarSoportes is later passed as the first argument to
						// Service.ProcesarListas.
						checkBuilder.AddComponentParameter(51, "Checked", GuardarSoportes);
						checkBuilder.AddComponentParameter(52, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => GuardarSoportes = value));
						checkBuilder.AddComponentParameter(53, "CheckedExpression", (Expression<Func<bool>>)(() => GuardarSoportes));
						checkBuilder.AddAttribute(54, "ChildContent", (RenderFragment)(textBuilder =>
						{
							textBuilder.AddContent(55, "Guardar soportes");
						}));
						checkBuilder.CloseComponent();
					}));
					stackBuilder.CloseComponent();
				}));
				itemBuilder.CloseComponent();
			}));
			layoutBuilder.CloseComponent();
		}));
		builder.CloseComponent();
	}

	private void BuildResultadosLayout(RenderTreeBuilder builder)
	{
		builder.OpenComponent<DxFormLayout>(56);
		builder.AddComponentParameter(57, "CaptionPosition", CaptionPosition.Vertical);
		builder.AddComponentParameter(58, "CssClass", "overflow-auto");
		builder.AddAttribute(59, "ChildContent", (RenderFragment)(layoutBuilder =>
		{
			layoutBuilder.OpenComponent<DxFormLayoutItem>(60);
			layoutBuilder.AddComponentParameter(61, "ColSpanMd", 12);
			layoutBuilder.AddComponentParameter(62, "Caption", "Resultados archivos cargados");
			layoutBuilder.AddAttribute(63, "Template", (RenderFragment<object>)(context => itemBuilder =>
			{
				// The early return ensures only one grid is emitted and only one reference gets
				// captured.
				if (UseCargueArchivosDataGrid)
				{
					itemBuilder.OpenComponent<CargueArchivosDataGrid>(64);
					itemBuilder.AddComponentReferenceCapture(65, value => CargueArchivosDataGrid = (CargueArchivosDataGrid)value);
					itemBuilder.CloseComponent();
					return;
				}

				itemBuilder.OpenComponent<CargueArchivosDxGrid>(66);
				itemBuilder.AddComponentReferenceCapture(67, value => CargueArchivosDxGrid = (CargueArchivosDxGrid)value);
				itemBuilder.CloseComponent();
			}));
			layoutBuilder.CloseComponent();
		}));
		builder.CloseComponent();
	}

	private void BuildBotonesLayout(RenderTreeBuilder builder)
	{
		builder.OpenComponent<DxFormLayout>(69);
		builder.AddAttribute(70, "ChildContent", (RenderFragment)(layoutBuilder =>
		{
			layoutBuilder.OpenComponent<DxFormLayoutItem>(71);
			layoutBuilder.AddAttribute(72, "Template", (RenderFragment<object>)(context => itemBuilder =>
			{
				itemBuilder.OpenComponent<DxButton>(73);
				itemBuilder.AddComponentParameter(74, "Text", "Continuar");
				itemBuilder.AddComponentParameter(75, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
				itemBuilder.AddComponentParameter(76, "Enabled", CanProcessFiles);
				itemBuilder.CloseComponent();

				itemBuilder.OpenComponent<DxButton>(78);
				itemBuilder.AddComponentParameter(79, "Text", "Cancelar");
				itemBuilder.AddComponentParameter(80, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
				// Cancelar is disabled while either worker thread is running, so the popup cannot
				// be closed through it mid-process.
				itemBuilder.AddComponentParameter(81, "Enabled", !CargandoArchivos && !ConvirtiendoArchivos);
				itemBuilder.CloseComponent();
			}));
			layoutBuilder.CloseComponent();
		}));
		builder.CloseComponent();
	}

	#endregion Layout

	#region INotifyStatusChanged Members

	/// <summary>
	/// Método llamado cuando cambia el estado de la fuente de datos que implementa
	/// <see cref="INotifyStatusChanged"/>.
	/// </summary>
	/// <param name="updateAll"><b>true</b> si se deben actualizar todos los datos.</param>
	/// <param name="eventHandler">Manejador de eventos asociado al cambio.</param>
	/// <param name="sender">Origen del evento.</param>
	/// <param name="propertyName">Propiedad modificada. Para propósitos de depuración.</param>
	public async Task OnNotifyStatusChanged(bool updateAll, PropertyChangedEventHandler? eventHandler, object? sender, string? propertyName)
	{
		Logger?.LogDebug("NotifyStatusChanged for {propertyName}; eventHandler={eventHandler}; updateAll={updateAll}; IsDisposed={IsDisposed}",
			propertyName, eventHandler is not null, updateAll, IsDisposed);

		if (!IsDisposed)
		{
			// The null-forgiving operator assumes a grid has been captured, that is, the popup has
			// rendered at least once.
			await CargueArchivosGridBase!.OnNotifyStatusChanged(updateAll, eventHandler, sender, propertyName);
			// InvokeAsync moves the re-render onto the renderer's dispatcher, since the
			// notification may arrive from the worker thread started by OnProcessCompleted.
			await InvokeAsync(StateHasChanged);
		}
	}

	#endregion

	#region Methods

	/// <summary>
	/// Does nothing before initialization; when stateHasChanged is true it only re-renders,
	/// otherwise it loads the process types once.
	/// </summary>
	protected override void RefreshData(bool stateHasChanged)
	{
		if (!Initialized)
		{
			Logger?.LogTrace("Saliendo de RefreshData porque el componente no se ha inicializado");

			return;
		}

		Logger?.LogTrace("RefreshData; stateHasChanged={stateHasChanged}", stateHasChanged);

		if (stateHasChanged)
		{
			StateHasChanged();
		}
		else
		{
			if (ProcesoTipos == null)
			{
				ProcesoTipos = Service?.GetProcesoTipos();
			}
		}
	}

	/// <summary>
	/// Only reachable while the button is enabled, which requires CanLoadData.
	/// </summary>
	protected void CargarArchivos(MouseEventArgs e)
	{
		PopupCargarArchivosVisible = true;
	}

	/// <summary>
	/// Hides the uploader, then clears the current rows unless the upload was canceled. An empty
	/// file list stops here. Files are deduplicated by Guid, so two entries with the same Guid
	/// produce one ArchivoInfo.
	/// </summary>
	protected void OnProcessCompleted(IEnumerable<UploadFileInfo> files, bool canceled)
	{
		PopupCargarArchivosVisible = false;
		if (!canceled)
		{
			CargueArchivosList?.Clear();
		}

		if (!files.Any())
		{
			return;
		}

		List<ArchivoInfo> lista = [];

		if (ProcesoTipo != null)
		{
			Logger?.LogTrace("OnProcessCompleted; Procesando archivos {files}; canceled={canceled}",
				files.Select(x => x.Name), canceled);

			foreach (var file in files)
			{
				Logger?.LogTrace("OnProcessCompleted; Procesando archivo {file}", file.Name);

				if (!lista.Any(x => x.TempFileName == file.Guid))
				{
					lista.Add(new ArchivoInfo(file.Guid, file.Name, file.Size));
				}
			}

			// On cancel the service is still called with canceled set to true, and the local list
			// is then discarded without starting a thread.
			if (canceled)
			{
				Service?.ObtenerListaArchivos(ProcesoTipo, lista, canceled, this);
				lista?.Clear();
				return;
			}

			// The flags are set and a render is forced before the thread starts, so the controls
			// show the conversion state while it runs.
			ConvirtiendoArchivos = true;
			ArchivosCargados = true;
			CargueArchivosGridBase?.Clear();
			StateHasChanged();

			// The list is handed over as the thread argument, and DoCargueArchivos checks its type
			// before use.
			Thread th = new(new ParameterizedThreadStart(DoCargueArchivos));
			th.Start(lista);
		}
	}

	/// <summary>
	/// Runs on its own thread as async void, so exceptions that escape the try blocks are not
	/// observed by any caller.
	/// </summary>
	private async void DoCargueArchivos(object? obj)
	{
		if (ProcesoTipo != null && CargueArchivosList != null)
		{
			if (obj is List<ArchivoInfo> archivos)
			{
				IsBussy = true;
				// IsBussy is set around the service call only; a null service gives an empty list,
				// and a failing call is logged and shown, leaves the list null and goes on to
				// ResumeVerification, which clears ConvirtiendoArchivos.
				List<CargueArchivo>? cargueArchivosList = null;
				try
				{
					cargueArchivosList = Service?.ObtenerListaArchivos(ProcesoTipo, archivos, false, this) ?? [];
				}
				catch (Exception ex)
				{
					Logger?.LogError(ex, "Error");
					ErrorHandler?.ProcessError(ex);
				}
				IsBussy = false;

				if (cargueArchivosList != null)
				{
					Logger?.LogInformation("Adicionando {count} registros; tipos={tipos}", cargueArchivosList.Count, cargueArchivosList.Select(x => x.TipoCertificado));
					// With the data grid the rows are added directly; with the DevExpress grid
					// they are added through InvokeAsync on the renderer's dispatcher.
					if (CargueArchivosDataGrid != null)
					{
						cargueArchivosList.ForEach(x => CargueArchivosList
																.Add(x));
					}
					else
					{
						await InvokeAsync(() => cargueArchivosList.ForEach(x => CargueArchivosList
																.Add(x)));
					}

					await UpdateViewAsync();
				}

				// CargarArchivos runs only when rows exist; its boolean result is only logged and
				// does not change the flow.
				if (CargueArchivosList?.Count > 0 && Service != null)
				{
					try
					{
						NEStopwatch watch = NEStopwatch.StartNew();
						List<CargueArchivo> archivosErrores = [];

						// The user is taken from the authentication state and passed to the
						// service along with the rows.
						var user = VerificarPermisos.GetUser(AuthStat);

						Logger?.LogInformation("Antes de ZalvaZoWebAppService.EjecuteCargueArchivos con {count} registros", CargueArchivosList.Count);

						var ret = false;
						if (CargueArchivosDataGrid != null)
						{
							ret = Service.CargarArchivos(ProcesoTipo, CargueArchivosList, user);
						}
						else
						{
							await InvokeAsync(() =>
							{
								ret = Service.CargarArchivos(ProcesoTipo, CargueArchivosList, user);
							});
						}

						Logger?.LogInformation("Después de ZalvaZoWebAppService.EjecuteCargueArchivos; el proceso tomó {watch}; ret={ret}", watch, ret);
					}
					catch (Exception ex)
					{
						Logger?.LogError(ex, "Error");
					}
				}
			}
		}

		// Reached on every path, including a missing type or list, so ConvirtiendoArchivos is
		// always cleared once the thread ends.
		await ResumeVerification();
	}

	/// <summary>
	/// Clears the conversion flag and refreshes the view. Its own errors are logged and swallowed
	/// so the worker thread ends quietly.
	/// </summary>
	private async Task ResumeVerification()
	{
		try
		{
			Logger?.LogInformation("Reanudando verificación");
			ConvirtiendoArchivos = false;
			await UpdateViewAsync();
			Logger?.LogInformation("Verificación reanudada");
		}
		catch (Exception ex)
		{
			Logger?.LogError(ex, "Exception in ResumeVerification");
		}
	}

	/// <summary>
	/// Re-checks CanProcessFiles because state may have changed between rendering and the click.
	/// </summary>
	private void OnOk(MouseEventArgs args)
	{
		Canceled = false;
		if (CanProcessFiles && ProcesoTipo != null)
		{
			CargandoArchivos = true;

			// Holds the same collection instance that PrepararCargueLista prunes, so the worker
			// receives the list with only checked rows.
			ObservableCollection<CargueArchivo>? items = CargueArchivosList;
			PrepararCargueLista(CargueArchivosList);

			StateHasChanged();

			var th = new Thread(new ParameterizedThreadStart(DoProcesarListas));
			th.Start(items);
		}
	}

	/// <summary>
	/// Takes a snapshot of rows with Procesar false using ToList, because removing items while
	/// enumerating the ObservableCollection itself would throw. For rows A (checked), B and C
	/// (unchecked), only A remains. The errors of the remaining rows are then cleared so they are
	/// validated again.
	/// </summary>
	private static void PrepararCargueLista(ObservableCollection<CargueArchivo>? cargueArchivosList)
	{
		if (cargueArchivosList != null)
		{
			var list = cargueArchivosList.Where(x => !x.Procesar).ToList();

			if (list != null)
			{
				foreach (var itemRemover in list)
				{
					// The lookup by Id only confirms the row is still present; removal uses the
					// snapshot's reference.
					var item = cargueArchivosList
						.FirstOrDefault(x => x.Id == itemRemover.Id);

					if (item != null)
					{
						cargueArchivosList.Remove(itemRemover);
					}
				}
			}

			foreach (CargueArchivo archivo in cargueArchivosList)
			{
				archivo.Errores.Clear();
			}
		}
	}

	/// <summary>
	/// The stopwatch spans the whole run, so the logged time covers only the ProcesarListas call
	/// and what precedes it.
	/// </summary>
	private async void DoProcesarListas(object? obj)
	{
		NEStopwatch watch = NEStopwatch.StartNew();

		if (obj is ObservableCollection<CargueArchivo> cargueArchivosList)
		{
			Logger?.LogInformation("Antes de ZalvaZoWebAppService.ProcesarListas con {count} registros", cargueArchivosList.Count);

			// ProcesoTipo is taken as non-null because OnOk only starts this thread after checking
			// it; its Id is cast straight to TipoServicioConsulta. A failing call is logged and
			// shown, and the rows it did not finish keep the popup open below.
			var ret = false;
			try
			{
				ret = Service?.ProcesarListas(GuardarSoportes, cargueArchivosList, ((TipoServicioConsulta)ProcesoTipo!.Id)) ?? false;
			}
			catch (Exception ex)
			{
				Logger?.LogError(ex, "Error");
				ErrorHandler?.ProcessError(ex);
			}

			Logger?.LogInformation("Después de ZalvaZoWebAppService.ProcesarListas; el proceso tomó {watch}; ret={ret}", watch, ret);

			// The popup closes only when every row has no errors and is Terminado, the state
			// IniciarProceso leaves on success; any other state or any error keeps it open and
			// refreshes the grid instead.
			if (!cargueArchivosList.Any(x => x.Errores.Count > 0 || x.ProcesoEstado != ProcesoCargueEstado.Terminado))
			{
				Canceled = false;
				// Assigning false goes through CheckVisible, which cleans up files and invokes
				// ProcessCompleted with false; VisibleChanged is not raised here.
				Visible = false;
			}
			else
			{
				if (CargueArchivosGridBase != null)
				{
					await CargueArchivosGridBase.RefreshGrid();
				}
			}

			// Processing is over either way, so Continuar and Cancelar are enabled again while the
			// popup stays open.
			CargandoArchivos = false;
			// UpdateView refreshes the component after the flag reset, since this runs on the
			// worker thread.
			UpdateView();
		}
	}

	/// <summary>
	/// Setting Canceled before hiding makes CheckVisible report true to ProcessCompleted.
	/// </summary>
	private void OnCancel(MouseEventArgs args)
	{
		Canceled = true;
		Visible = false;
	}

	/// <summary>
	/// Opening resets the selection, the grid and every flag, and sets Canceled to true as a
	/// default. Closing deletes leftover files for rows with errors and then notifies the parent.
	/// </summary>
	private void CheckVisible(bool value)
	{
		_visible = value;
		if (_visible)
		{
			Logger?.LogTrace("Visible");
			if (ProcesoTipos == null)
			{
				// Process types are fetched at most once per component instance and reused on
				// later openings.
				ProcesoTipos = Service?.GetProcesoTipos();
			}
			ProcesoTipo = null;

			Canceled = true;

			CargueArchivosGridBase?.Clear();

			ConvirtiendoArchivos = false;
			CargandoArchivos = false;
			ArchivosCargados = false;
		}
		else
		{
			// The upload folder comes from the UploadFiles:Uploads setting; an empty value skips
			// file cleanup.
			var strDir = Configuration.GetValue<string>("UploadFiles:Uploads", "");
			if (!string.IsNullOrEmpty(strDir) && CargueArchivosList != null)
			{
				// Only rows with errors lose their files. The results file is named from
				// TipoCertificado followed by Guid plus ".txt" inside that folder, and the row's
				// FullName file is deleted too.
				var list = CargueArchivosList.Where(x => x.Errores.Count > 0);
				foreach (CargueArchivo archivo in list)
				{
					string resultsFile = Path.Combine(strDir, $"{archivo.TipoCertificado}{archivo.Guid}.txt");
					if (System.IO.File.Exists(resultsFile))
					{
						System.IO.File.Delete(resultsFile);
					}
					if (System.IO.File.Exists(archivo.FullName))
					{
						System.IO.File.Delete(archivo.FullName);
					}
				}
			}

			// Fires after cleanup, so the parent sees the final Canceled value.
			ProcessCompleted?.Invoke(Canceled);
		}
	}

	#endregion Methods
}
