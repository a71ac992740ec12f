/*
 * Holds the result of one DNP lookup for a person identified by document type and number, built
 * through a single static factory. The caller supplies all values from the lookup, and
 * ExisteAfiliado decides whether they are kept. A value of 1 keeps names, FichaSisben, the
 * department and municipality code and name, EstadoRegistro, the group and the survey and update
 * dates. Any other value keeps only the identification, error details, query date and SoporteId.
 */
using System;

namespace Servicios.zalvaZo.Models;

/// <summary>
/// Inherits TipoIdentificacion and NumeroIdentificacion from SolicitudCertificadoBase, and both
/// factory branches assign them.
/// </summary>
public class AfiliadoDNP : GestionCertificados.Models.SolicitudCertificadoBase
{
    /// <summary>
    /// Nullable branch selector for the factory: only 1 keeps the detail fields, while null, 0 or
    /// anything else leaves them null.
    /// </summary>
    public int? ExisteAfiliado { get; set; }
    public string? PrimerApellido { get; set; }
    public string? SegundoApellido { get; set; }
    public string? PrimerNombre { get; set; }
    public string? SegundoNombre { get; set; }
    public string? FichaSisben { get; set; }
    public string? DepartamentoCodigo { get; set; }
    public string? DepartamentoNombre { get; set; }
    public string? MunicipioNombre { get; set; }
    public string? MunicipioCodigo { get; set; }
    public string? EstadoRegistro { get; set; }
    public string? GrupoCodigo { get; set; }
    public string? GrupoDescripcion { get; set; }
    public DateTime? FechaEncuestaVigente { get; set; }
    public DateTime? FechaUltimaActualizacionCiudadano { get; set; }
    public DateTime? FechaUltimaActualizacionRegistrosAdministrativos { get; set; }
    /// <summary>
    /// Always assigned by the factory from idMensajeError, in both the found and the not-found
    /// shape.
    /// </summary>
    public int ErrorCodigo { get; set; }
    public string? ErrorMensaje { get; set; }
    public DateTime? FechaConsulta { get; set; }
    /// <summary>
    /// Support reference kept in both branches, unlike the detail fields.
    /// </summary>
    public string? SoporteId { get; set; }
    /// <summary>
    /// Assigned only in the found branch and null otherwise, whatever value was passed.
    /// </summary>
    public int? PorcentajeSimilitudFonetica { get; set; }
    /// <summary>
    /// Not assigned by CrearAfiliadoDNP, so factory-built instances start at 0.
    /// </summary>
    public int Consultado { get; set; }

    /// <summary>
    /// Unlike the BDUA factory, the first two parameters are non-nullable strings. The municipality
    /// parameters come code first and then name, the reverse of the property order, so positional
    /// callers must match the parameter list. Both branches create a new object, so the result is
    /// never null.
    /// </summary>
    public static AfiliadoDNP? CrearAfiliadoDNP(string tipoIdentificacion, string numeroIdentificacion, int? existeAfiliado, string? primerApellido, string? segundoApellido, string? primerNombre, string? segundoNombre, 
        string? fichaSisben, string? departamentoCodigo, string? departamentoNombre, string? municipioCodigo, string? municipioNombre, string? estadoRegistro, string? grupoCodigo, string? grupoDescripcion, 
        DateTime? fechaEncuestaVigente, DateTime? fechaUltimaActualizacionCiudadano, DateTime? fechaUltimaActualizacionRegistrosAdministrativos, int idMensajeError, string? mensajeError, DateTime? fechaConsulta, string? soporteId, int? porcentajeSimilitudFonetica)
    {
        // A null existeAfiliado is lifted and compares unequal to 1, so it takes the else branch
        // along with 0.
        if(existeAfiliado == 1)
        {
            return new AfiliadoDNP(){ 
                    TipoIdentificacion = tipoIdentificacion,
                    NumeroIdentificacion = numeroIdentificacion,
                    ExisteAfiliado = existeAfiliado,
                    PrimerApellido = primerApellido,
                    SegundoApellido = segundoApellido,
                    PrimerNombre = primerNombre,
                    SegundoNombre = segundoNombre,
                    FichaSisben = fichaSisben,
                    DepartamentoCodigo = departamentoCodigo,
                    DepartamentoNombre = departamentoNombre,
                    MunicipioNombre = municipioNombre,
                    MunicipioCodigo = municipioCodigo,
                    EstadoRegistro = estadoRegistro,
                    GrupoCodigo = grupoCodigo,
                    GrupoDescripcion = grupoDescripcion,
                    FechaEncuestaVigente = fechaEncuestaVigente,
                    FechaUltimaActualizacionCiudadano = fechaUltimaActualizacionCiudadano,
                    FechaUltimaActualizacionRegistrosAdministrativos = fechaUltimaActualizacionRegistrosAdministrativos,
                    ErrorCodigo = idMensajeError,
                    ErrorMensaje = mensajeError,
                    FechaConsulta = fechaConsulta,
                    SoporteId = soporteId,
                    PorcentajeSimilitudFonetica = porcentajeSimilitudFonetica
                
            };

        }
        else
        {
            // Reduced shape for a person who was not found: every personal and location field, and
            // PorcentajeSimilitudFonetica, keep their defaults even if values were supplied.
            return new AfiliadoDNP(){ 
                    TipoIdentificacion = tipoIdentificacion,
                    NumeroIdentificacion = numeroIdentificacion,
                    ExisteAfiliado = existeAfiliado,
                    ErrorCodigo = idMensajeError,
                    ErrorMensaje = mensajeError,
                    FechaConsulta = fechaConsulta,
                    SoporteId = soporteId
                
            };
        }

    }
}
