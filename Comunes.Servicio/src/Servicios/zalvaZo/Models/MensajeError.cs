/*
 * Maps error text from page scraping and internal failures to a numeric code and a Spanish message
 * for the caller. ValidarTipoError tests the text against fixed fragments in a fixed order and
 * returns the first match, so the order decides the result when one text contains several
 * fragments. Matching is ordinal and case-sensitive, codes are reused across different causes, and
 * code 0 with an empty message means nothing matched.
 */
namespace Servicios.zalvaZo.Models;

/// <summary>
/// Result carrier holding the code and the user-facing message; each call creates a new instance.
/// </summary>
public class MensajeError
{
    /// <summary>
    /// Numeric error code; 0 means no known fragment matched, and 100 marks exceptions and
    /// connection failures.
    /// </summary>
    public int ErrorCodigo { get; set; }
    public string ErrorMensaje { get; set; }
     
    private static readonly Dictionary<string, MensajeError> tiposDeError = new Dictionary<string, MensajeError>
    {
        { "Estamos en proceso de actualización", new MensajeError { ErrorCodigo = 1, ErrorMensaje = "Página Adres en proceso de actualización" } }
    };

    /// <summary>
    /// When EsExcepcion is false, htmlError must not be null, since Contains is called on it.
    /// </summary>
    public static MensajeError ValidarTipoError(string htmlError,bool EsExcepcion)
    {
        // Exception text is passed through unchanged with code 100, skipping all fragment checks.
        if(EsExcepcion)
        {
            return new MensajeError { ErrorCodigo = 100, ErrorMensaje = htmlError }; 
        }
        // Code 1 also comes from the MANTENIMIENTO PROGRAMADO check further down.
        if (htmlError.Contains("Estamos en proceso de actualización")) 
        { 
            return new MensajeError { ErrorCodigo = 1, ErrorMensaje = "Página Adres en proceso de actualización" }; 
        }

        // Any text containing this fragment gets code 2, whichever page produced it.
        if(htmlError.Contains("página no está disponible"))
        {
            return new MensajeError { ErrorCodigo = 2, ErrorMensaje = "Servicio de consulta a la registraduría no disponible." };
        } 
        
        if(htmlError.Contains("problemas login adres"))
        {
            return new MensajeError { ErrorCodigo = 3, ErrorMensaje = "No se pudo hacer login en la página de adres" };
        }

        // The shorter fragment drops the first letter, so both Contraseña and contraseña match
        // despite the case-sensitive search.
        if(htmlError.Contains("Tu Contraseña caduc") || htmlError.Contains("ontraseña caduc"))
        {
            return new MensajeError { ErrorCodigo = 21, ErrorMensaje = "La contraseña Xml caducó" };  
        }

        // Either wording of a failed sign-in yields code 22.
        if(htmlError.Contains("Ha fallado el inicio de ses") || htmlError.Contains("El inicio de sesión ha fallado"))
        {
            return new MensajeError { ErrorCodigo = 22, ErrorMensaje = "Los parámetros de usuario y/o clave adres Xml no son correctos." };
        }
        if(htmlError.Contains("Esta cuenta ha sido bloqueada"))
        {
            return new MensajeError { ErrorCodigo = 23, ErrorMensaje = "La cuenta ha sido bloqueada por intentos fallidos" };
        }
        
        // Code 5 is shared with several page-unavailable checks below, so it alone does not tell
        // which failure occurred.
        if(htmlError.Contains("Error al consultar base de datos Zalvazo"))
        {
            return new MensajeError { ErrorCodigo = 5, ErrorMensaje = "Error al consultar base de datos Zalvazo" };
        }

        // Code 6 here is also used for missing identification fields and login problems further
        // down.
        if(htmlError.Contains("Servicio de consulta de compensación no disponible"))
        {
            return new MensajeError { ErrorCodigo = 6, ErrorMensaje = "Servicio de consulta de compensación no disponible" };
        }

        // These fragments have no accents, so text with accented words such as Número does not
        // match this check.
        if(htmlError.Contains("Numero identificacion Obligatorio"))
        {
            return new MensajeError { ErrorCodigo = 6, ErrorMensaje = "El campo <Número de documento> es obligatorio para realizar la consulta" };
        }

        if(htmlError.Contains("Tipo identificacion Obligatorio"))
        {
            return new MensajeError { ErrorCodigo = 6, ErrorMensaje = "El campo <Tipo de documento> es obligatorio para realizar la consulta" }; 
        }
        // A document absent from the data source yields code 4, distinct from the invalid-document
        // codes 9 and 21.
        if(htmlError.Contains("El número de documento no se encuentra en la base de datos"))
        {
            return new MensajeError { ErrorCodigo = 4, ErrorMensaje = "No se han encontrado registros para la información ingresada" };
        }

        if(htmlError.Contains("Cambios pagina Certificado CC"))
        {
            return new MensajeError { ErrorCodigo = 40, ErrorMensaje = "Se encontró un cambio inesperado en la página, podría ser transitorio, nuestro equipo va a realizar una revisión." }; 
        }

        // Codes 40, 42 and 43 come from certificate and registry page failures; 41 is not produced
        // here.
        if(htmlError.Contains("No se genero el archivo PDF"))
        {
            return new MensajeError { ErrorCodigo = 42, ErrorMensaje = "Se genero un problema al obtener los datos del Certificado PDF" }; 
        }
        
        if(htmlError.Contains("No se pudo ingresar a la pagina de registraduria"))
        {
            return new MensajeError { ErrorCodigo = 43, ErrorMensaje = "Se genero un problema al ingresar a la pagina de registraduria nacional" }; 
        }
        
        
        /*------Busqueda para la vieja versión de adres-*/ 

        if(htmlError.Contains("The service is unavailable")) 
        { 
            // Reached only when no earlier fragment matched, so the newer-page messages take
            // precedence.
            return new MensajeError { ErrorCodigo = 5, ErrorMensaje = "Página Adres no disponible" }; 
        } 

        if(htmlError.Contains("Server is too busy")) 
        { 
            return new MensajeError { ErrorCodigo = 5, ErrorMensaje = "Página Adres no disponible" }; 
        } 

        // The fragment stops at contrase, so both accented and unaccented spellings of the word
        // match.
        if(htmlError.Contains("Diligencie su nombre de Usuario y la contrase")) 
        { 
            return new MensajeError {ErrorCodigo = 6, ErrorMensaje = "No se pudo hacer login en la página de Adres" }; 
        }

        if(htmlError.Contains("Login Adres usuario y/o clave vacíos"))
        {
            return new MensajeError {ErrorCodigo = 6, ErrorMensaje = "No se pudo hacer login en la página de Adres" }; 
        }  
        
        // English and Spanish forms of the HTTP 500 text both map to code 5.
        if(htmlError.Contains("(500) Internal Server Error"))
        {
            return new MensajeError { ErrorCodigo = 5, ErrorMensaje = "Página Adres no disponible" }; 
        }

        if(htmlError.Contains("(500) Error interno del servidor"))
        {
            return new MensajeError { ErrorCodigo = 5, ErrorMensaje = "Página Adres no disponible" }; 
        }

        // Any text containing (404) counts, not only HTTP status lines.
        if(htmlError.Contains("(404)"))
        {
            return new MensajeError { ErrorCodigo = 5, ErrorMensaje = "Página Adres no disponible" }; 
        }

        if(htmlError.Contains("MANTENIMIENTO PROGRAMADO"))
        {
            return new MensajeError { ErrorCodigo = 1, ErrorMensaje = "Página Adres en proceso de actualización" }; 
        } 
        
        if(htmlError.Contains("Número de Documento no Valido"))
        {
            return new MensajeError { ErrorCodigo = 9, ErrorMensaje = "El número de documento a consultar es inválido" }; 
        }

        // Code 10 carries a message telling the user to try again.
        if(htmlError.Contains("Su token ha caducado"))
        {
            return new MensajeError { ErrorCodigo = 10, ErrorMensaje = "Su token ha caducado Adres. Intente nuevamente" }; 
        }
                
        // Must stay before the Documentos Obligatorio check, because this fragment contains that
        // one and would otherwise get code 11.
        if(htmlError.Contains("Tipo Documentos Obligatorio"))
        { 
            return new MensajeError { ErrorCodigo = 14, ErrorMensaje = "Se debe ingresar el tipo de documento para consultar al afiliado." };
        }  

        if(htmlError.Contains("Documentos Obligatorio"))
        { 
            return new MensajeError { ErrorCodigo = 11, ErrorMensaje = "Falló la creación del afiliado BDUA" }; 
        }
                
        if(htmlError.Contains("Error creacion afiliadoBDUA"))
        {
            return new MensajeError { ErrorCodigo = 12, ErrorMensaje = "Falló la creación del afiliado BDUA" };
        }
                
        if(htmlError.Contains("Grupo Familiar consultado no corresponde"))
        {
            return new MensajeError { ErrorCodigo = 13, ErrorMensaje = "Grupo Familiar consultado no corresponde" };
        }
                
        // An unknown document type gives code 15, separate from the missing-type code 14.
        if(htmlError.Contains("Error Tipo Documentos ingresados"))
        {
            return new MensajeError { ErrorCodigo = 15, ErrorMensaje = "El tipo de documento a consultar no existe" }; 
        } 
                
        if(htmlError.Contains("Error con afiliadoBDUACreado"))
        {
            return new MensajeError { ErrorCodigo = 16, ErrorMensaje = "Se genero un Error al crear el afiliado BDUA" }; 
        }
                
        if(htmlError.Contains("Error consulta cache"))
        {
            return new MensajeError { ErrorCodigo = 18, ErrorMensaje = "Se genero un Error al crear el consultar la cache del afiliado." }; 
        } 
                
        if(htmlError.Contains("Error Registro Soporte"))
        { 
            return new MensajeError { ErrorCodigo = 19, ErrorMensaje = "Se genero un Error al guardar el soporte del afiliado." }; 
        }
                
        if(htmlError.Contains("Error Ruta Soporte"))
        {
            return new MensajeError { ErrorCodigo = 20, ErrorMensaje = "Se genero un Error al consultar la ruta del soporte en donde se guardara el soporte del afiliado" }; 
        }                
        // Captcha failures give code 30, with a retry prompt in the message.
        if(htmlError.Contains("Error resolver captcha"))
        { 
            return new MensajeError { ErrorCodigo = 30, ErrorMensaje = "Falló reconocimiento captcha. Intente nuevamente" }; 
        }

        // Connection failures reuse code 100, the same code as the EsExcepcion path.
        if(htmlError.Contains("No es posible conectar con el servidor remoto"))
        {
            return new MensajeError { ErrorCodigo = 100, ErrorMensaje = "Los tiempos de respuesta de las páginas de consulta no son adecuados. Por favor intente nuevamente" }; 
        }

        // Code 21 here differs in meaning from the expired-password code 21 above; codes 22 and 23
        // below are reused in the same way.
        if(htmlError.Contains("Número de Identificación no es válido"))
        {
            return new MensajeError { ErrorCodigo = 21, ErrorMensaje = "El Número de Documento de Identificación consultado no es válido. " }; 
        }  
        // GET and POST request failures both collapse into code 22.
        if(htmlError.Contains("Fallo HacerGetRequestPaginaWeb"))
        {
            return new MensajeError { ErrorCodigo = 22, ErrorMensaje = "Se genero un Error al realizar la consulta de la pagina." }; 
        } 
        if(htmlError.Contains("Fallo HacerPostRequestPaginaWeb"))
        {
            return new MensajeError { ErrorCodigo = 22, ErrorMensaje = "Se genero un Error al realizar la consulta de la pagina." }; 
        } 

        // The DNP creation failure uses code 23, which also labels a blocked account earlier.
        if(htmlError.Contains("Error creacion afiliadoDNP"))
        {
            return new MensajeError {ErrorCodigo = 23, ErrorMensaje = "Falló la creación del afiliado DNP" }; 
        }
        if(htmlError.Contains("Esta cuenta ha sido bloqueada"))
        {
            return new MensajeError { ErrorCodigo = 24, ErrorMensaje = "La cuenta ha sido bloqueada por intentos fallidos" };
        }
        if(htmlError.Contains("Tu Contraseña caduc") || htmlError.Contains("ontraseña caduc"))
        {
            return new MensajeError { ErrorCodigo = 25, ErrorMensaje = "La contraseña Xml caducó" };
        }
        if(htmlError.Contains("Ha fallado el inicio de ses") || htmlError.Contains("El inicio de sesión ha fallado"))
        {
            return new MensajeError { ErrorCodigo = 26, ErrorMensaje = "Los parámetros de usuario y / o clave Adres Xml no son correctos" };
        }
        // Unconfigured keys get code 27, with the fragment itself returned as the message.
        if(htmlError.Contains("Claves sin configurar en administrador de claves"))
        {
            return new MensajeError { ErrorCodigo = 27, ErrorMensaje = "Claves sin configurar en administrador de claves" };
        }
        // Codes 28 and 29 separate a support that is not found from a failed folder lookup.
        if(htmlError.Contains("Error Consulta Soporte"))
        {
            return new MensajeError { ErrorCodigo = 28, ErrorMensaje = "El soporte ingresado no se encuentra registrado" }; 
        }
        if(htmlError.Contains("Error Soporte Carpeta"))
        {
            return new MensajeError { ErrorCodigo = 29, ErrorMensaje = "Error al buscar la ruta donde se encuentra el soporte." }; 
        }
        // Codes 31 to 33 belong to the BDEX checks.
        if(htmlError.Contains("Afiliado consultado no corresponde"))
        {
            return new MensajeError { ErrorCodigo = 31, ErrorMensaje = "EL afiliado BDEX ingresado no corresponde." };
        }
        if(htmlError.Contains("Error creacion afiliadoBDEX"))
        {
            return new MensajeError { ErrorCodigo = 32, ErrorMensaje = "Falló la creación del afiliado BDEX." };
        }
        if(htmlError.Contains("Error CaptchaBDEX"))
        {
            return new MensajeError { ErrorCodigo = 33, ErrorMensaje = "Error al ingresar el captcha, El codigo ingresado no es valido." };
        }

        // No fragment matched, so the result carries code 0 and an empty message.
        return new MensajeError { ErrorCodigo = 0, ErrorMensaje = "" }; 
    }
}
