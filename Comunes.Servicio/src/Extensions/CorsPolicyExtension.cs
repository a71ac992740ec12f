/*
 * Builds a CORS policy from the comma-separated "Origins" setting. It allows any origin when that
 * key is absent, allows any HTTP method, and accepts only a fixed list of request headers.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.Configuration;

namespace Comunes.Servicio.Extensions
{
    public static class CorsPolicyExtension
    {
        public static CorsPolicy GetCorsPolicy(this IConfiguration configuration)
        {
            var origins = configuration.GetValue<string>("Origins");
            var originsSplit = origins?.Split(",");
            var builder = new CorsPolicyBuilder();

            // An empty setting splits into one empty entry, so only a missing key reaches
            // AllowAnyOrigin. Entries are not trimmed of spaces.
            if (originsSplit == null || originsSplit.Length == 0)
                builder = builder.AllowAnyOrigin();
            else
                builder = builder.WithOrigins(originsSplit);

            return builder
                .WithHeaders("Accept", "Content-Type", "Access-Control-Allow-Credentials", "Token", "TokenValue", "UrlValue", "UrlCaller")
                .AllowAnyMethod()
                .Build();
        }
    }
}
