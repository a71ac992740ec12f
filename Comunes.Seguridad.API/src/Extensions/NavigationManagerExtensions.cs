/*
 * Sends the Blazor user to the app's Login page with a full page reload, carrying the current
 * absolute address as an escaped returnUrl query value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

namespace Comunes.Seguridad.API.Extensions
{
    public static class NavigationManagerExtensions
    {
        public static void RedirectToLogin(this NavigationManager navigationManager, ILogger logger)
        {

            var uri = navigationManager.Uri;
            var returnUrl = $"?returnUrl={Uri.EscapeDataString(uri)}";
            // No returnUrl is added for the base address or for any address containing "/log" in
            // any letter case, so the login page is not sent back to itself.
            if (uri == "/" || uri == navigationManager.BaseUri || uri.ToLower().Contains("/log") )
                returnUrl = "";

            var redirect = $"{navigationManager.BaseUri}Login{returnUrl}"; ;
            if( logger != null)
                logger.LogInformation("ZalvaZoWebAppHelper.RedirectToLogin: Redirigiendo a {redirect}; url={url}; uri={uri}; baseUri={baseUri}", redirect, uri, navigationManager.Uri, navigationManager.BaseUri);
            navigationManager.NavigateTo(redirect, true);
        }
    }
}
