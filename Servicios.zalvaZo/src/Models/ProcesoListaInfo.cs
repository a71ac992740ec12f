/*
 * Serializable row describing one process in a listing: its identifier, process type, certificate
 * type, user, file name, numeric state, progress and any error. It also holds a load date and a
 * text state that defaults to "Desconocido".
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Servicios.zalvaZo.Models
{
    [Serializable]
    public class ProcesoListaInfo : IEquatable<ProcesoListaInfo>
    {
      
        public string Guid { get; set; }
        [Display(Name = "Tipo consulta")]
        public string ProcesoTipo { get; set; }
        public int TipoCertificado { get; set; }
        public string Usuario { get; set; }
        [Display(Name = "Nombre del archivo")]
        public string NombreArchivo { get; set; }
        public int ProcesoEstado { get; set; }
        public int Progreso { get; set; }
        public int? ErrorCodigo { get; set; }
        public string ErrorMensaje { get; set; }
       

        /// <summary>
        /// The default is UTC shifted back a fixed five hours, with no daylight adjustment, taken
        /// when the object is built.
        /// </summary>
        [Display(Name = "Fecha de cargue")]
        public DateTime FechaCargue { get; set; } = DateTime.UtcNow.AddHours(-5);
        public string Estado { get; set; } = "Desconocido";

        /// <summary>
        /// Only Guid, Progreso, Estado and ErrorCodigo are compared, so rows that differ only in
        /// file name, user or numeric ProcesoEstado count as equal.
        /// </summary>
        public bool Equals(ProcesoListaInfo other)
        {
            if (other == null)
            {
                return false;
            }
            return this.Guid == other.Guid && this.Progreso == other.Progreso && this.Estado == other.Estado && this.ErrorCodigo == other.ErrorCodigo;
        }
    }
}
