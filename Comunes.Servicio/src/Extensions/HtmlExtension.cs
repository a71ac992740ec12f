/*
 * Turns plain text into a Blazor markup fragment: each nonblank CRLF-separated line is
 * HTML-encoded and followed by a <br /> tag.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Net;
using System.Text;

namespace Comunes.Servicio.Extensions
{
    public static class HtmlExtension
    {
        public static RenderFragment ConvertTextToHtmlString(this string text)
        {
            // Only "\r\n" separates lines, so text using bare "\n" stays one line. Example:
            // "a\r\n\r\nb<" gives "a <br />" and "b&lt; <br />".
            string[] lineas = text.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder textoHtml = new StringBuilder();

            foreach (var linea in lineas)
            {
                if (!string.IsNullOrWhiteSpace(linea))
                {
                    textoHtml.AppendLine($"{WebUtility.HtmlEncode(linea)} <br />");
                }
            }

            return new RenderFragment((builder) =>
            {
                builder.AddMarkupContent(0, textoHtml.ToString());
            });
        }
    }
}
