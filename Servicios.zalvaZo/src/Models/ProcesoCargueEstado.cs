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
        CargadoError,

        /// <summary>
        /// El archivo es inválido
        /// </summary>
        ArchivoInvalido,

        /// <summary>
        /// Archivo en cargue
        /// </summary>
        Cargue,

        /// <summary>
        /// Cargue con error
        /// </summary>
        CargueConError,

        /// <summary>
        /// Archivo validado
        /// </summary>
        Validado,

        /// <summary>
        /// Validado sin errores
        /// </summary>
        ValidadoCorrecto,

        /// <summary>
        /// Validado con errores
        /// </summary>
        ValidadoConError,

        /// <summary>
        /// Enviado a proceso
        /// </summary>
        EnProceso,

        /// <summary>
        /// En ola, pendiente de proceso
        /// </summary>
        EnOlaPendiente,

        /// <summary>
        /// En ola, procesando
        /// </summary>
        EnOlaProcesando,

        /// <summary>
        /// Procesado con errores
        /// </summary>
        ProcesadoConErrores,

        /// <summary>
        /// Lista de respuesta generada
        /// </summary>
        RespuestaListaGenerada,

        /// <summary>
        /// Error al generar la lista de respuesta
        /// </summary>
        ErrorRespuestaListaGenerada,

        /// <summary>
        /// Respuesta descargada
        /// </summary>
        RespuestaDescargada,

        /// <summary>
        /// Pendiente de eliminar
        /// </summary>
        PorEliminar
    }
}
