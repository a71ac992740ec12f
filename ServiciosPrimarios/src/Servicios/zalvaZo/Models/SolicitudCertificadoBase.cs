namespace GestionCertificados.Models
{
    /// <summary>
    /// Documento de la persona consultada, común a los resultados de las consultas.
    /// </summary>
    public class SolicitudCertificadoBase
    {
        public string? TipoIdentificacion { get; set; }
        public string? NumeroIdentificacion { get; set; }
    }
}
