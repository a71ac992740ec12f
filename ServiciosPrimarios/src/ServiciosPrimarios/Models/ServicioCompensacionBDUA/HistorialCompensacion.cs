namespace ServiciosPrimarios.Models.ServicioCompensacionBDUA
{
    /// <summary>
    /// Un periodo compensado del afiliado (una fila de consulta.cpc_CompensacionPeriodosCompensados).
    /// PeriodoCompensado llega como texto ("2025-09" o "09/2025").
    /// </summary>
    public class HistorialCompensacion
    {
        public string EPSEOC { get; set; }
        public string PeriodoCompensado { get; set; }
        public int? DiasCompensados { get; set; }
        public string TipoAfiliado { get; set; }
        public string Observacion { get; set; }
    }
}
