namespace Servicios.zalvaZo.Models
{
    /// <summary>
    /// Job-level state with fewer values than ProcesoCargueEstado; Unknown is the default zero
    /// value.
    /// </summary>
    public enum ProcesoEstado
    {
        /// <summary>
        /// El valor del estado es desconocido; error
        /// </summary>
        Unknown,

        /// <summary>
        /// el proceso está en progreso
        /// </summary>
        EnProceso,

        /// <summary>
        /// El proceso ha terminado sin error
        /// </summary>
        Terminado,

        /// <summary>
        /// El proceso ha terminado con error
        /// </summary>
        Error,

        /// <summary>
        /// El proceso ha terminado con registros en error
        /// </summary>
        TerminadoConError
    }
}
