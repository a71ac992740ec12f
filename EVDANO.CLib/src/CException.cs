using System;
using System.Collections.Generic;

namespace EVDANO.CLib
{
    public class CException
    {
        /// <summary>
        /// Mensaje para mostrar en la web: los mensajes de la excepción y de sus internas, uno por
        /// línea separados por &lt;br /&gt;.
        /// </summary>
        public static string getWebMessage(Exception ex)
        {
            List<string> mensajes = new List<string>();
            for (Exception actual = ex; actual != null; actual = actual.InnerException)
            {
                mensajes.Add(actual.Message);
            }
            return string.Join("<br />", mensajes);
        }
    }
}
