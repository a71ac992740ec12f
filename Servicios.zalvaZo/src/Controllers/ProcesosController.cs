using System.Text.Json;
using Comunes.Seguridad.API.Helpers;
using Comunes.Servicio.Controllers;
using ComponentesComunLib.Models;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Servicios.zalvaZo.Models;
using Servicios.zalvaZo.Models.Servicios;
using ZalvaZo.Comunes.Models;
using ZalvaZo.Seguridad.API.Models;

namespace Servicios.zalvaZo.Controllers
{
    /// <summary>
    /// Procesos de cargue masivo del usuario del token: tipos de consulta, inicio, lista y resultados.
    /// Las consultas a los registros no están en este servicio: un proceso guarda las filas recibidas.
    /// </summary>
    [Authorize]
    public class ProcesosController : NEControllerBase
    {
        private readonly IConfiguration _configuration;
        private readonly ProcesosStore _procesos;
        private readonly ILogger<ProcesosController> _logger;

        public ProcesosController(IConfiguration configuration, ProcesosStore procesos, ILogger<ProcesosController> logger)
        {
            _configuration = configuration;
            _procesos = procesos;
            _logger = logger;
        }

        /// <summary>
        /// Tipos de archivo de "ProcesoTipos" con los tipos de consulta que el usuario puede cargar.
        /// </summary>
        [HttpGet]
        public List<ComboInfoOperation> GetProcesoTipos()
        {
            var tipos = _configuration.GetSection("ProcesoTipos").Get<List<ComboInfoOperation>>() ?? [];
            foreach (var tipo in tipos)
            {
                tipo.ProcesoTipoInfos = tipo.ProcesoTipoInfos.Where(x => Permite((TipoServicioConsulta)x.Id)).ToList();
            }
            return tipos.Where(x => Permite((TipoServicioConsulta)x.Id) && x.ProcesoTipoInfos.Count > 0).ToList();
        }

        [HttpGet]
        [PermiteOperaciones(ZalvaZoOperation.ConsultarProcesosUsuarios, ZalvaZoOperation.ConsultarProcesosTodosUsuarios)]
        public IEnumerable<ProcesoListaInfo> GetProcesoLista() => ProcesosVisibles().OrderByDescending(x => x.FechaCargue);

        [HttpGet]
        [PermiteOperaciones(ZalvaZoOperation.ConsultarProcesosUsuarios, ZalvaZoOperation.ConsultarProcesosTodosUsuarios)]
        public LoadResult GetDxProcesoLista(DataSourceLoadOptions loadOptions) => DataSourceLoader.Load(ProcesosVisibles(), loadOptions);

        /// <summary>
        /// Inicia el proceso de las filas recibidas para el tipo de consulta de la ruta
        /// (ZalvaZoServices:{TipoServicioConsulta} en el sitio web, p. ej. "Procesos/IniciarProceso/Registraduria").
        /// </summary>
        [HttpPost("{tipoConsulta}")]
        public ActionResult<ProcessResult> IniciarProceso(TipoServicioConsulta tipoConsulta, bool guardarSoporte, int tipoCertificado, string nombreArchivo, [FromBody] List<JsonElement> filas)
        {
            if (!Permite(tipoConsulta))
            {
                _logger.LogWarning("IniciarProceso {tipo} no autorizado para {user}", tipoConsulta, User.Identity?.Name);
                return Unauthorized();
            }
            var proceso = new ProcesoListaInfo
            {
                Guid = Guid.NewGuid().ToString(),
                Usuario = User.Identity?.Name,
                ProcesoTipo = tipoConsulta.ToString(),
                TipoCertificado = tipoCertificado,
                NombreArchivo = nombreArchivo,
                // Nada más que ejecutar aquí: el proceso queda terminado con sus filas como resultado
                ProcesoEstado = (int)ProcesoEstado.Terminado,
                Progreso = 100,
                ErrorCodigo = 0,
                Estado = "Terminado"
            };
            _procesos.Agregar(proceso, filas);
            _logger.LogInformation("Proceso {guid} {tipo} de {user}: archivo {archivo} con {count} registros; guardarSoporte={guardarSoporte}",
                proceso.Guid, tipoConsulta, proceso.Usuario, nombreArchivo, filas.Count, guardarSoporte);
            return new ProcessResult { ErrorCodigo = 0, ProcesoId = proceso.Guid };
        }

        /// <summary>
        /// Las filas del proceso, en JSON.
        /// </summary>
        [HttpGet]
        [PermiteModulos(ZalvaZoModule.Certificados, ZalvaZoModule.Resultados)]
        public ActionResult<List<JsonElement>> GetProcesoResultados(string procesoId)
        {
            var proceso = _procesos.Buscar(procesoId, out var filas);
            return proceso != null && Visible(proceso) ? filas! : NotFound();
        }

        private IEnumerable<ProcesoListaInfo> ProcesosVisibles() => _procesos.Procesos.Where(Visible);

        /// <summary>
        /// Cada usuario ve sus procesos; con ConsultarProcesosTodosUsuarios, los de todos.
        /// </summary>
        private bool Visible(ProcesoListaInfo proceso) =>
            proceso.Usuario == User.Identity?.Name
            || VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(User.Claims, ZalvaZoOperation.ConsultarProcesosTodosUsuarios);

        /// <summary>
        /// La operación que autoriza cada tipo de consulta, como la verifica el sitio web al cargar.
        /// </summary>
        private bool Permite(TipoServicioConsulta tipo)
        {
            ZalvaZoOperation? operacion = tipo switch
            {
                TipoServicioConsulta.Registraduria => ZalvaZoOperation.ConsultaBasicaCargueMasivo,
                TipoServicioConsulta.AfiliacionXml or TipoServicioConsulta.AfiliacionNacional => ZalvaZoOperation.AfiliacionCargueMasivo,
                TipoServicioConsulta.Migracion => ZalvaZoOperation.AfiliacionMigracionCargueMasivo,
                TipoServicioConsulta.Procuraduria => ZalvaZoOperation.ProcuraduriaCargueMasivo,
                TipoServicioConsulta.Contraloria => ZalvaZoOperation.ContraloriaCargueMasivo,
                TipoServicioConsulta.Bdex => ZalvaZoOperation.DatacreditoCargueMasivo,
                TipoServicioConsulta.Dnp => ZalvaZoOperation.SisbenCargueMasivo,
                _ => null
            };
            return operacion != null && VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(User.Claims, operacion.Value);
        }
    }
}
