/*
 * Renders MensajeAplicacion to an HTML string with the framework's HtmlRenderer and an exception
 * that wraps another. Checks that both messages appear and that the inner exception's type name
 * does not.
 */
using ComponentesComunLib.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalvaZo.Tests.WebApp;

/// <summary>
/// El mensaje de error que MainLayout muestra cuando una página falla (MensajeAplicacion con la excepción),
/// pintado sin navegador por el HtmlRenderer del framework.
/// </summary>
public class MensajeAplicacionTests
{
    [Fact]
    public async Task Una_excepcion_con_otra_interna_muestra_el_mensaje_de_la_interna_sin_su_traza()
    {
        Exception error;
        // Throwing and catching gives the inner exception a real stack trace, so the test can
        // check that it is not shown.
        try { throw new InvalidOperationException("No se pudo leer el archivo"); }
        catch (Exception ex) { error = new Exception("Fallo el cargue", ex); }
        // HtmlRenderer needs a service provider and a logger factory; AddLogging supplies the
        // factory.
        await using var servicios = new ServiceCollection().AddLogging().BuildServiceProvider();
        await using var renderer = new HtmlRenderer(servicios, servicios.GetRequiredService<ILoggerFactory>());

        // Rendering has to run on the renderer's Dispatcher, so the render and the HTML conversion
        // both happen inside InvokeAsync.
        var html = await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<MensajeAplicacion>(
            ParameterView.FromDictionary(new Dictionary<string, object?> { [nameof(MensajeAplicacion.Exception)] = error }))).ToHtmlString());

        Assert.Contains("Fallo el cargue", html);
        Assert.Contains("No se pudo leer el archivo", html);
        // The type name would appear if the trace or the exception's full text were printed.
        Assert.DoesNotContain(nameof(InvalidOperationException), html);
    }
}
