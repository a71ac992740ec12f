using System.Collections.Concurrent;
using System.Text.Json;

namespace Servicios.zalvaZo.Models.Servicios
{
    /// <summary>
    /// Procesos iniciados en este servicio, en memoria mientras corre: cada uno con las filas que
    /// recibió, que son sus resultados.
    /// </summary>
    public class ProcesosStore
    {
        private readonly ConcurrentDictionary<string, (ProcesoListaInfo Proceso, List<JsonElement> Filas)> _procesos = new();

        public IEnumerable<ProcesoListaInfo> Procesos => _procesos.Values.Select(x => x.Proceso);

        public void Agregar(ProcesoListaInfo proceso, List<JsonElement> filas) => _procesos[proceso.Guid] = (proceso, filas);

        public ProcesoListaInfo? Buscar(string guid, out List<JsonElement>? filas)
        {
            var encontrado = _procesos.TryGetValue(guid ?? "", out var item);
            filas = item.Filas;
            return encontrado ? item.Proceso : null;
        }
    }
}
