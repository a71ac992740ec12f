/*
 * Holds one BDEX check's result: detail text, status code, HTML and an ADRES lock flag.
 */
namespace ServiciosPrimarios.Models
{
    public class ResultadoValidacionBDEX
    {
        public string htmlConsulta { get; set; }
        public string respuestaDetalladaValidacion { get; set; }
        public int estadoValidacion { get; set; }
        public bool bloquearParametrosAdres { get; set; }
    }
}
