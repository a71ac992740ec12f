namespace Servicios.zalvaZo.Models
{
    /// <summary>
    /// Contract for objects that report a running job's progress and error state. ErrorCodigo is a
    /// plain int here, unlike the nullable one in ProcesoListaInfo, so no error has to be
    /// represented by a chosen value.
    /// </summary>
    public interface IConsultarProgreso
    {
        /// <summary>
        /// Código de error en caso de que exista error en la ejecución del proceso.
        /// </summary>
        int ErrorCodigo { get; set; }

        /// <summary>
        /// Mensaje de error en caso de que exista error en la ejecución del proceso.
        /// </summary>
        string ErrorMensaje { get; set; }

        /// <summary>
        /// Porcentaje de avance del proceso en ejecución.
        /// </summary>
        int PorcentajeProgreso { get; set; }
    }
}
