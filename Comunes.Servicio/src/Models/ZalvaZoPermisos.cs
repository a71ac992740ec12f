namespace ZalvaZo.Comunes.Models;

/// <summary>
/// Módulos del sistema; el valor es el MOD_ID de la base de seguridad (roles M&lt;id&gt; del token).
/// </summary>
public enum ZalvaZoModule
{
    Certificados = 1,
    Resultados = 2,
}

/// <summary>
/// Operaciones del sistema; el valor es el OPE_ID de la base de seguridad (roles O&lt;id&gt; del token).
/// </summary>
public enum ZalvaZoOperation
{
    ConsultaBasicaCargueMasivo = 101,
    AfiliacionCargueMasivo = 102,
    AfiliacionMigracionCargueMasivo = 103,
    ProcuraduriaCargueMasivo = 104,
    ContraloriaCargueMasivo = 105,
    DatacreditoCargueMasivo = 106,
    SisbenCargueMasivo = 107,
    ConsultarProcesosUsuarios = 108,
    ConsultarProcesosTodosUsuarios = 109,
}
