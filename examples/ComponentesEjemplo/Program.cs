// Ejemplo de ComponentesComunLib (007): pinta sin navegador, con el HtmlRenderer del framework, los
// componentes que ninguna página usa (BrowserNotSupported, BussyIndicator, ErrorHandler, MessageHandler y
// NEDxGrid), llama a ProcessError, ProcessMessage y RefreshGrid sobre los componentes vivos e imprime el
// HTML de cada uno. Se corre desde la raíz del repositorio: dotnet run --project examples/ComponentesEjemplo
using ComponentesComunLib.Components;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.HtmlRendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// Los componentes sólo piden ILogger<T>; basta un contenedor con logging (sin proveedores: no escribe nada).
await using var servicios = new ServiceCollection().AddLogging().BuildServiceProvider();
await using var renderer = new HtmlRenderer(servicios, servicios.GetRequiredService<ILoggerFactory>());

Console.WriteLine("== BrowserNotSupported");
Console.WriteLine(await Html((await Pintar<BrowserNotSupported>()).Raiz));
Console.WriteLine("== BussyIndicator");
Console.WriteLine(await Html((await Pintar<BussyIndicator>()).Raiz));

var errores = await Pintar<ErrorHandler>();
Console.WriteLine("== ErrorHandler: ProcessError con una excepción");
Console.WriteLine(await Tras(errores, e => e.ProcessError(new InvalidOperationException("No se pudo leer el afiliado 1020304050"))));
Console.WriteLine("== ErrorHandler: ProcessError con un texto");
Console.WriteLine(await Tras(errores, e => e.ProcessError("La EPS EPS001 no tiene claves guardadas", "Claves EPS")));

var mensajes = await Pintar<MessageHandler>();
Console.WriteLine("== MessageHandler: ProcessMessage");
Console.WriteLine(await Tras(mensajes, m => m.ProcessMessage("Compensación guardada para 1020304050")));

// La grilla recibe una lista simple (no ObservableCollection): sus cambios sólo se ven tras RefreshGrid.
var filas = new List<Fila> { new("CC", "1020304050", "ANA PEREZ"), new("TI", "1122334455", "LUIS GOMEZ") };
RenderFragment columnas = b =>
{
    foreach (var campo in new[] { nameof(Fila.Tipo), nameof(Fila.Numero), nameof(Fila.Nombre) })
    {
        b.OpenComponent<DxGridDataColumn>(0);
        b.AddComponentParameter(1, nameof(DxGridDataColumn.FieldName), campo);
        b.CloseComponent();
    }
};
var grilla = await Pintar<NEDxGrid>(new() { [nameof(DxGrid.Data)] = filas, [nameof(DxGrid.Columns)] = columnas });
Console.WriteLine("== NEDxGrid: filas iniciales");
Console.WriteLine(await Html(grilla.Raiz));
filas.RemoveAt(1);
filas.Add(new("CE", "998877", "MARIA RUIZ"));
filas[0] = filas[0] with { Nombre = "ANA MARIA PEREZ" };
Console.WriteLine("== NEDxGrid: datos cambiados y RefreshGrid");
Console.WriteLine(await Tras(grilla, g => g.RefreshGrid()));

// Pinta el componente T (con sus parámetros) dentro de un LayoutView sin Layout, que sólo pinta su
// contenido, y guarda la referencia al componente vivo.
async Task<(T Componente, HtmlRootComponent Raiz)> Pintar<T>(Dictionary<string, object> parametros = null) where T : IComponent
{
    T componente = default;
    RenderFragment contenido = b =>
    {
        b.OpenComponent<T>(0);
        foreach (var (nombre, valor) in parametros ?? []) b.AddComponentParameter(1, nombre, valor);
        b.AddComponentReferenceCapture(2, c => componente = (T)c);
        b.CloseComponent();
    };
    var raiz = await renderer.Dispatcher.InvokeAsync(() => renderer.RenderComponentAsync<LayoutView>(
        ParameterView.FromDictionary(new Dictionary<string, object> { [nameof(LayoutView.ChildContent)] = contenido })));
    await raiz.QuiescenceTask;
    return (componente, raiz);
}

// Llama al método en el hilo del renderer y devuelve el HTML que queda después.
async Task<string> Tras<T>((T Componente, HtmlRootComponent Raiz) pintado, Action<T> accion)
{
    await renderer.Dispatcher.InvokeAsync(() => accion(pintado.Componente));
    return await Html(pintado.Raiz);
}

Task<string> Html(HtmlRootComponent raiz) => renderer.Dispatcher.InvokeAsync(raiz.ToHtmlString);

record Fila(string Tipo, string Numero, string Nombre);
