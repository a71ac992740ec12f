using Servicios.zalvaZo.Models;
using ServiciosPrimarios.Models;

namespace ZalvaZo.Tests.ServiciosPrimarios;

/// <summary>
/// La validación BDEX y la caché de la consulta RUI (consulta.rui_RuiAfiliado), sin abrir páginas.
/// </summary>
public class ConsultasTests
{
    [Fact]
    public async Task La_validacion_BDEX_toma_el_error_de_la_consulta_y_deja_abierta_la_afiliacion()
    {
        var resultado = await new ValidacionesMelbevikRC().ValidacionBDEX("XX", "123", "usuarioXml", "Clave*1", BaseDatos.Cadena, null, null);
        Assert.Equal((int)ResultadoValidacionBDUA.estadoValidacionEnum.ErrorValidacion, resultado.estadoValidacion);
        Assert.False(resultado.bloquearParametrosAdres);
        Assert.Equal("El tipo de documento a consultar no existe", resultado.respuestaDetalladaValidacion);
    }

    [Fact]
    public async Task Guarda_un_resultado_RUI_y_lo_lee_de_la_cache_mientras_dura_su_ventana()
    {
        string numero = CompensacionTests.Numero();
        var rui = new ConsultaPaginaRUIPlaywright();
        var noPermitido = await rui.ConsultarAfiliadoRUI("PA", numero, BaseDatos.Cadena, null, null);
        Assert.Equal((100, "El tipo de documento a consultar no es permitido en la página de RUI"), (noPermitido.ErrorCodigo, noPermitido.ErrorMensaje));

        DateTime fecha = DateTime.UtcNow.AddHours(-5);
        rui.GuardarAfiliadoRUI(AfiliadoRUI.CrearAfiliadoRUI("CC", numero, 1, "ANA PEREZ", "34 años", "Femenino", "Medellín", "Antioquia", "05001", "05",
            "A", "Víctima", "RUI", "Colombiana", "B4", "Pobreza moderada", "Medellín", "Antioquia", "05001", "05", "31/12/2026", 0, "", fecha, ""), 0);
        var leido = await rui.ConsultarAfiliadoRUI("CC", numero, BaseDatos.Cadena, null, null);
        Assert.Equal(("ANA PEREZ", "05001", "05", 0), (leido.NombreCompleto, leido.CiudadRUICodigo, leido.DepartamentoRUICodigo, leido.ErrorCodigo));

        Assert.False(rui.ValidarCacheRUI("CC", numero, fecha.AddHours(25), BaseDatos.Cadena));
    }
}
