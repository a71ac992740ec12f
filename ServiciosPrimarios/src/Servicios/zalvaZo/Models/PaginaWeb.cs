using System.IO;
using System.Net;
using System.Text;

namespace ZalvaZo.Comunes
{
    /// <summary>
    /// Peticiones GET y POST a una página web que conservan la sesión: las cookies van y vuelven
    /// por ref en el CookieContainer. Los fallos de red se lanzan como excepción al llamador.
    /// </summary>
    public class PaginaWeb
    {
        /// <summary>
        /// GET de la página; devuelve su html (también en html por ref).
        /// </summary>
        public static string HacerGetRequestPaginaWeb(string url, string accept, string acceptLanguage, string userAgent, int tiempoEspera, ref string html, ref CookieCollection cookie, ref HttpWebResponse httpResponse, ref CookieContainer cookieContainer, bool permitirRedireccion)
        {
            HttpWebRequest request = CrearPeticion(url, accept, acceptLanguage, userAgent, tiempoEspera, ref cookieContainer, permitirRedireccion);
            request.Method = "GET";
            html = LeerRespuesta(request, ref cookie, ref httpResponse);
            return html;
        }

        /// <summary>
        /// POST de paramsPost con el tipo de contenido dado; devuelve el cuerpo de la respuesta.
        /// </summary>
        public static T HacerPostRequestPaginaWeb<T>(string url, string accept, string acceptLanguage, string userAgent, int tiempoEspera, string paramsPost, string referer, string contentType, string cacheControl, ref CookieCollection cookie, ref HttpWebResponse httpResponse, ref CookieContainer cookieContainer, bool permitirRedireccion)
        {
            HttpWebRequest request = CrearPeticion(url, accept, acceptLanguage, userAgent, tiempoEspera, ref cookieContainer, permitirRedireccion);
            request.Method = "POST";
            request.Referer = referer;
            request.ContentType = contentType;
            request.Headers[HttpRequestHeader.CacheControl] = cacheControl;
            byte[] datos = Encoding.UTF8.GetBytes(paramsPost);
            request.ContentLength = datos.Length;
            using (Stream cuerpo = request.GetRequestStream())
            {
                cuerpo.Write(datos, 0, datos.Length);
            }
            return (T)Convert.ChangeType(LeerRespuesta(request, ref cookie, ref httpResponse), typeof(T));
        }

        private static HttpWebRequest CrearPeticion(string url, string accept, string acceptLanguage, string userAgent, int tiempoEspera, ref CookieContainer cookieContainer, bool permitirRedireccion)
        {
            cookieContainer ??= new CookieContainer();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Accept = accept;
            request.Headers[HttpRequestHeader.AcceptLanguage] = acceptLanguage;
            request.UserAgent = userAgent;
            request.Timeout = tiempoEspera;
            request.CookieContainer = cookieContainer;
            request.AllowAutoRedirect = permitirRedireccion;
            return request;
        }

        private static string LeerRespuesta(HttpWebRequest request, ref CookieCollection cookie, ref HttpWebResponse httpResponse)
        {
            httpResponse = (HttpWebResponse)request.GetResponse();
            cookie = httpResponse.Cookies;
            using (StreamReader lector = new StreamReader(httpResponse.GetResponseStream()))
            {
                return lector.ReadToEnd();
            }
        }
    }
}
