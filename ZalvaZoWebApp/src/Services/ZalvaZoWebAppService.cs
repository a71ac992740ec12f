/*
 * Drives bulk upload of delimited request files for a web UI. It reads process types and process
 * history from a backend through ISendService, and expands each uploaded temp file into one
 * CargueArchivo per process type. Each file is then parsed by reflection into typed row lists with
 * per-line errors, and accepted rows are posted to a configured service. Callers run
 * ObtenerListaArchivos first, then CargarArchivos, which fills MasivaList and Errores, writes
 * error reports and deletes consumed temp files, then ProcesarListas on the remaining entries.
 * State and progress live on each CargueArchivo and are updated from Parallel.ForEach workers.
 */
using System.Collections;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Claims;
using System.Security.Principal;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Components.Authorization;
using ZalvaZo.Seguridad.API.Services;
using ZalvaZoWebApp.Models;
using GestionCertificados.Models;
using Servicios.zalvaZo.Models;
using Comunes.Seguridad.API.Helpers;
using Comunes.Servicio.Extensions;
using ZalvaZo.Comunes.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Microsoft.AspNetCore.Http;
using ZalvaZoWebApp.Pages;

namespace ZalvaZoWebApp.Services
{
    /// <summary>
    /// Keeps no per-upload state of its own; everything about an upload lives on the CargueArchivo
    /// objects passed in.
    /// </summary>
    public class ZalvaZoWebAppService
    {
        private readonly ILogger<ZalvaZoWebAppService> _logger;
        private readonly IConfiguration _configuration;
        private readonly ISendService _sendService;
        private readonly IHttpContextAccessor _httpContext;
        private readonly IWebHostEnvironment _hostingEnvironment;
        /// <summary>
        /// Created here rather than injected; CargarArchivo reads its PropiedadesObligatorias to
        /// decide which columns must be filled for a certificate type.
        /// </summary>
        private readonly ListasMasivas _listasMasivas;

        public ZalvaZoWebAppService(ILogger<ZalvaZoWebAppService> logger, IConfiguration configuration, ISendService sendService, IHttpContextAccessor httpContext, IWebHostEnvironment hostingEnvironment)
        {
            _logger = logger;
            _configuration = configuration;
            _sendService = sendService;
            _httpContext = httpContext;
            _hostingEnvironment = hostingEnvironment;
            _listasMasivas = new ListasMasivas();
        }

        /// <summary>
        /// Returns null instead of throwing when the backend call fails, so callers must handle a
        /// null list; the error is only logged.
        /// </summary>
        internal List<ComboInfoOperation>? GetProcesoTipos()
        {
            _logger.LogInformation("GetProcesoTipos");
            try
            {
                return _sendService.Send<List<ComboInfoOperation>>(HttpMethod.Get, "Procesos/GetProcesoTipos");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error en GetProcesoTipos");
                return null;
            }
        }

        /// <summary>
        /// Unlike GetProcesoTipos, exceptions from Send reach the caller, and a null response
        /// becomes null rather than an empty query.
        /// </summary>
        public IQueryable<ProcesoListaInfo>? GetProcesoLista()
        {
            if (_sendService == null)
            {
                throw new Exception($"Error en GetProcesoLista: ISendAsyncService is null");
            }
            var result = _sendService.Send<IEnumerable<ProcesoListaInfo>>(HttpMethod.Get, "Procesos/GetProcesoLista");
            if (result == null)
                return null;
            return result.AsQueryable();
        }

        public static string GetProcesoEstado(ProcesoEstado procesoEstado) =>
            procesoEstado switch
            {
                ProcesoEstado.EnProceso => "En proceso",
                ProcesoEstado.Terminado => "Terminado",
                ProcesoEstado.TerminadoConError => "Terminado con error",
                _ => "Desconocido"
            };

        /// <summary>
        /// Most states reuse the enum name as text; only the error and invalid states get custom
        /// messages, and undefined values fall to "Desconocido".
        /// </summary>
        public static string GetProcesoEstadoText(ProcesoCargueEstado procesoEstado) =>
            procesoEstado switch
            {
                ProcesoCargueEstado.Cargue => procesoEstado.ToString(),
                ProcesoCargueEstado.Cargando => procesoEstado.ToString(),
                ProcesoCargueEstado.CargueConError => "Cargando con errores",
                ProcesoCargueEstado.ValidadoCorrecto => procesoEstado.ToString(),
                ProcesoCargueEstado.Validado => procesoEstado.ToString(),
                ProcesoCargueEstado.ValidadoConError => "Terminado con errores",
                ProcesoCargueEstado.EnProceso => procesoEstado.ToString(),
                ProcesoCargueEstado.Terminado => procesoEstado.ToString(),
                ProcesoCargueEstado.ArchivoInvalido => "No se pudo cargar el archivo",
                ProcesoCargueEstado.FormatoInvalido => "Formato inválido",
                _ => "Desconocido"
            };

        public static string GetProcesoEstadoColor(CargueArchivo cargueArchivo) {
            var procesoEstado = cargueArchivo.ProcesoEstado;
            // A ValidadoConError entry whose MasivaList is empty has no usable rows, so it takes
            // the ArchivoInvalido danger color instead of orange. A null list makes the comparison
            // false and keeps orange.
            if (cargueArchivo.MasivaList?.Count == 0 && procesoEstado == ProcesoCargueEstado.ValidadoConError) {
                procesoEstado = ProcesoCargueEstado.ArchivoInvalido;
            }
            return procesoEstado switch
            {
                ProcesoCargueEstado.Cargue => "darkorange",
                ProcesoCargueEstado.EnProceso => $"var(--bs-primary)",
                ProcesoCargueEstado.Cargando => "orange",
                ProcesoCargueEstado.Terminado => "darkgreen",
                ProcesoCargueEstado.FormatoInvalido or ProcesoCargueEstado.ArchivoInvalido => "var(--bs-danger)",
                ProcesoCargueEstado.Validado => "var(--bs-orange)",
                ProcesoCargueEstado.CargueConError or ProcesoCargueEstado.ValidadoConError => "orange",
                ProcesoCargueEstado.ValidadoCorrecto => "var(--bs-success)",
                _ => ""
            };
        }

        public static string GetProcesoEstadoColor(ProcesoEstado procesoEstado) =>
            procesoEstado switch
            {
                ProcesoEstado.EnProceso => "darkorange",
                ProcesoEstado.Terminado => "darkgreen",
                ProcesoEstado.TerminadoConError => "var(--bs-danger)",
                _ => ""
            };

        /// <summary>
        /// Expands each uploaded file into one CargueArchivo per process type of comboInfo, all
        /// pointing at the same temp file; two files and three types give six entries. A null file
        /// list yields an empty result.
        /// </summary>
        internal List<CargueArchivo> ObtenerListaArchivos(ComboInfoOperation comboInfo, List<ArchivoInfo> archivos, bool canceled, INotifyStatusChanged caller)
        {
            _logger.LogInformation("CargueArchivos");

            var cargueArchivosSource = new List<CargueArchivo>();
            if (archivos == null)
            {
                return cargueArchivosSource;
            }
            var uploadPath = Path.Combine(_hostingEnvironment.ContentRootPath, "Uploads");
            // The UploadFiles:Uploads setting, when present, replaces the default
            // ContentRootPath/Uploads folder; the folder is created if missing.
            uploadPath = _configuration.GetValue("UploadFiles:Uploads", uploadPath);
            if (!Directory.Exists(uploadPath))
            {
                Directory.CreateDirectory(uploadPath);
            }
            foreach (var archivo in archivos.Distinct()) {
                // Uploaded content is expected at TempFileName plus ".tmp" in that folder; files
                // not found there are skipped without notice.
                var fileName = Path.Combine(uploadPath, archivo.TempFileName + ".tmp");
                if (File.Exists(fileName))
                {
                    if (!canceled)
                    {
                        _logger.LogTrace("Creando registros para el archivo {file}", archivo.Name);
                        // Ordering by Id keeps the per-file entries in a stable type order.
                        foreach (var tipo in comboInfo.ProcesoTipoInfos.OrderBy(x => x.Id))
                        {
                            cargueArchivosSource.Add(new CargueArchivo(tipo.Nombre, (TipoServicioConsulta)tipo.Id, fileName, archivo.Name, caller));
                        }
                    }
                    else
                    {
                        // On cancel the temp file is removed and no entries are created for it.
                        File.Delete(fileName);
                    }
                }
            }
            return cargueArchivosSource;
        }

        /// <summary>
        /// Parses the pending entries, cross-checks errors for Registraduria, prunes entries with
        /// nothing to show, writes error reports and deletes consumed temp files. It returns false
        /// only when no claims are found; null arguments throw. The collection is changed in place,
        /// so a bound grid sees the removals.
        /// </summary>
        internal bool CargarArchivos(ComboInfoOperation comboInfo, System.Collections.ObjectModel.ObservableCollection<CargueArchivo> cargueArchivosSource, IPrincipal user)
        {
            if (cargueArchivosSource == null)
            {
                throw new ArgumentNullException(nameof(cargueArchivosSource));
            }
            if (comboInfo == null)
            {
                throw new ArgumentNullException(nameof(comboInfo));
            }
            _logger.LogInformation("CargarArchivos; id={id}", comboInfo.Id);
            var tipoCertificado = (TipoServicioConsulta)comboInfo.Id;
            // Only a Registraduria upload filters rows by the certificate type in their first
            // column; for other types that column is parsed but not used to filter, and required
            // columns come from the entry's own type.
            var ignorarTipoConsulta = tipoCertificado != TipoServicioConsulta.Registraduria;

            // Claims from the current HTTP request come first; the user argument is used only when
            // the request gives none.
            var claims = _httpContext?.HttpContext?.User?.Claims;

            if (claims == null)
            {
                _logger.LogWarning("El usuario no está autenticado; context={context}", _httpContext?.HttpContext != null);
                if (user is ClaimsPrincipal claimsPrincipal)
                {
                    claims = claimsPrincipal.Claims;
                }
            }
            if (claims == null)
            {
                _logger.LogWarning("El usuario no está autenticado; user={user}", user != null);
                return false;
            }

            // Only entries still in Cargue with a file path are parsed, so a second call skips
            // entries already past that state.
            var cargueArchivos = cargueArchivosSource.Where(x => x.ProcesoEstado == ProcesoCargueEstado.Cargue && !string.IsNullOrEmpty(x.FullName)).ToList();

            _logger.LogInformation("Se van a procesar los archivos {archivos}; source={source}; estados{estado}; fullNames={fullNames}",
                cargueArchivos.Select(x => x.NombreArchivo), cargueArchivosSource.Select(x => x.NombreArchivo), cargueArchivosSource.Select(x => x.ProcesoEstado), cargueArchivosSource.Select(x => x.FullName));
            Parallel.ForEach(cargueArchivos, cargueArchivo =>
            {
                bool ocurreError = false;
                try
                {
                    _logger.LogInformation("Antes de CargarArchivo; archivo={archivo} para tipo {tipo}", cargueArchivo.NombreArchivo, cargueArchivo.TipoCertificado);
                    // CargarArchivo catches its own exceptions and returns null or a partial list,
                    // so this try mainly guards the state handling below.
                    var masivaList = CargarArchivo(ref cargueArchivo, claims, ignorarTipoConsulta);
                    _logger.LogInformation("Después de CargarArchivo; archivo={archivo} para tipo {tipo}; count={count}", cargueArchivo.NombreArchivo, cargueArchivo.TipoCertificado, masivaList?.Count);
                    // No rows and no errors means this type found nothing usable, which also
                    // happens when the type is not permitted, since that throws inside
                    // CargarArchivo before any error is recorded. Such an entry is marked
                    // Terminado here and removed from the source later.
                    if (masivaList == null || masivaList.Count <= 0) {
                        if (cargueArchivo.Errores.Count == 0)
                        {
                            if (!(cargueArchivo.ProcesoEstado == ProcesoCargueEstado.FormatoInvalido))
                            {
                                _logger.LogInformation("Ignorando archivo {archivo} para tipo {tipo}", cargueArchivo.NombreArchivo, cargueArchivo.TipoCertificado);
                                cargueArchivo.Errores.Clear();
                                cargueArchivo.ActualizarEstado(ProcesoCargueEstado.Terminado, 100);
                            }
                            else
                            {
                                _logger.LogInformation("archivo {archivo} para tipo {tipo} es inválido", cargueArchivo.NombreArchivo, cargueArchivo.TipoCertificado);
                            }
                            return;
                        }
                    }
                    // Reached with rows, or with no rows but recorded errors; in the second case
                    // MasivaList stays null or empty.
                    cargueArchivo.MasivaList = masivaList;
                    _logger.LogInformation("Archivo {archivo} para tipo {tipo} con {count} registros", cargueArchivo.NombreArchivo, cargueArchivo.TipoCertificado, masivaList?.Count);
                    if (!(cargueArchivo.ProcesoEstado == ProcesoCargueEstado.FormatoInvalido))
                    {
                        cargueArchivo.ConfigureResultado();
                    }
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error en CargarArchivos: {message}", ex.Message);
                    ocurreError = true;
                }
                finally {
                    if (ocurreError)
                    {
                        // Any unexpected exception leaves the entry flagged ValidadoConError at
                        // 100%.
                        cargueArchivo.ActualizarEstado(ProcesoCargueEstado.ValidadoConError, 100);
                    }
                }
            });
            // From here cargueArchivos holds only entries that produced rows; it later decides
            // which temp files are deleted.
            cargueArchivos = cargueArchivos.Where(x => x.MasivaList?.Count > 0).ToList();
            _logger.LogInformation("Hay {count} archivos ({archivos})", cargueArchivos.Count, cargueArchivos.Select(x => x.NombreArchivo));
            if (cargueArchivosSource.Count > 0 && tipoCertificado == TipoServicioConsulta.Registraduria)
            {
                // The result of FirstOrDefault is dereferenced directly, so comboInfo must hold at
                // least one process type here.
                var tipoConsulta = (TipoServicioConsulta)comboInfo.ProcesoTipoInfos.FirstOrDefault()!.Id;
                var archivos = cargueArchivosSource.Where(x => x.TipoCertificado == tipoConsulta && x.Errores.Count > 0);
                Parallel.ForEach(archivos, cargueArchivoBase =>
                {
                    if (cargueArchivoBase.ProcesoEstado != ProcesoCargueEstado.FormatoInvalido)
                    {
                        // FormatoInvalido entries keep their Resultado; others get a count of
                        // failed lines, with a plural "s" when more than one.
                        cargueArchivoBase.Resultado = $"Falló la validación de {cargueArchivoBase.Errores.Count} registro{(cargueArchivoBase.Errores.Count > 1 ? "s" : "")}";
                    }
                    var list = cargueArchivosSource.Where(x => x.Errores.Count > 0 && x != cargueArchivoBase && x.FullName == cargueArchivoBase.FullName);
                    Parallel.ForEach(list, cargueArchivo =>
                    {
                        // Lines are matched by number only, not by message.
                        cargueArchivo.Errores.RemoveAll(x => cargueArchivoBase.Errores.Any(l => l.Linea == x.Linea));
                        if (cargueArchivo.ProcesoEstado != ProcesoCargueEstado.FormatoInvalido)
                        {
                            if (cargueArchivo.Errores.Count == 0)
                            {
                                cargueArchivo.Resultado = null;
                                cargueArchivo.ProcesoEstado = ProcesoCargueEstado.Terminado;
                            }
                            else
                            {
                                cargueArchivo.Resultado = $"Falló la validación de {cargueArchivo.Errores.Count} registro{(cargueArchivo.Errores.Count > 1 ? "s" : "")}";
                            }
                        }
                        return;
                    });
                    return;
                });
            }

            // Entries with neither rows nor errors have nothing to show or send and leave the
            // collection; entries with errors but no rows stay so their report can be offered.
            var cargueArchivosRemover = cargueArchivosSource.Where(x => (x.MasivaList == null || x.MasivaList?.Count == 0) && x.Errores.Count == 0).ToList();
            _logger.LogDebug("Items remover({count}): {items}", cargueArchivosRemover.Count, cargueArchivosRemover.Select(x => x.ToString() + Environment.NewLine));
            foreach (var item in cargueArchivosRemover)
            {
                cargueArchivosSource.Remove(item);
            }

            // FormatoInvalido entries get their error report too, since the grid links it.
            Parallel.ForEach(cargueArchivosSource.Where(x => (x.ProcesoEstado == ProcesoCargueEstado.Terminado || x.ProcesoEstado == ProcesoCargueEstado.ValidadoConError || x.ProcesoEstado == ProcesoCargueEstado.FormatoInvalido) && (x.MasivaList?.Count > 0 || x.Errores.Count > 0)), cargueArchivo =>
            {
                // ConfigureResultado runs again here, after the Registraduria pruning above.
                if (cargueArchivo.ProcesoEstado != ProcesoCargueEstado.FormatoInvalido)
                    cargueArchivo.ConfigureResultado();
                // Only entries with errors get a report file.
                if (cargueArchivo.Errores.Count > 0)
                {
                    // The report goes beside the uploaded file unless UploadFiles:Uploads is
                    // configured, in which case that folder is used.
                    string? uploadsPath = Path.GetDirectoryName(cargueArchivo.FullName);
                    uploadsPath = _configuration.GetValue("UploadFiles:Uploads", uploadsPath);
                    if (uploadsPath != null)
                    {
                        // A fresh Guid names the report, e.g. "Registraduria" followed by the Guid
                        // and ".txt", so reports for several types of one file do not collide. The
                        // original header is written first, then one line per failed row.
                        cargueArchivo.Guid = Guid.NewGuid().ToString();
                        var txtFileName = Path.Combine(uploadsPath, $"{cargueArchivo.TipoCertificado}{cargueArchivo.Guid}.txt");
                        var lines = cargueArchivo.Errores.Select(x => x.ToString()).ToList();
                        lines.Insert(0, cargueArchivo.Header);
                        File.WriteAllLines(txtFileName, lines);
                    }
                }
                return;
            });

            // Temp files are deleted only when some entry produced rows from them; Distinct avoids
            // deleting one path twice, since several entries share a file. Files that gave only
            // errors or nothing stay on disk.
            var archivosValidos = cargueArchivos
                .Where(x => !string.IsNullOrEmpty(x.FullName) && File.Exists(x.FullName))
                .Select(x => x.FullName).Distinct();
            foreach (var archivo in archivosValidos)
            {
                _logger.LogInformation("Eliminando el archivo {archivo}", archivo);
                File.Delete(archivo);
            }
            return true;
        }

        /// <summary>
        /// Sends each entry that has rows to its backend service in parallel; entries without rows
        /// are only logged. A failure marks that entry ArchivoInvalido with the exception message
        /// as Resultado while the others go on. The return value is true in every case, so callers
        /// must inspect each entry's state.
        /// </summary>
        public bool ProcesarListas(bool guardarSoportes, IEnumerable<CargueArchivo> cargueArchivos, TipoServicioConsulta tipoCertificado)
        {
            Parallel.ForEach(cargueArchivos, cargueArchivo =>
            {
                bool ocurreError = false;
                try
                {
                    if (cargueArchivo.MasivaList?.Count > 0)
                    {
                        IniciarProceso(guardarSoportes, cargueArchivo, tipoCertificado);
                    }
                    else
                    {
                        _logger.LogWarning("El archivo {archivo} no tiene datos", cargueArchivo.NombreArchivo);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error en CargarArchivos: {message}", ex.Message);
                    cargueArchivo.Resultado = ex.Message;
                    ocurreError = true;
                }
                finally
                {
                    if (ocurreError)
                    {
                        cargueArchivo.ActualizarEstado(ProcesoCargueEstado.ArchivoInvalido, 100);
                    }
                }
            });
            return true;
        }

        private void IniciarProceso(bool guardarSoportes, CargueArchivo cargueArchivo, TipoServicioConsulta tipoCertificado)
        {
            // The base URL and the per-type action both come from configuration. The action key
            // uses the caller's tipoCertificado, shared by every entry of one call, while the
            // entry's own type goes in the query parameters.
            string urlBase = _configuration.GetValue("ZalvaZoServices:UrlBase", "")!;
            _logger.LogInformation("Procesando archivo {archivo} para tipo {tipo} con {count} registros", cargueArchivo.NombreArchivo, cargueArchivo.TipoCertificado, cargueArchivo.MasivaList?.Count);

            var action = _configuration.GetValue($"ZalvaZoServices:{tipoCertificado}", "")!;
            // Missing configuration throws, which ProcesarListas turns into an ArchivoInvalido
            // entry.
            if (string.IsNullOrEmpty(urlBase) || string.IsNullOrWhiteSpace(action))
            {
                _logger.LogWarning("El servicio {tipoCertificado} no se encuentra configurado", tipoCertificado);
                throw new Exception($"El servicio {tipoCertificado} no se encuentra configurado");
            }

            // The whole row list becomes the request body, serialized with Newtonsoft.Json.
            var json = JsonConvert.SerializeObject(cargueArchivo.MasivaList);
            var tipoCertificadoASend = (int)cargueArchivo.TipoCertificado;
            // The three Afiliacion variants share one backend type and are sent as Afiliacion;
            // every other type is sent as its own numeric value.
            if (cargueArchivo.TipoCertificado == TipoServicioConsulta.AfiliacionNacional
                || cargueArchivo.TipoCertificado == TipoServicioConsulta.AfiliacionXml
                || cargueArchivo.TipoCertificado == TipoServicioConsulta.Migracion)
            {
                tipoCertificadoASend = (int)TipoServicioConsulta.Afiliacion;
            }
            var parameters = new Dictionary<string, object?> { 
                { "guardarSoporte", guardarSoportes }, 
                { "tipoCertificado", tipoCertificadoASend }, 
                { "nombreArchivo", cargueArchivo.NombreArchivo }
            };

            // State moves to EnProceso at 0% before the blocking Send.
            cargueArchivo.ActualizarEstado(ProcesoCargueEstado.EnProceso, 0);

            _logger.LogInformation("Llamando al servicio {urlBase}{action}", urlBase, action);
            var result = _sendService.Send<ProcessResult>(HttpMethod.Post, urlBase, action, parameters, json);
            _logger.LogInformation("El servicio {urlBase}{action} retornó {result}", urlBase, action, result?.ErrorCodigo);
            // A null response or any non-zero ErrorCodigo counts as failure, with -1 marking a
            // missing response. The exception reaches ProcesarListas, which then sets Resultado to
            // this exception's text and marks the entry ArchivoInvalido; ErrorCodigo stays as set
            // here.
            if (result == null || result.ErrorCodigo != 0)
            {
                cargueArchivo.ErrorCodigo = result?.ErrorCodigo ?? -1;
                cargueArchivo.Resultado = result?.ErrorMensaje ?? "Error desconocido";
                throw new Exception($"Falló el servicio {action}; error={result?.ErrorCodigo}");
            }
            // On success the backend process id replaces any Guid that named an error report
            // earlier.
            cargueArchivo.Guid = result.ProcesoId;

            cargueArchivo.ActualizarEstado(ProcesoCargueEstado.Terminado, 100);
        }

        /// <summary>
        /// Checks permission and header, then builds a typed list with one object per accepted data
        /// line, recording line errors on the entry. Exceptions are caught and logged, so the
        /// result depends on where work stopped: null if the type was denied, the separator or a
        /// column name was missing, or the type has no row class; otherwise the list as filled so
        /// far, empty after a header mismatch.
        /// </summary>
        private IList? CargarArchivo(ref CargueArchivo cargueArchivo, IEnumerable<Claim> claims, bool ignorarTipoConsulta)
        {
            IList? masivaList = null;
            try
            {
                // Types not listed pass; a denied type throws before the file is read, so no error
                // line is recorded for it.
                var result = cargueArchivo.TipoCertificado switch
                {
                    TipoServicioConsulta.Registraduria => VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(claims, ZalvaZoOperation.ConsultaBasicaCargueMasivo),
                    TipoServicioConsulta.AfiliacionXml or TipoServicioConsulta.AfiliacionNacional => VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(claims, ZalvaZoOperation.AfiliacionCargueMasivo),
                    TipoServicioConsulta.Migracion => VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(claims, ZalvaZoOperation.AfiliacionMigracionCargueMasivo),
                    TipoServicioConsulta.Procuraduria => VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(claims, ZalvaZoOperation.ProcuraduriaCargueMasivo),
                    TipoServicioConsulta.Contraloria => VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(claims, ZalvaZoOperation.ContraloriaCargueMasivo),
                    TipoServicioConsulta.Bdex => VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(claims, ZalvaZoOperation.DatacreditoCargueMasivo),
                    TipoServicioConsulta.Dnp => VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(claims, ZalvaZoOperation.SisbenCargueMasivo),
                    _ => true,
                };
                if (!result)
                {
                    throw new Exception($"Operación para {cargueArchivo.TipoCertificado} no autorizada");
                }

                // CargarArchivos only passes entries with a non-empty FullName.
                string[] allLines = File.ReadAllLines(cargueArchivo.FullName!);
                _logger.LogInformation("El archivo {archivo} tiene {lines} lineas; tipo={tipo}", cargueArchivo.NombreArchivo, allLines.Length, cargueArchivo.TipoCertificado);

                cargueArchivo.ActualizarEstado(ProcesoCargueEstado.Cargando, 0);

                // The first line is the header and is not counted in TotalRegistros; an empty file
                // makes allLines[0] throw, which the outer catch logs.
                cargueArchivo.Header = allLines[0];
                cargueArchivo.TotalRegistros = allLines.Length - 1;
                // The separator comes from the header: comma if present, else semicolon, and a
                // header with neither is an invalid format. For example "A;B,C" is split by comma.
                var sep = allLines[0].Contains(',') ? ',' : allLines[0].Contains(';') ? ';' : '?';
                if (sep == '?')
                {
                    ProcesarArchivoInvalido(cargueArchivo);
                }
                // ProcesarArchivoInvalido throws, so this split runs only with a real separator;
                // an empty column name, as in "A,,B", also aborts the load.
                var properties = allLines[0].Split(sep);
                for (int i = 0; i < properties.Length; i++) {
                    if (string.IsNullOrWhiteSpace(properties[i]))
                    {
                        ProcesarArchivoInvalido(cargueArchivo);
                    }
                }

                TipoServicioConsulta tipoConsulta = cargueArchivo.TipoCertificado;

                // Each certificate type maps to the row class its columns are read into; the
                // Registraduria, Migracion and both Afiliacion types share MasivaRegistraduria.
                masivaList = cargueArchivo.TipoCertificado switch
                {
                    TipoServicioConsulta.Registraduria or TipoServicioConsulta.AfiliacionXml or TipoServicioConsulta.Migracion or TipoServicioConsulta.AfiliacionNacional => new List<MasivaRegistraduria>(),
                    TipoServicioConsulta.Procuraduria => new List<MasivaAfiliacionXml>(),
                    TipoServicioConsulta.Contraloria => new List<MasivaAfiliacion1a1>(),
                    TipoServicioConsulta.Bdex => new List<MasivaBdex>(),
                    TipoServicioConsulta.Dnp => new List<MasivaDnp>(),
                    _ => null,
                };
                if (masivaList == null)
                {
                    ProcesarArchivoInvalido(cargueArchivo);
                    return null;
                }

                Type? arrayType;
                var tipoLista = masivaList.GetType();
                // The element type of the list drives the reflection below; a list that is not a
                // List<T> counts as an invalid format.
                if (tipoLista.IsGenericType && tipoLista.GetGenericTypeDefinition() == typeof(List<>))
                    {
                    arrayType = tipoLista.GetGenericArguments()[0];
                }
                else
                {
                    masivaList = null;
                    ProcesarArchivoInvalido(cargueArchivo);
                    return null;
                }

                // Only public instance properties of the row class are valid column names, matched
                // exactly and case-sensitively.
                PropertyInfo[] props = arrayType!.GetProperties(BindingFlags.Public | BindingFlags.Instance);

                var fields = props.Select(x => x.Name).ToList();
                for (int i = 0; i < properties.Length; i++)
                {
                    // Each header column must name a property and the header may not have more
                    // columns than the class has properties; column order is free. The first
                    // mismatch throws through ProcesarArchivoInvalido, so at most one such error
                    // is recorded.
                    if (i + 1 > fields.Count || !fields.Contains(properties[i]))
                    {
                        var message = $"Las propiedades del archivo no coinciden. Deben ser {string.Join(sep, fields)} y son {string.Join(sep, properties)}";
                        _logger.LogWarning("{message}", message);
                        AdicionarError(cargueArchivo, i + 1, allLines[0], message);
                        ProcesarArchivoInvalido(cargueArchivo);
                    }
                }

                // Progress is rounded down to steps of 10% for up to 500,000 lines, 5% up to
                // 5,000,000 and 1% beyond, limiting how often Progreso changes.
                var updateProgress = allLines.Length switch
                {
                    <= 500000 => 10,
                    <= 5000000 => 5,
                    _ => 1,
                };
                _logger.LogInformation("Actualizando cada {updateProgress}%; lines={lines}", updateProgress, allLines.Length);
                for (int i = 1; i < allLines.Length; i++)
                {
                    var line = allLines[i];
                    string[] arrItems = line.Split(sep);
                    var instance = Activator.CreateInstance(arrayType);
                    var error = false;
                    // Holds the certificate type read from column 0 of the current row; it selects
                    // the required-property list when rows are filtered by type.
                    TipoServicioConsulta tipo = 0;
                    for (int j = 0; j < properties.Length; j++)
                    {
                        // Columns without a matching property are skipped; a line with fewer
                        // fields than the header leaves the missing properties unset.
                        PropertyInfo? prop = props.FirstOrDefault(x => x.Name == properties[j]);
                        if (prop != null)
                        {
                            if (j < arrItems.Length) {
                                try
                                {
                                    // Column 0 always holds the certificate type and is parsed
                                    // even when rows are not filtered by it; an unknown value
                                    // fails the row.
                                    if (j == 0)
                                    {
                                        tipo = arrItems[j].TryParseTipoCertificado();
                                        if (tipo == TipoServicioConsulta.Invalida)
                                        {
                                            throw new Exception($"Tipo de certificado '{arrItems[j]}' desconocido.");
                                        }
                                        if (!ignorarTipoConsulta)
                                        {
                                            // Rows of another type are skipped without error,
                                            // since every type has its own CargueArchivo entry
                                            // over the same file and reads them there.
                                            if (tipo != tipoConsulta)
                                            {
                                                _logger.LogDebug("Ignorando dato de la línea {i}; tipoCertificado{tipoCertificado}; tipo={tipo}; texto={text}", i, tipoConsulta, tipo, line);
                                                instance = null;
                                                break;
                                            }
                                            // Permission is checked per row for that row's type,
                                            // so an unauthorized row fails without stopping the
                                            // others.
                                            var permite = tipo switch
                                            {
                                                TipoServicioConsulta.Registraduria => VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(claims, ZalvaZoOperation.ConsultaBasicaCargueMasivo),
                                                TipoServicioConsulta.AfiliacionXml or TipoServicioConsulta.AfiliacionNacional => VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(claims, ZalvaZoOperation.AfiliacionCargueMasivo),
                                                TipoServicioConsulta.Migracion => VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(claims, ZalvaZoOperation.AfiliacionMigracionCargueMasivo),
                                                TipoServicioConsulta.Procuraduria => VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(claims, ZalvaZoOperation.ProcuraduriaCargueMasivo),
                                                TipoServicioConsulta.Contraloria => VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(claims, ZalvaZoOperation.ContraloriaCargueMasivo),
                                                TipoServicioConsulta.Bdex => VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(claims, ZalvaZoOperation.DatacreditoCargueMasivo),
                                                TipoServicioConsulta.Dnp => VerificarPermisos<ZalvaZoOperation>.PermiteOperaciones(claims, ZalvaZoOperation.SisbenCargueMasivo),
                                                _ => true
                                            };
                                            if (!permite)
                                            {
                                                throw new Exception($"El usuario no tiene autorización para cargar certificados de este tipo.");
                                            }
                                        }
                                    }
                                    // Column 0 is always required; other columns are required when
                                    // listed for the row's type, or for the entry's type when rows
                                    // are not filtered. ConvertTo receives this flag with the
                                    // property type.
                                    bool required = (j == 0) || _listasMasivas.PropiedadesObligatorias[ignorarTipoConsulta ? tipoConsulta : tipo].Contains(prop.Name);
                                    var propValue = arrItems[j].ConvertTo(prop.PropertyType, prop.Name, required);
                                    prop.SetValue(instance, propValue);
                                }
                                catch (Exception ex)
                                {
                                    // Line and column are one-based; i + 1 matches the file's line
                                    // numbers because index 0 is the header.
                                    var message = $"Error en la línea {i + 1}, columna {j + 1}. {ex.Message}";
                                    _logger.LogDebug("{message}", message);
                                    AdicionarError(cargueArchivo, i + 1, line, message);
                                    error = true;
                                    // When the type column itself failed, the rest of the row is
                                    // not parsed; otherwise later columns are still tried so each
                                    // bad field of the row is reported.
                                    if (tipo == TipoServicioConsulta.Invalida)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // Any field error drops the whole row; its errors stay on the entry.
                    if (error)
                    {
                        instance = null;
                    }
                    if (instance is MasivaRegistraduria masiva)
                    {
                        // For MasivaRegistraduria rows the identification type also maps to a
                        // certificate type; a known type different from the entry's drops the row
                        // without an error, while an unrecognized one keeps it.
                        masiva.TipoCertificado = masiva.TipoIdentificacion.TryParseTipoCertificado();
                        if (masiva.TipoCertificado != tipoConsulta && masiva.TipoCertificado != TipoServicioConsulta.Invalida)
                        {
                            _logger.LogDebug("Ignorando dato de la línea {i}; tipoCertificado{tipoCertificado}; tipo={tipo}; texto={text}", i, tipoConsulta, masiva.TipoCertificado, line);
                            instance = null;
                        }
                    }

                    // Example: 1,001 lines, step 10 and i = 550 give 550 / 1001 = 0.549, times 10
                    // is 5.49, truncated to 5, times 10 is 50%.
                    var progress = (int)(i / (double)allLines.Length * (100d / updateProgress)) * updateProgress;
                    if (instance != null) {
                        // Rows repeating an identification type and number are dropped, keeping
                        // the first; each row scans the whole accepted list.
                        var masivaListAux = masivaList.Cast<ISolicitudCertificadoBase>();
                        if (instance is ISolicitudCertificadoBase item && masivaListAux != null 
                            && masivaListAux.Any(x => x.TipoIdentificacion == item.TipoIdentificacion && x.NumeroIdentificacion == item.NumeroIdentificacion)) 
                        {
                            _logger.LogDebug("Ignorando registro repetido; progreso={p}%; linea {line}", progress, line);
                        }
                        else
                        {
                            _logger.LogDebug("Adicionando registro {count}; progreso={p}%; linea {line}", masivaList.Count, progress, line);
                            masivaList.Add(instance);
                        }
                    }
                    // Skipping unchanged values keeps assignments to one per progress step instead
                    // of one per line.
                    if (progress != cargueArchivo.Progreso)
                    {
                        cargueArchivo.Progreso = progress;
                    }
                }
                // Reached only when no exception escaped; any recorded row error yields
                // ValidadoConError, otherwise Terminado.
                cargueArchivo.ActualizarEstado(cargueArchivo.Errores.Count > 0 ? ProcesoCargueEstado.ValidadoConError : ProcesoCargueEstado.Terminado, 100);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error: {error} para {tipo}", ex.Message, cargueArchivo.TipoCertificado);
            }
            finally
            {
                _logger.LogInformation("Terminando de cargar el archivo {archivo} con tipo {tipo}; masivaList={masivaList}", cargueArchivo.NombreArchivo, cargueArchivo.TipoCertificado, masivaList?.Count);
            }
            return masivaList;
        }

        /// <summary>
        /// Errors are grouped per line: the first message for a line creates its ErrorCargueArchivo
        /// and raises RegistrosInvalidos once, and later messages for that line are appended. A new
        /// error line while Cargando switches the state to CargueConError.
        /// </summary>
        private static void AdicionarError(CargueArchivo cargueArchivo, int linea, string texto, string message)
        {
            var error = cargueArchivo.Errores.FirstOrDefault(x => x.Linea == linea);
            if (error == null)
            {
                error = new ErrorCargueArchivo(linea, texto);
                cargueArchivo.RegistrosInvalidos++;
                cargueArchivo.Errores.Add(error);
                if (cargueArchivo.ProcesoEstado == ProcesoCargueEstado.Cargando)
                {
                    cargueArchivo.ProcesoEstado = ProcesoCargueEstado.CargueConError;
                }
            }
            error.AddError(message);
        }

        private void ProcesarArchivoInvalido(CargueArchivo cargueArchivo)
        {
            var message = "El archivo " + cargueArchivo.NombreArchivo + " tiene un formato inválido";
            _logger.LogWarning("{message}", message);
            cargueArchivo.ActualizarEstado(ProcesoCargueEstado.FormatoInvalido, 100);
            AdicionarError(cargueArchivo, 0, "", message);
            throw new Exception(message);
        }
    }
}
