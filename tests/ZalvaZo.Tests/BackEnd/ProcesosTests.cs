/*
 * Exercises the Procesos endpoints through clients logged in as demo and revisor. Iniciar starts a
 * process from JSON rows; the tests then read it back through the plain list, the paged, sorted
 * and filtered list, and the results endpoint. All tests share one fixture, so processes started
 * by one test stay visible to the others. For that reason the tests match processes by ProcesoId
 * or by a file-name prefix rather than counting every row. The last tests check that a process is
 * hidden from other users and that missing tokens or operations are rejected.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Servicios.zalvaZo.Models;
using ZalvaZo.Comunes.Models;

namespace ZalvaZo.Tests.BackEnd;

public class ProcesosTests : IClassFixture<ServidorPruebas>
{
    private readonly ServidorPruebas _servidor;

    public ProcesosTests(ServidorPruebas servidor) => _servidor = servidor;

    private static async Task<ProcessResult> Iniciar(HttpClient cliente, string tipo, string archivo, object filas)
    {
        // Support saving is off and the certificate type is fixed at 1. The rows go as the JSON
        // body. The status is asserted before the body is read, so a failed start shows up as a
        // status mismatch rather than a deserialization error.
        var respuesta = await cliente.PostAsJsonAsync($"api/Procesos/IniciarProceso/{tipo}?guardarSoporte=false&tipoCertificado=1&nombreArchivo={archivo}", filas);
        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
        return (await respuesta.Content.ReadFromJsonAsync<ProcessResult>())!;
    }

    [Fact]
    public async Task GetProcesoTipos_SegunLasOperacionesDelUsuario()
    {
        var demo = await (await _servidor.Cliente("demo")).GetFromJsonAsync<List<ComboInfoOperation>>("api/Procesos/GetProcesoTipos");
        var revisor = await (await _servidor.Cliente("revisor")).GetFromJsonAsync<List<ComboInfoOperation>>("api/Procesos/GetProcesoTipos");

        Assert.Equal([1, 6, 7, 8, 9], demo!.Select(x => x.Id));
        Assert.Equal([1, 3, 4, 5], demo[0].ProcesoTipoInfos.Select(x => x.Id));
        // revisor solo tiene la consulta básica (101): de ese archivo, solo Registraduría
        Assert.Equal([1], revisor!.Select(x => x.Id));
        Assert.Equal([1], revisor[0].ProcesoTipoInfos.Select(x => x.Id));
    }

    [Fact]
    public async Task IniciarProceso_QuedaListadoConSusFilasComoResultado()
    {
        var demo = await _servidor.Cliente("demo");
        var filas = new[] { new { TipoIdentificacion = "CC", NumeroIdentificacion = "1001" }, new { TipoIdentificacion = "CC", NumeroIdentificacion = "1002" } };
        var resultado = await Iniciar(demo, "Registraduria", "lista-demo.csv", filas);
        Assert.Equal(0, resultado.ErrorCodigo);

        var lista = await demo.GetFromJsonAsync<List<ProcesoListaInfo>>("api/Procesos/GetProcesoLista");
        var proceso = Assert.Single(lista!, x => x.Guid == resultado.ProcesoId);
        // A tuple comparison puts all four fields in one assertion. Progreso must already be 100
        // once IniciarProceso has returned.
        Assert.Equal(("demo", "Registraduria", "lista-demo.csv", 100), (proceso.Usuario, proceso.ProcesoTipo, proceso.NombreArchivo, proceso.Progreso));

        var resultados = await demo.GetFromJsonAsync<JsonElement>($"api/Procesos/GetProcesoResultados?procesoId={resultado.ProcesoId}");
        // The comparison is on raw JSON text against the rows serialized with the Web options
        // (camelCase), so property names, casing and order must match exactly.
        Assert.Equal(JsonSerializer.Serialize(filas, JsonSerializerOptions.Web), resultados.GetRawText());
    }

    [Fact]
    public async Task GetDxProcesoLista_PaginaOrdenaYFiltra()
    {
        var demo = await _servidor.Cliente("demo");
        var fila = new[] { new { NumeroIdentificacion = "1" } };
        var primero = await Iniciar(demo, "Procuraduria", "dx-a.csv", fila);
        var segundo = await Iniciar(demo, "Procuraduria", "dx-b.csv", fila);
        await Iniciar(demo, "Contraloria", "otro.csv", fila);

        // Worked example: the filter keeps dx-a.csv and dx-b.csv and drops the Contraloria
        // process, giving totalCount 2. The descending sort by NombreArchivo gives dx-b, dx-a, and
        // skip=1 take=1 leaves dx-a, the first process.
        var filtro = Uri.EscapeDataString("""[["ProcesoTipo","=","Procuraduria"],"and",["NombreArchivo","startswith","dx-"]]""");
        var orden = Uri.EscapeDataString("""[{"selector":"NombreArchivo","desc":true}]""");
        var pagina = await demo.GetFromJsonAsync<JsonElement>($"api/Procesos/GetDxProcesoLista?skip=1&take=1&requireTotalCount=true&sort={orden}&filter={filtro}");

        Assert.Equal(2, pagina.GetProperty("totalCount").GetInt32());
        var dato = Assert.Single(pagina.GetProperty("data").EnumerateArray());
        Assert.Equal(primero.ProcesoId, dato.GetProperty("guid").GetString());
        // Guards against both starts returning the same id, which would let the guid check pass
        // without the sort doing anything.
        Assert.NotEqual(primero.ProcesoId, segundo.ProcesoId);
    }

    [Fact]
    public async Task Procesos_DeOtroUsuarioOcultosSalvoConTodosLosUsuarios()
    {
        var demo = await _servidor.Cliente("demo");
        var revisor = await _servidor.Cliente("revisor");
        var deRevisor = await Iniciar(revisor, "Registraduria", "del-revisor.csv", new[] { new { NumeroIdentificacion = "9" } });
        var deDemo = await Iniciar(demo, "Registraduria", "de-demo.csv", new[] { new { NumeroIdentificacion = "8" } });

        var listaDemo = await demo.GetFromJsonAsync<List<ProcesoListaInfo>>("api/Procesos/GetProcesoLista");
        Assert.DoesNotContain(listaDemo!, x => x.Guid == deRevisor.ProcesoId);
        // Results of another user's process answer 404, not a permission error.
        Assert.Equal(HttpStatusCode.NotFound, (await demo.GetAsync($"api/Procesos/GetProcesoResultados?procesoId={deRevisor.ProcesoId}")).StatusCode);
        // revisor tiene ConsultarProcesosTodosUsuarios (109)
        var listaRevisor = await revisor.GetFromJsonAsync<List<ProcesoListaInfo>>("api/Procesos/GetProcesoLista");
        Assert.Contains(listaRevisor!, x => x.Guid == deDemo.ProcesoId && x.Usuario == "demo");
    }

    [Fact]
    public async Task Procesos_SinTokenOSinLaOperacionSeRechazan()
    {
        var anonimo = _servidor.CreateClient();
        foreach (var url in new[] { "api/Procesos/GetProcesoTipos", "api/Procesos/GetProcesoLista", "api/Procesos/GetDxProcesoLista", "api/Procesos/GetProcesoResultados?procesoId=x" })
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonimo.GetAsync(url)).StatusCode);
        }
        // The body is an empty array. Without a token the answer is 401, and a user without the
        // operation also gets 401, not 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonimo.PostAsJsonAsync("api/Procesos/IniciarProceso/Registraduria", new object[0])).StatusCode);
        // revisor no tiene la operación de Procuraduría (104)
        var revisor = await _servidor.Cliente("revisor");
        Assert.Equal(HttpStatusCode.Unauthorized, (await revisor.PostAsJsonAsync("api/Procesos/IniciarProceso/Procuraduria", new object[0])).StatusCode);
    }
}
