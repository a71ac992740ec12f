/*
 * Holds the result of a lookup of a person by identification type and number, with RUI and Sisben
 * IV details plus an error code, message, query date and support id. The static factory is the
 * shown way to build one. It fills every detail field only when the lookup reports the person as
 * found, and otherwise keeps just the identification, error, date and support fields.
 */
using GestionCertificados.Models;
using ZalvaZo.Comunes;
using System;
using System.Text.Json.Serialization;

namespace Servicios.zalvaZo.Models
{
    /// <summary>
    /// The identification type and number assigned in the factory come from
    /// SolicitudCertificadoBase.
    /// </summary>
    public class AfiliadoRUI : SolicitudCertificadoBase
    {
        /// <summary>
        /// Only the value 1 counts as found. Null, 0 or any other number gives the reduced object.
        /// </summary>
        public int? ExisteAfiliado { get; set; }
        public string NombreCompleto { get; set; }
        public string Edad { get; set; }
        public string Genero { get; set; }
        public string CiudadRUINombre { get; set; }
        public string CiudadRUICodigo { get; set; }
        public string DepartamentoRUINombre { get; set; }
        public string DepartamentoRUICodigo { get; set; }
        public string ClasificacionRUI { get; set; }
        public string DescripcionClasificacionRUI { get; set; }
        public string Fuente { get; set; }
        public string Nacionalidad { get; set; }
        public string GrupoSisbenIV { get; set; }
        public string DescripcionGrupoSisbenIV { get; set; }
        public string MunicipioSisbenNombre { get; set; }
        public string MunicipioSisbenCodigo { get; set; }
        public string DepartamentoSisbenNombre { get; set; }
        public string DepartamentoSisbenCodigo { get; set; }
        public string VigenciaSisben { get; set; }
        /// <summary>
        /// This is a non-nullable int, so it reads 0 unless set. The factory always sets it from
        /// idMensajeError in both branches.
        /// </summary>
        public int ErrorCodigo { get; set; }
        public string ErrorMensaje { get; set; }
        public DateTime? FechaConsulta { get; set; }

        public string SoporteId { get; set; }

        /// <summary>
        /// The parameter order differs from the property order: city and department names come
        /// before their codes, for both RUI and Sisben. Most parameters are strings, so a caller
        /// who swaps two of them still compiles and stores values in the wrong properties.
        /// </summary>
        public static AfiliadoRUI CrearAfiliadoRUI(string tipoIdentificacion, string numeroIdentificacion, int? existeAfiliado, string nombreCompleto, string edad, string genero, string ciudadNombre, string departamentoNombre, string ciudadCodigo, string departamentoCodigo, string clasificacionRUI, string descripcionClasificacionRUI, string fuente, string nacionalidad, string grupoSisbenIV, string descripcionGrupoSisbenIV, string municipioSisbenNombre, string departamentoSisbenNombre, string municipioSisbenCodigo, string departamentoSisbenCodigo, string vigenciaSisben, int idMensajeError, string mensajeError, DateTime? fechaConsulta, string soporteId)
        {
            // A nullable int compared with 1 is false when it holds null. So existeAfiliado null
            // takes the else branch, the same as 0 or 2.
            if (existeAfiliado == 1)
            {
                return new AfiliadoRUI
                {
                    TipoIdentificacion = tipoIdentificacion,
                    NumeroIdentificacion = numeroIdentificacion,
                    ExisteAfiliado = existeAfiliado,
                    NombreCompleto = nombreCompleto,
                    Edad = edad,
                    Genero = genero,
                    CiudadRUINombre = ciudadNombre,
                    DepartamentoRUINombre = departamentoNombre,
                    CiudadRUICodigo = ciudadCodigo,
                    DepartamentoRUICodigo = departamentoCodigo,
                    ClasificacionRUI = clasificacionRUI,
                    DescripcionClasificacionRUI = descripcionClasificacionRUI,
                    Fuente = fuente,
                    Nacionalidad = nacionalidad,
                    GrupoSisbenIV = grupoSisbenIV,
                    DescripcionGrupoSisbenIV = descripcionGrupoSisbenIV,
                    MunicipioSisbenNombre = municipioSisbenNombre,
                    DepartamentoSisbenNombre = departamentoSisbenNombre,
                    MunicipioSisbenCodigo = municipioSisbenCodigo,
                    DepartamentoSisbenCodigo = departamentoSisbenCodigo,
                    VigenciaSisben = vigenciaSisben,
                    ErrorCodigo = idMensajeError,
                    ErrorMensaje = mensajeError,
                    FechaConsulta = fechaConsulta,
                    SoporteId = soporteId
                };
            }
            else
            {
                // Every detail argument, such as nombreCompleto or grupoSisbenIV, is dropped here
                // even if the caller passed values. Those properties stay null.
                return new AfiliadoRUI
                {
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
}
