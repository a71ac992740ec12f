/*
 * Maps rows of dbo.acl_AlmacenClaves, each holding a user and an encrypted password for an EPS
 * code and query type, and uses them to log into the ADRES login page. Consulta reads a row into a
 * new object and decrypts its password. GuardarParametros encrypts and then inserts or updates the
 * row, clearing its blocked flag, and BloquearParametros sets that flag. The two login methods,
 * one over raw HTTP requests and one driving a Playwright page, submit the credentials; when the
 * page or the request reports an error, they block the row for query type 1, so later Consulta
 * calls return an error code. The HTTP login reads and writes ErrorId and ErrorMensaje on the
 * instance, so its result depends on the error state already there, such as what Consulta set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ZalvaZo.Comunes;
using Infraestructura.Data;
using Microsoft.Playwright;
using EVDANO.CLib;
using EVDANO.CLib.Data;
using EVDANO.Seguridad.Servicio;

namespace Servicios.zalvaZo.Models.ServicioBDUA
{
    /// <summary>
    /// tabla dbo.acl_AlmacenClaves.
    /// </summary>
    [Table("acl_AlmacenClaves", Schema = "dbo")]
    public class AlmacenClaves
    {
        /// <summary>
        /// acl_Id.
        /// </summary>
        [Key]
        [Column("acl_Id")]
        public int Id { get; private set; }

        /// <summary>
        /// acl_Eps.
        /// </summary>
        [Required]
        [Column("acl_Eps")]
        [StringLength(6)]
        public string EpsCodigo { get; private set; }

        /// <summary>
        /// acl_TipoConsulta
        /// </summary>
        [Required]
        [Column("acl_TipoConsulta")]
        public int TipoConsulta { get; private set; }

        /// <summary>
        /// acl_Usuario.
        /// </summary>
        [Required]
        [Column("acl_Usuario")]
        [StringLength(50)]
        public string Usuario { get; private set; }

        /// <summary>
        /// acl_Clave.
        /// </summary>
        [Required]
        [Column("acl_Clave")]
        [StringLength(50)]
        public string Clave { get; private set; }

        /// <summary>
        /// acl_ParametrosBloqueados.
        /// </summary>
        [Required]
        [Column("acl_ParametrosBloqueados")]
        public bool ParametrosBloqueados { get; private set; }

        private readonly ZalvaZoWSContext dbContext = new ZalvaZoWSContext();

        /// <summary>
        /// Params en la peticion post.
        /// </summary>
        private string paramsPost = "";

        /// <summary>
        /// Página de login de ADRES. Es un ajuste: quien usa la clase la apunta a otra dirección.
        /// </summary>
        public static string UrlLoginAdres { get; set; } = "https://servicios.adres.gov.co/login.aspx";

        /// <summary>
        /// Identificador de error en la consulta a la tabla
        /// </summary>
        public int ErrorId { get; private set; }

        /// <summary>
        /// Mensaje de error en la consulta a la tabla
        /// </summary>
        public string ErrorMensaje { get; private set; }

        /// <summary>
        /// Devolver la clave de la EPS a consultar
        /// </summary>
        /// <param name="Eps">Codigo de la EPS</param>
        /// <returns></returns>
        public AlmacenClaves Consulta(string Eps, int TipoConsulta, string ConexionString)
        {
            // Results go into a fresh object, not into this one, and this instance is left
            // unchanged. Id -1 with null Usuario and Clave is what a caller gets when no row
            // matches or when the read fails before the row is copied.
            AlmacenClaves almacenClaves = new AlmacenClaves()
            {
                Id = -1,
                EpsCodigo = Eps,
                Usuario = null,
                Clave = null,
                ErrorId = 0,
                ErrorMensaje = ""
            };

            try
            {
                // The connection is disposed when the using block ends, including on the early
                // return below.
                using (SqlConnection conexion = new SqlConnection(ConexionString))
                {
                    // TOP 1 has no ORDER BY, so if several rows share the EPS code and query type,
                    // which one is read is not defined. NOLOCK reads without waiting on writers'
                    // locks, so a save running at the same moment may be seen before it commits.
                    string comandoSql = @"SELECT TOP 1 * 
                                    FROM dbo.acl_AlmacenClaves (NOLOCK) 
                                    WHERE acl_Eps = @epsCodigo 
                                        AND acl_TipoConsulta = @TipoConsulta";
                    
                    DataTable registros = CSql.Select(conexion, comandoSql, new SqlParameter("epsCodigo", Eps), new SqlParameter("TipoConsulta", TipoConsulta));

                    if (registros.Rows.Count > 0)
                    {
                        // Each column is converted in turn, so a failure part way through leaves
                        // the earlier fields already set when the catch below runs.
                        almacenClaves.Id = Convert.ToInt32(registros.Rows[0]["acl_Id"]);
                        almacenClaves.EpsCodigo = Convert.ToString(registros.Rows[0]["acl_Eps"]);
                        almacenClaves.TipoConsulta = Convert.ToInt32(registros.Rows[0]["acl_TipoConsulta"]);
                        almacenClaves.Usuario = Convert.ToString(registros.Rows[0]["acl_Usuario"]);
                        // The stored value was written by GuardarParametros through
                        // CCryptor.Encrypt with the same CSeguridad.key. If decrypting throws, the
                        // returned object keeps the Id, EPS, type and user already copied, with
                        // Clave still null.
                        almacenClaves.Clave = CCryptor.Decrypt(registros.Rows[0]["acl_Clave"].ToString(), CSeguridad.key);
                        almacenClaves.ParametrosBloqueados = Convert.ToBoolean(registros.Rows[0]["acl_ParametrosBloqueados"]);

                        // A blocked row still returns its user and decrypted password. Only the
                        // error code and message mark it as unusable. The text is in no entry of
                        // ValidarTipoError, so it goes as is (code 100).
                        if (almacenClaves.ParametrosBloqueados)
                        {
                            MensajeError mensaje = MensajeError.ValidarTipoError("Consulta bloqueada hasta que el administrador de claves las configure correctamente", true);
                            almacenClaves.ErrorId = mensaje.ErrorCodigo;
                            almacenClaves.ErrorMensaje = mensaje.ErrorMensaje;
                        }
                        else
                        {
                            almacenClaves.ErrorId = 0;
                            almacenClaves.ErrorMensaje = "";
                        }
                    }
                    else
                    {
                        // Id stays -1 and Usuario and Clave stay null. ValidarTipoError is called
                        // with false here, while the blocked and failed cases pass true.
                        MensajeError mensaje = MensajeError.ValidarTipoError("Claves sin configurar en administrador de claves", false);
                        almacenClaves.ErrorId = mensaje.ErrorCodigo;
                        almacenClaves.ErrorMensaje = mensaje.ErrorMensaje;
                    }

                    return almacenClaves;
                }
            }
            catch (Exception ex)
            {
                // Any failure, from the connection to the conversions above, ends here. The error
                // is stored on the returned object instead of thrown, unlike BloquearParametros
                // and GuardarParametros, which rethrow.
                MensajeError mensaje = MensajeError.ValidarTipoError($"Falló consulta administrador de claves: {ex.Message}", true);
                almacenClaves.ErrorId = mensaje.ErrorCodigo;
                almacenClaves.ErrorMensaje = mensaje.ErrorMensaje;
            }

            return almacenClaves;
        }

        /// <summary>
        /// Bloquear parámetros administrador de claves
        /// </summary>
        /// <param name="eps"></param>
        /// <param name="TipoConsulta"></param>
        /// <param name="ConexionString"></param>
        public void BloquearParametros(string eps, int TipoConsulta, string ConexionString)
        {
            try
            {
                using (SqlConnection conexion = new SqlConnection(ConexionString))
                {
                    // Sets the flag on every row matching the EPS code and type, not just one. If
                    // none matches, nothing changes and no error is raised.
                    string comandoSql = @"UPDATE acl
                                    SET acl_ParametrosBloqueados = 'True' 
                                    FROM dbo.acl_AlmacenClaves acl 
                                    WHERE acl.acl_Eps = @Eps 
                                        AND acl.acl_TipoConsulta = @TipoConsulta";

                    CSql.Execute(conexion, comandoSql, new SqlParameter("Eps", eps), new SqlParameter("TipoConsulta", TipoConsulta));
                }
            }
            catch (Exception ex)
            {
                // Only the message text survives: the new exception carries ValidarTipoError's
                // message and does not attach the original exception.
                throw new Exception(MensajeError.ValidarTipoError($"Falló bloquear parámetros administrador de claves: {ex.Message}", true).ErrorMensaje);
            }
        }

        /// <summary>
        /// Guarda o actualiza los parámetros de adresXml en el administrador de claves
        /// </summary>
        /// <param name="eps"></param>
        /// <param name="TipoConsulta"></param>
        /// <param name="usuarioAdresXml"></param>
        /// <param name="claveAdresXml"></param>
        /// <param name="ConexionString"></param>
        public void GuardarParametros(string eps, int TipoConsulta, string usuarioAdresXml, string claveAdresXml, string ConexionString)
        {
            try
            {
                // Encryption runs before the connection is made, so a failure there also ends in
                // the catch and nothing is written.
                string claveAdresXmlEncriptada = CCryptor.Encrypt(claveAdresXml, CSeguridad.key);

                using (SqlConnection conexion = new SqlConnection(ConexionString))
                {
                    // This is the same lookup as in Consulta, used here only to choose between
                    // UPDATE and INSERT.
                    string comandoSql = @"SELECT TOP 1 * 
                          FROM dbo.acl_AlmacenClaves (NOLOCK) 
                          WHERE acl_Eps = @epsCodigo 
                              AND acl_TipoConsulta = @TipoConsulta";

                    DataTable registros = CSql.Select(conexion, comandoSql, new SqlParameter("epsCodigo", eps), new SqlParameter("TipoConsulta", TipoConsulta));

                    if (registros.Rows.Count > 0)
                    {
                        // Writing new credentials is what clears a block: acl_ParametrosBloqueados
                        // goes back to 'False', so the next Consulta for this row sets ErrorId 0
                        // unless its read fails.
                        comandoSql = @"UPDATE acl
                      SET acl_Usuario = @Usuario
                        , acl_Clave = @Clave
                        , acl_ParametrosBloqueados = 'False' 
                      FROM dbo.acl_AlmacenClaves acl 
                      WHERE acl.acl_Eps = @Eps 
                          AND acl.acl_TipoConsulta = @TipoConsulta";

                        // The parameters carry names, so each value matches its @ placeholder by
                        // name and not by its position in the call.
                        CSql.Execute(conexion, comandoSql, new SqlParameter("Usuario", usuarioAdresXml), new SqlParameter("Clave", claveAdresXmlEncriptada), new SqlParameter("Eps", eps), new SqlParameter("TipoConsulta", TipoConsulta));
                    }
                    else
                    {
                        // acl_Id is left out of the column list, so its value comes from the
                        // table's own definition.
                        comandoSql = @"INSERT INTO dbo.acl_AlmacenClaves
                    (acl_Eps, acl_TipoConsulta, acl_Usuario, acl_Clave, acl_ParametrosBloqueados)
                    VALUES(@Eps, @TipoConsulta, @Usuario, @Clave, 'False')";

                        CSql.Execute(conexion, comandoSql, new SqlParameter("Usuario", usuarioAdresXml), new SqlParameter("Clave", claveAdresXmlEncriptada), new SqlParameter("Eps", eps), new SqlParameter("TipoConsulta", TipoConsulta));
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(MensajeError.ValidarTipoError($"Falló guardar parámetros administrador de claves: {ex.Message}", true).ErrorMensaje);
            }
        }

        /// <summary>
        /// Proceso login en adresXml para consumir su servicio de consulta ADRESBDUA
        /// </summary>
        public MensajeError procesoLoginAdresXml(string EpsCodigo, string usuarioAdresXml, string claveAdresXml, string ConexionString, int tiempoEsperaActual, ref string html, ref CookieCollection cookie, ref CookieContainer cookieContainer, ref HttpWebResponse httpResponse)
        {
            // The starting result is what ValidarTipoError makes of an empty text. It is also what
            // gets returned when ErrorId on this instance is already non-zero, because both
            // request steps are then skipped; in that case the real state is in ErrorId and
            // ErrorMensaje.
            MensajeError mensajeError = MensajeError.ValidarTipoError("", false);

            try
            {
                // Only empty strings are turned away here, while the Playwright version also
                // refuses null.
                if (usuarioAdresXml != "" && claveAdresXml != "")
                {
                    if (ErrorId == 0)
                    {
                        // Peticion Get inicial para obtener parámetros que se envian por POST
                        try
                        {
                            // The GET's html, cookies, cookie container and response go back to
                            // the caller through the ref parameters. The html also supplies the
                            // hidden form values for the POST below.
                            html = PaginaWeb.HacerGetRequestPaginaWeb(UrlLoginAdres, "image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/x-shockwave-flash, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, application/x-ms-application, application/x-ms-xbap, application/vnd.ms-xpsdocument, application/xaml+xml, application/x-silverlight, */*", "es", "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1; InfoPath.2; .NET CLR 2.0.50727; .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729; MS-RTC LM 8)", tiempoEsperaActual, ref html, ref cookie, ref httpResponse, ref cookieContainer, false);

                            mensajeError = MensajeError.ValidarTipoError(html, false);
                            ErrorId = mensajeError.ErrorCodigo;
                            ErrorMensaje = mensajeError.ErrorMensaje;

                            // The row blocked always has query type 1, whatever type the
                            // credentials were read for.
                            if (ErrorId != 0)
                            {
                                BloquearParametros(EpsCodigo, 1, ConexionString);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A thrown GET leaves the row unblocked, unlike a failure in the POST
                            // step.
                            mensajeError = MensajeError.ValidarTipoError($"Falló HacerGetRequestPaginaWeb login: {ex.Message}", true);
                            ErrorId = mensajeError.ErrorCodigo;
                            ErrorMensaje = mensajeError.ErrorMensaje;
                        }
                    }

                    // Runs only if the GET left ErrorId at 0, so the POST never goes out without
                    // the page it takes its hidden values from.
                    if (ErrorId == 0)
                    {
                        //Peticion Post Login
                        try
                        {
                            String VIEWSTATEGENERATOR;
                            // Each body delimiter is two dashes plus the boundary named in the
                            // POST's content type, and the last one ends with two more dashes, as
                            // multipart/form-data requires. The verbatim strings carry the line
                            // breaks around each delimiter.
                            String inicioFormulario = @"------WebKitFormBoundary9N8fE77e2UaVWZix
";
                            String separadorCampos = @"
------WebKitFormBoundary9N8fE77e2UaVWZix
";
                            String finFormulario = @"
------WebKitFormBoundary9N8fE77e2UaVWZix--
";

                            // The hidden ASP.NET form values are cut out of the GET html. Only
                            // __VIEWSTATEGENERATOR is percent-encoded; the other two go in as
                            // found. A missing field makes the extraction throw, which lands in
                            // the catch below and blocks the row.
                            string VIEWSTATE = ObtenerDatosHtmlView(html, "__VIEWSTATE", "value=", "/>");
                            String EVENTVALIDATION = ObtenerDatosHtmlView(html, "__EVENTVALIDATION", "value=", "/>");
                            VIEWSTATEGENERATOR = ObtenerDatosHtmlView(html, "__VIEWSTATEGENERATOR", "value=", "/>", true);

                            // Each of these strings is one part header ending in a blank line, and
                            // the part's value follows it directly. Parts with nothing after the
                            // header, such as __EVENTARGUMENT, __VIEWSTATEENCRYPTED and ScrollTop,
                            // are sent empty.
                            string StylesheetManager = "Content-Disposition: form-data; name=\"StylesheetManager_TSSM\"" + "\r\n\r\n";
                            string ScriptManager = "Content-Disposition: form-data; name=\"ScriptManager_TSM\"" + "\r\n\r\n";
                            string separadorScriptManager = @";;System.Web.Extensions, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35:en:c9cbdec3-c810-4e87-846c-fb25a7c08002:ea597d4b:b25378d2";
                            string EVENTTARGET = "Content-Disposition: form-data; name=\"__EVENTTARGET\"" + "\r\n\r\n";
                            // __EVENTTARGET names the login button control, which makes the server
                            // handle the post as a click on that button.
                            string EVENTTARGETContent = @"dnn$ctr$Login$Login_DNN$cmdLogin";
                            string EVENTARGUMENT = "Content-Disposition: form-data; name=\"__EVENTARGUMENT\"" + "\r\n\r\n";
                            string KeyVIEWSTATE = "Content-Disposition: form-data; name=\"__VIEWSTATE\"" + "\r\n\r\n";
                            string KeyVIEWSTATEGENERATOR = "Content-Disposition: form-data; name=\"__VIEWSTATEGENERATOR\"" + "\r\n\r\n";
                            string KeyVIEWSTATEENCRYPTED = "Content-Disposition: form-data; name=\"__VIEWSTATEENCRYPTED\"" + "\r\n\r\n";
                            string KeyEVENTVALIDATION = "Content-Disposition: form-data; name=\"__EVENTVALIDATION\"" + "\r\n\r\n";
                            string KeyUsername = "Content-Disposition: form-data; name=\"dnn$ctr$Login$Login_DNN$txtUsername\"" + "\r\n\r\n";
                            string ContenidoUsername = usuarioAdresXml;
                            string KeyPassword = "Content-Disposition: form-data; name=\"dnn$ctr$Login$Login_DNN$txtPassword\"" + "\r\n\r\n";
                            string ContenidoPassword = claveAdresXml;
                            string KeyScrollTop = "Content-Disposition: form-data; name=\"ScrollTop\"" + "\r\n\r\n";
                            string KeydnnVariable = "Content-Disposition: form-data; name=\"__dnnVariable\"" + "\r\n\r\n";
                            string ContenidodnnVariable = "`{`__scdoff`:`1`}";

                            // Creando los parámetros...
                            paramsPost = inicioFormulario + StylesheetManager + separadorCampos + ScriptManager + separadorScriptManager + separadorCampos + EVENTTARGET + EVENTTARGETContent + separadorCampos + EVENTARGUMENT + separadorCampos + KeyVIEWSTATE + VIEWSTATE + separadorCampos + KeyVIEWSTATEGENERATOR + VIEWSTATEGENERATOR + separadorCampos + KeyVIEWSTATEENCRYPTED + separadorCampos + KeyEVENTVALIDATION + EVENTVALIDATION + separadorCampos + KeyUsername + ContenidoUsername + separadorCampos + KeyPassword + ContenidoPassword + separadorCampos + KeyScrollTop + separadorCampos + KeydnnVariable + ContenidodnnVariable + finFormulario;

                            // Peticion POST con parámetros
                            html = PaginaWeb.HacerPostRequestPaginaWeb<string>(UrlLoginAdres, "image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/x-shockwave-flash, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, application/x-ms-application, application/x-ms-xbap, application/vnd.ms-xpsdocument, application/xaml+xml, application/x-silverlight, */*", "es", "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1; InfoPath.2; .NET CLR 2.0.50727; .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729; MS-RTC LM 8)", tiempoEsperaActual, paramsPost, UrlLoginAdres, "multipart/form-data; boundary=----WebKitFormBoundary9N8fE77e2UaVWZix", "no-cache", ref cookie, ref httpResponse, ref cookieContainer, false);

                            // The answer to the POST is checked like the page of the GET: a refused
                            // login shows its error text there.
                            mensajeError = MensajeError.ValidarTipoError(html, false);
                            // The outcome of the POST replaces any state left by the GET on the
                            // instance.
                            ErrorId = mensajeError.ErrorCodigo;
                            ErrorMensaje = mensajeError.ErrorMensaje;

                            if (ErrorId != 0)
                            {
                                BloquearParametros(EpsCodigo, 1, ConexionString);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while building or sending the POST blocks the row, so
                            // Consulta returns an error for it until GuardarParametros saves
                            // credentials again.
                            mensajeError = MensajeError.ValidarTipoError($"Falló procesoLoginAdresXml login: {ex.Message}", true);
                            ErrorId = mensajeError.ErrorCodigo;
                            ErrorMensaje = mensajeError.ErrorMensaje;

                            BloquearParametros(EpsCodigo, 1, ConexionString);
                        }
                    }
                }
                else
                {
                    // Empty credentials are reported without blocking the row.
                    mensajeError = MensajeError.ValidarTipoError("Falló Login Adres usuario y/o clave vacíos", false);
                    ErrorId = mensajeError.ErrorCodigo;
                    ErrorMensaje = mensajeError.ErrorMensaje;
                }
            }
            catch (Exception ex)
            {
                mensajeError = MensajeError.ValidarTipoError($"Falló Login Adres:{ex.Message}", true);
                ErrorId = mensajeError.ErrorCodigo;
                ErrorMensaje = mensajeError.ErrorMensaje;

                BloquearParametros(EpsCodigo, 1, ConexionString);
            }

            return mensajeError;
        }

        /// <summary>
        /// Proceso login en adresXml para consumir su servicio de consulta ADRESBDUA usando Playwright
        /// </summary>
        public async Task<MensajeError> procesoLoginAdresXmlPlaywrightAsync(string EpsCodigo, string usuarioAdresXml, string claveAdresXml, string ConexionString, IPage page)
        {
            // Unlike the HTTP version, this method leaves ErrorId and ErrorMensaje on the instance
            // untouched, and the result is only in the returned message.
            MensajeError mensajeError = MensajeError.ValidarTipoError("", false);

            try
            {
                if (!string.IsNullOrEmpty(usuarioAdresXml) && !string.IsNullOrEmpty(claveAdresXml))
                {
                    if (mensajeError.ErrorCodigo == 0)
                    {
                        try
                        {
                            // Waits up to 120000 ms, two minutes, for the page's load event.
                            // Cookies stay in the page's browser context, so no ref parameters are
                            // needed.
                            await page.GotoAsync(UrlLoginAdres, new PageGotoOptions { Timeout = 120000, WaitUntil = WaitUntilState.Load });
                            string html = await page.ContentAsync();

                            // If the page already shows the logout link, the session counts as
                            // logged in, and the starting no-error message is returned without
                            // filling the form.
                            if (html.Contains("Cerrar sesión</a>"))
                                return mensajeError;

                            // Llenar los campos de usuario y contraseña
                            await page.FillAsync("input[name='dnn$ctr$Login$Login_DNN$txtUsername']", usuarioAdresXml);
                            await page.FillAsync("input[name='dnn$ctr$Login$Login_DNN$txtPassword']", claveAdresXml);

                            // Clicking inside RunAndWaitForNavigationAsync starts the wait for
                            // navigation before the click, so a fast post-back is not missed. The
                            // click itself may wait up to 60000 ms for the button.
                            await page.RunAndWaitForNavigationAsync(async () =>
                            {
                                await page.ClickAsync("#dnn_ctr_Login_Login_DNN_cmdLogin", new PageClickOptions { Timeout = 60000 });
                            }, new PageRunAndWaitForNavigationOptions { WaitUntil = WaitUntilState.Load });

                            // Busca la opción de "Cerrar sesión"
                            await page.QuerySelectorAsync("a[title='Cerrar sesión']");

                            // The html after the post-back is checked the same way as in the HTTP
                            // login, and a reported error blocks the row for query type 1.
                            html = await page.ContentAsync();
                            mensajeError = MensajeError.ValidarTipoError(html, false);

                            if (mensajeError.ErrorCodigo != 0)
                            {
                                BloquearParametros(EpsCodigo, 1, ConexionString);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A timeout or a missing field also blocks the row, as in the HTTP
                            // POST step.
                            mensajeError = MensajeError.ValidarTipoError($"Falló Login Adres, excepción: {ex.Message}", true);
                            BloquearParametros(EpsCodigo, 1, ConexionString);
                        }
                    }
                }
                else
                {
                    mensajeError = MensajeError.ValidarTipoError("Falló Login Adres usuario y/o clave vacíos", false);
                }
            }
            catch (Exception ex)
            {
                mensajeError = MensajeError.ValidarTipoError($"Falló Login Adres:{ex.Message}", true);
                BloquearParametros(EpsCodigo, 1, ConexionString);
            }

            return mensajeError;
        }

        /// <summary>
        /// Este metodo me devuelve el value dentro del html de los campos: VIEWSTATE, EVENTVA y VIEWSTATEGENERATOR
        /// </summary>
        public static string ObtenerDatosHtmlView(String html, String Inicio, String InicioValor, String finValor, bool remplazarDatos = false)
        {
            int inicio;
            int fin;
            string obtenerPartedeHtml;

            // Searches start at index 1, so a match at position 0 is not found. If Inicio is
            // absent, IndexOf gives -1 and Substring throws ArgumentOutOfRangeException, which the
            // callers' catch blocks receive.
            inicio = html.IndexOf(Inicio, 1);
            // Keeps the html from the field name onward, minus its last character.
            obtenerPartedeHtml = html.Substring(inicio, html.Length - inicio - 1);
            inicio = obtenerPartedeHtml.IndexOf(InicioValor, 1);
            fin = obtenerPartedeHtml.IndexOf(finValor, 1);
            // The offsets assume InicioValor is value= followed by a quote: the start skips those
            // 7 characters, and the length stops two characters before finValor, dropping the
            // closing quote and one space. For the tail value="abc" />, with value= at 0 and /> at
            // 12, Substring(7, 12 - 0 - 9) gives abc. finValor must be the first match after the
            // name.
            obtenerPartedeHtml = obtenerPartedeHtml.Substring(inicio + 7, fin - inicio - 9);

            //reemplaza caracteres
            if (remplazarDatos)
            {
                // Percent-encodes +, /, : and = as %2B, %2F, %3A and %3D, and leaves every other
                // character as it is.
                obtenerPartedeHtml = obtenerPartedeHtml.Replace("+", "%2B");
                obtenerPartedeHtml = obtenerPartedeHtml.Replace("/", "%2F");
                obtenerPartedeHtml = obtenerPartedeHtml.Replace(":", "%3A");
                obtenerPartedeHtml = obtenerPartedeHtml.Replace("=", "%3D");
            }

            return obtenerPartedeHtml;
        }
    }
}
