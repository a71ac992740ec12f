/*
 * Holds one person's compensation lookup result: identity, names, last compensated period, EPSEOC
 * and affiliation type, plus error details, query date, support references and a history list.
 */
using ServiciosPrimarios.Models;
using System.Collections.Generic;

namespace ServiciosPrimarios.Models.ServicioCompensacionBDUA
{
    public class AfiliadoCompensacion
    {
        /// <summary>
        /// The only constructor takes the error pair, so every instance starts with ErrorCodigo and
        /// ErrorMensaje set and the rest is filled in afterwards.
        /// </summary>
        public AfiliadoCompensacion(int errorCodigo, string errorMensaje)
        {
            this.ErrorCodigo = errorCodigo;
            this.ErrorMensaje = errorMensaje;
        }


		public string TipoIdentificacion { get; set; }
        public string NumeroIdentificacion { get; set; }
        public string PrimerApellido { get; set; }
        public string SegundoApellido { get; set; }
        public string PrimerNombre { get; set; }
        public string SegundoNombre { get; set; }
        public string UltimoPeriodoCompensado { get; set; }
        public string EPSEOC { get; set; }
        public string TipoAfiliacion { get; set; }
        public int ErrorCodigo { get; set; }
        public string ErrorMensaje { get; set; }
        public string FechaConsulta { get; set; }
        public int? SoporteId { get; set; }
        /// <summary>
        /// Starts as an empty list, so code can add history entries without creating the list
        /// first.
        /// </summary>
        public List<HistorialCompensacion> HistorialCompensaciones { get; set; } = new List<HistorialCompensacion>();
        public bool ExisteAfiliado { get; set; }
        public string SoporteGuid { get; set; }
    }
}
