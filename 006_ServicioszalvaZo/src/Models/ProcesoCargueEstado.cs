namespace Servicios.zalvaZo.Models
{
    /// <summary>
    /// Valores permitidos en el estado del proceso
    /// </summary>
    public enum ProcesoCargueEstado
    {
        /// <summary>
        /// Estado inválido
        /// </summary>
        Unknown,

        /// <summary>
        /// En espera de inicio
        /// </summary>
        Esperando,

        /// <summary>
        /// Cargando archivo
        /// </summary>
        Cargando,

        /// <summary>
        /// Cargando con error
        /// </summary>
        CargandoError,

        /// <summary>
        /// Archivo cargado
        /// </summary>
        Cargado,

        /// <summary>
        /// Convirtiendo a otro formato
        /// </summary>
        Convirtiendo,

        /// <summary>
        /// En proceso
        /// </summary>
        Procesando,

        /// <summary>
        /// Proceso terminado
        /// </summary>
        Terminado,

        /// <summary>
        /// Proceso ternimado con error
        /// </summary>
        TerminadoError,

        /// <summary>
        /// El formato del archivo es inválido
        /// </summary>
        FormatoInvalido,

        /// <summary>
        /// Cargado con error
        /// </summary>
        CargadoError
    }
}
