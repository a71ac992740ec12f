using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Comunes.Servicio.Extensions
{
    public static class LocalizationExtension
    {
        public static void ConfigureRequestLocalization(this IServiceCollection services)
        {
            // The first culture is the default; keep es-CO at index 0.
            var cultures = new[]
            {
                    new System.Globalization.CultureInfo("es-CO"),
                    new System.Globalization.CultureInfo("en")
                };

            services.Configure<RequestLocalizationOptions>(options =>
            {
                // State what the default culture for your application is. This will be used if no specific culture
                // can be determined for a given request.
                options.DefaultRequestCulture = new RequestCulture(cultures[0]);

                // You must explicitly state which cultures your application supports.
                // These are the cultures the app supports for formatting numbers, dates, etc.
                options.SupportedCultures = cultures;

                // These are the cultures the app supports for UI strings, i.e. we have localized resources for.
                options.SupportedUICultures = cultures;

                // Runs before the built-in providers, so the first Accept-Language entry wins over
                // query and cookie. Quality suffixes such as ";q=0.9" stay in the name.
                options.AddInitialRequestCultureProvider(new CustomRequestCultureProvider(context => {
                    var requestCulture = context.Request.Headers["Accept-Language"].ToString().Split(',').FirstOrDefault();
                    // Without the header, the query string, the cookie and then the default culture decide.
                    if (string.IsNullOrEmpty(requestCulture)) return Task.FromResult<ProviderCultureResult>(null);
                    return Task.FromResult(new ProviderCultureResult(requestCulture, requestCulture));
                }));
            });
        }

        public static void SetCulture(this IConfiguration configuration, string cultureName, bool setDefaultThread)
        {
            // Empty name falls back to "Session:Culture" in config, else "es-CO". An unknown name
            // makes GetCultureInfo throw.
            cultureName = string.IsNullOrEmpty(cultureName) ? configuration.GetValue<string>("Session:Culture", "es-CO") : cultureName;
            var culture = System.Globalization.CultureInfo.GetCultureInfo(cultureName);

            System.Globalization.CultureInfo.CurrentCulture = culture;
            System.Globalization.CultureInfo.CurrentUICulture = culture;

            // Default thread cultures also reach threads started later, not only the current flow.
            if (setDefaultThread)
            {
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
            }
        }

        /// <summary>
        /// Only authenticated claims identities with a Locality claim change the culture, and only
        /// for the current flow.
        /// </summary>
        public static void SetCulture(this IConfiguration configuration, IIdentity identity)
        {
            if (identity == null || !identity.IsAuthenticated)
                return;

            if (identity is ClaimsIdentity claimsIdentity)
            {
                var localityClaim = claimsIdentity.Claims.FirstOrDefault(x => x.Type == ClaimTypes.Locality);
                if (localityClaim != null)
                {
                    configuration.SetCulture(localityClaim.Value, false);
                }
            }
        }
    }
}
