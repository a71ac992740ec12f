/*
 * Looks up localized resource strings by language only, falls back to English when the lookup
 * throws, and fills placeholders with string.Format.
 */
using System.Globalization;
using System.Resources;

namespace Comunes.Servicio.Extensions;

public static class ResourceExtensions
{
    public static string GetString(this ResourceManager resourceManager, string name, params object[] parameters)
    {
        return resourceManager.GetString(name, CultureInfo.CurrentCulture, parameters);
    }

    public static string GetString(this ResourceManager resourceManager, string name, CultureInfo cultureInfo, params object[] parameters)
    {
        // Keeps only the first two letters of the culture name, e.g. es-CO becomes es.
        cultureInfo = CultureInfo.GetCultureInfo(cultureInfo.Name.Substring(0, 2));

        string str;
        try { str = resourceManager?.GetString(name, cultureInfo) ?? string.Empty; }
        catch { str = resourceManager?.GetString(name, CultureInfo.GetCultureInfo("en")) ?? string.Empty; }

        return FormatMessage(str,parameters);
    }

    public static string FormatMessage(string message, params object[] parameters)
    {
        // Without parameters the text is returned unformatted, so literal braces are not parsed.
        if (parameters == null || parameters.Length == 0)
        {
            return message;
        }
        return string.Format(message, parameters);
    }
}
