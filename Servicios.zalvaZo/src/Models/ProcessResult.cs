/*
 * Result of starting a process: an error code and message, plus internal and external process
 * identifiers.
 */
namespace Servicios.zalvaZo.Models
{
    public class ProcessResult
    {
        public int ErrorCodigo { get; set; }
        public string ErrorMensaje { get; set; }

        public int ProcesoIdInterno { get; set; }

        public string ProcesoId { get; set; }
    }
}
