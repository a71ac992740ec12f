/*
 * Runs ServiciosCompensacion and ValidarDocumento against the consulta compensation tables in the
 * test database. Numero yields a random ten-digit document number, so each test writes its own
 * affiliate. Afiliado builds an affiliate with a given last period, consultation time and history,
 * and Leer reads back the stored last period and the history in insertion order. The tests pin how
 * period strings become first-of-month dates, that an update replaces the history, and that the
 * cache check honours the window in par_Parametro and reports an unreachable database as error
 * 100.
 */
using System.Data;
using System.Data.SqlClient;
using EVDANO.CLib.Data;
using Servicios.zalvaZo.Models;
using ServiciosPrimarios.Models.ServicioCompensacionBDUA;
using ServiciosPrimarios.Models.ZalvazoValidaciones;

namespace ZalvaZo.Tests.ServiciosPrimarios;

/// <summary>
/// La caché de compensación (consulta.cai_*, consulta.cpc_*) y la validación de documentos de 008.
/// </summary>
public class CompensacionTests
{
    /// <summary>
    /// NextInt64 excludes its upper bound, so the number always has ten digits.
    /// </summary>
    internal static string Numero() => Random.Shared.NextInt64(1_000_000_000, 9_999_999_999).ToString();

    private static AfiliadoCompensacion Afiliado(string numero, string periodo, DateTime fechaConsulta, params string[] periodos) => new(0, "")
    {
        TipoIdentificacion = "CC", NumeroIdentificacion = numero, ExisteAfiliado = true, PrimerNombre = "ANA",
        UltimoPeriodoCompensado = periodo, FechaConsulta = fechaConsulta.ToString("yyyy-MM-dd HH:mm:ss"),
        HistorialCompensaciones = periodos.Select(p => new HistorialCompensacion { EPSEOC = "EPS001", PeriodoCompensado = p, DiasCompensados = 30 }).ToList()
    };

    private static (object Ultimo, object[] Historial) Leer(string numero)
    {
        DataRow fila = ServiciosCompensacion.ConsultarAfiliadoCompensacion("CC", numero, null, BaseDatos.Cadena).Rows[0];
        using var conexion = BaseDatos.Conexion();
        // Ordered by cpc_Id, so the history comes back in the order it was inserted.
        var historial = CSql.Select(conexion, "SELECT cpc_PeriodoCompensado FROM consulta.cpc_CompensacionPeriodosCompensados WHERE cai_Id = @id ORDER BY cpc_Id",
            new SqlParameter("id", fila["cai_Id"]));
        return (fila["cai_UltimoPeriodoCompensado"], historial.AsEnumerable().Select(h => h[0]).ToArray());
    }

    [Fact]
    public void Inserta_lee_y_actualiza_la_compensacion_y_su_historial_leyendo_los_periodos()
    {
        string numero = Numero();
        // "2025-09", "01/2025" and "2025-02" become the first day of their month. "13/2025" has
        // month 13 and "2025/03" puts the year before a slash. Both are stored as NULL rather than
        // failing the insert.
        var afiliado = Afiliado(numero, "2025-09", DateTime.Now, "01/2025", "2025-02", "13/2025", "2025/03");

        Assert.Equal(0, ServiciosCompensacion.InsertarAfiliadoCompensacion(afiliado, BaseDatos.Cadena).ErrorCodigo);
        var (ultimo, historial) = Leer(numero);
        Assert.Equal(new DateTime(2025, 9, 1), ultimo);
        Assert.Equal([new DateTime(2025, 1, 1), new DateTime(2025, 2, 1), DBNull.Value, DBNull.Value], historial);

        afiliado.UltimoPeriodoCompensado = "10/2025";
        // The update replaces the whole history, so only this one period remains afterwards.
        afiliado.HistorialCompensaciones = [new HistorialCompensacion { PeriodoCompensado = "10/2025" }];
        // Success is shown by an empty ErrorMensaje.
        Assert.Equal("", ServiciosCompensacion.ActualizarAfiliadoCompensacion(afiliado, BaseDatos.Cadena).ErrorMensaje);
        (ultimo, historial) = Leer(numero);
        Assert.Equal(new DateTime(2025, 10, 1), ultimo);
        Assert.Equal([new DateTime(2025, 10, 1)], historial);
    }

    [Fact]
    public void Actualizar_un_afiliado_sin_compensacion_devuelve_400_sin_escribir()
    {
        string numero = Numero();
        // A number that was never inserted returns 400, and no row may be created.
        var resultado = ServiciosCompensacion.ActualizarAfiliadoCompensacion(Afiliado(numero, "2025-09", DateTime.Now), BaseDatos.Cadena);
        Assert.Equal(400, resultado.ErrorCodigo);
        Assert.Empty(ServiciosCompensacion.ConsultarAfiliadoCompensacion("CC", numero, null, BaseDatos.Cadena).Rows);
    }

    [Fact]
    public void La_cache_vale_solo_dentro_de_la_ventana_del_parametro()
    {
        int horas;
        using (var conexion = BaseDatos.Conexion())
        {
            // Reads the configured window in hours instead of assuming a value.
            horas = Convert.ToInt32(CSql.Select(conexion, "SELECT par_Valor FROM dbo.par_Parametro WHERE par_GrupoParametro = 'Consulta' AND par_Parametro = 'TiempoCacheAfiliacionBDUA'").Rows[0][0]);
        }
        var ahora = new DateTime(2025, 9, 10, 10, 0, 0);
        // The minimum is now minus the window. For example, a 24-hour window at 10:00 gives 10:00
        // of the previous day.
        Assert.Equal(ahora.AddHours(-horas), ServiciosCompensacion.ConsultarHoraMinimaCache(ahora, BaseDatos.Cadena));

        string numero = Numero();
        // The stored consultation time sits one hour inside the window, so the cache is valid at
        // this moment.
        ServiciosCompensacion.InsertarAfiliadoCompensacion(Afiliado(numero, "2025-09", ahora.AddHours(1 - horas)), BaseDatos.Cadena);
        var error = MensajeError.ValidarTipoError("", false);
        Assert.True(ValidarDocumento.ValidarCache("CC", numero, ahora, BaseDatos.Cadena, ValidarDocumento.TipoConsulta.Compensacion, ref error));
        // Two hours later the stored time is one hour before the cutoff, so the cache is stale.
        Assert.False(ValidarDocumento.ValidarCache("CC", numero, ahora.AddHours(2), BaseDatos.Cadena, ValidarDocumento.TipoConsulta.Compensacion, ref error));
        // An unknown number is a plain miss and leaves error code 0.
        Assert.False(ValidarDocumento.ValidarCache("CC", Numero(), ahora, BaseDatos.Cadena, ValidarDocumento.TipoConsulta.Compensacion, ref error));
        Assert.Equal(0, error.ErrorCodigo);

        // An unreachable server with a short connect timeout makes ValidarCache return false and
        // set error 100 through the ref argument.
        Assert.False(ValidarDocumento.ValidarCache("CC", numero, ahora, "Server=127.0.0.1,9;Connect Timeout=2", ValidarDocumento.TipoConsulta.Compensacion, ref error));
        Assert.Equal(100, error.ErrorCodigo);
    }

    [Theory]
    [InlineData("cc", "1", 0, "")]
    [InlineData("XX", "1", 15, "no existe")]
    [InlineData("", "1", 6, "<Tipo de documento>")]
    [InlineData("XX", "", 6, "<Número de documento>")]
    public void Valida_tipo_y_numero_de_documento(string tipo, string numero, int codigo, string texto)
    {
        var resultado = ValidarDocumento.ValidarTipoDocumento(tipo, numero);
        Assert.Equal(codigo, resultado.ErrorCodigo);
        Assert.Contains(texto, resultado.ErrorMensaje);
    }
}
