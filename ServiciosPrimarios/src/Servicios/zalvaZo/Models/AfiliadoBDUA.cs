/*
 * Holds the result of one BDUA lookup for a person identified by document type and number, built
 * through a single static factory. The caller passes every value already read from the lookup, and
 * the factory decides how many of them to keep. When the person is found, names, location,
 * affiliation status and contract dates are copied in. Otherwise only the identification, error
 * details, query date and support reference are kept.
 */
using System;

namespace Servicios.zalvaZo.Models;

/// <summary>
/// Inherits TipoIdentificacion and NumeroIdentificacion from SolicitudCertificadoBase, and the
/// factory fills both in either branch, so every instance it returns carries the identification
/// that was queried.
/// </summary>
public class AfiliadoBDUA : GestionCertificados.Models.SolicitudCertificadoBase
{
    /// <summary>
    /// Nullable flag that selects the factory branch: only the value 1 leads to a fully populated
    /// instance, while 0, any other number or null leave the personal fields null.
    /// </summary>
    public int? ExisteAfiliado { get; set; }
    public string? PrimerApellido { get; set; }
    public string? SegundoApellido { get; set; }
    public string? PrimerNombre { get; set; }
    public string? SegundoNombre { get; set; }
    public DateTime? FechaNacimiento { get; set; }
    public string? DepartamentoNombre { get; set; }
    public string? MunicipioNombre { get; set; }
    public string? EstadoAfiliacion { get; set; }
    public string? EntidadAfiliacion { get; set; }
    public string? RegimenAfiliacion { get; set; }
    public DateTime? FechaInicioContratacion { get; set; }
    public DateTime? FechaFinContratacion { get; set; }
    public DateTime? FechaAfiliacionEfectiva { get; set; }
    public DateTime? FechaFinalizacionAfiliacion { get; set; }
    public string? TipoAfiliado { get; set; }
    /// <summary>
    /// Non-nullable, and the factory always assigns idMensajeError, so it is present even for a
    /// person who was not found.
    /// </summary>
    public int ErrorCodigo { get; set; }
    public string? ErrorMensaje { get; set; }
    public DateTime? FechaConsulta { get; set; }
    public string? SoporteGuid { get; set; }
    /// <summary>
    /// Set only in the found branch; for a person who was not found it stays null even if a
    /// percentage was passed.
    /// </summary>
    public int? PorcentajeSimilitudFonetica { get; set; }
    /// <summary>
    /// Neither branch of CrearAfiliadoBDUA assigns it, so an instance from the factory keeps the
    /// int default of 0 until other code sets it.
    /// </summary>
    public int Consultado { get; set; }

    /// <summary>
    /// Maps arguments to properties by position, and many neighbouring parameters share the same
    /// type (string? or DateTime?), so passing two of them in the wrong order still compiles and
    /// fills the wrong fields. Both branches build a new object, so the nullable return is never
    /// null here.
    /// </summary>
    public static AfiliadoBDUA? CrearAfiliadoBDUA(string? tipoIdentificacionConsultado, string? numeroIdentificacionConsultado, int? existeAfiliado, string? primerApellidoConsultado, 
        string? segundoApellidoConsultado, string? primerNombreConsultado, string? segundoNombreConsultado, DateTime? fechaNacimientoConsultado,
        string? departamentoConsultado, string? municipioConsultado, string? estadoAfiliacionConsultado, string? entidadAfiliacionConsultado,
        string? regimenAfiliacionConsultado, DateTime? fechaInicioContratacionConsultado, DateTime? fechaFinContratacionConsultado, DateTime? fechaAfiliacionEfectivaConsultado,
        DateTime? fechaFinalizacionAfiliacionConsultado, string? tipoAfiliadoConsultado, int idMensajeError, string? mensajeError, DateTime? fechaConsulta, string? soporteGuid, int? porcentajeSimilitudFonetica)
    {
        // A lifted comparison on int?, so null compares unequal to 1. For example, existeAfiliado
        // = null or 0 goes to the else branch, and PrimerNombre, FechaNacimiento and the other
        // detail fields are dropped even when values were passed.
        if(existeAfiliado == 1)
        {
             return new AfiliadoBDUA(){
                    TipoIdentificacion = tipoIdentificacionConsultado,
                    NumeroIdentificacion = numeroIdentificacionConsultado,
                    ExisteAfiliado = existeAfiliado,
                    PrimerApellido = primerApellidoConsultado,
                    SegundoApellido = segundoApellidoConsultado,
                    PrimerNombre = primerNombreConsultado,
                    SegundoNombre = segundoNombreConsultado,
                    FechaNacimiento = fechaNacimientoConsultado,
                    DepartamentoNombre = departamentoConsultado,
                    MunicipioNombre = municipioConsultado,
                    EstadoAfiliacion = estadoAfiliacionConsultado,
                    EntidadAfiliacion = entidadAfiliacionConsultado,
                    RegimenAfiliacion = regimenAfiliacionConsultado,
                    FechaInicioContratacion = fechaInicioContratacionConsultado,
                    FechaFinContratacion = fechaFinContratacionConsultado,
                    FechaAfiliacionEfectiva = fechaAfiliacionEfectivaConsultado,
                    FechaFinalizacionAfiliacion = fechaFinalizacionAfiliacionConsultado,
                    TipoAfiliado = tipoAfiliadoConsultado,
                    ErrorCodigo = idMensajeError,
                    ErrorMensaje = mensajeError,
                    FechaConsulta = fechaConsulta,
                    SoporteGuid = soporteGuid,
                    PorcentajeSimilitudFonetica = porcentajeSimilitudFonetica
             };
        }
        else 
        {
            // The reduced shape for a person who was not found: identification, the ExisteAfiliado
            // value as received, the error code and message, the query date and SoporteGuid. Every
            // other property keeps its default.
            return new AfiliadoBDUA(){
                    TipoIdentificacion = tipoIdentificacionConsultado,
                    NumeroIdentificacion = numeroIdentificacionConsultado,
                    ExisteAfiliado = existeAfiliado,
                    ErrorCodigo = idMensajeError,
                    ErrorMensaje = mensajeError,
                    FechaConsulta = fechaConsulta,
                    SoporteGuid = soporteGuid
             };
        }
        
    }
}
