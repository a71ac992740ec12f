/*
 * Sets up JWT-bearer and cookie authentication for an API in the service container. It registers a
 * Swagger document with a Bearer scheme, the user manager, the authorization result handler, token
 * validation rules, an optional ValidIP policy and the app's DbContext. Both public entry points
 * add authorization and then call one shared private method, so they differ only in whether the
 * ValidIP policy is registered. Tokens are validated against the key, issuers and audiences read
 * from the JWTSettings section. The bearer events only log and never change the outcome.
 */
using Comunes.Seguridad.API.Helpers;
using Comunes.Servicio.Extensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using EVDANO.CLib;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Identity;
using System.Linq;
using Microsoft.OpenApi.Models;
using Comunes.Seguridad.API.Models;
using Microsoft.Extensions.Options;

namespace Comunes.Seguridad.API.Extensions
{
    public static class ProgramExtensions
    {
        /// <summary>
        /// Adds a Swagger generator with one document and an HTTP Bearer scheme. It returns early
        /// when any registered service type name contains "SwaggerGen", so calling it again,
        /// directly or through either authentication entry point, does not add a second generator.
        /// </summary>
        public static void AddSwagger(this IServiceCollection services, string title, string version = "v1")
        {
            if( services.Any(x => x.ServiceType.Name.Contains("SwaggerGen")))
            {
                return;
            }

            services.AddSwaggerGen(c =>
            {
                // Configuración básica de Swagger
                c.SwaggerDoc(version, new OpenApiInfo { Title = title, Version = version });

                // Configuración para JWT
                c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    Description = "Autenticación HTTP Bearer con un token JWT.",
                    Type = SecuritySchemeType.Http,
                    Scheme = "Bearer",
                    BearerFormat = "JWT"
                });
                // Requires the Bearer scheme on every operation, so Swagger UI sends the entered
                // token on each call. The scope list is empty because HTTP bearer schemes use no
                // scopes.
                c.AddSecurityRequirement(new OpenApiSecurityRequirement
                {
                  {
                      new OpenApiSecurityScheme
                      {
                          Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "Bearer" }
                      },
                      new List<string>()
                  }
                });

                // Agrega otros esquemas de seguridad si es necesario (por ejemplo, API Key, OAuth2, cookies, etc.)
            });

        }


        /// <summary>
        /// Registers authorization without extra policies, then the full authentication setup. T is
        /// an additional scoped service, and TContext is the database context bound to the
        /// DefaultConnection connection string.
        /// </summary>
        public static IServiceCollection AddJwtAuthentication<T, TContext>(this IServiceCollection services, IConfiguration configuration, string title, string version = "v1")
            where T : class  where TContext : DbContext
        {
            return InternalAddJwtAuthentication<T, TContext>(services.AddAuthorization(), configuration, title, version);
        }

        // Shared private method for adding JWT authentication
        private static IServiceCollection InternalAddJwtAuthentication<T, TContext>(this IServiceCollection services, IConfiguration configuration, string title, string version)
            where T : class where TContext: DbContext
        {

            // This value is read directly from the JWTSettings section. If the section is absent
            // it is null, the validation parameters get a null key, issuers and audiences, and no
            // bearer token can pass.
            var jwtSettings = configuration.GetSection("JWTSettings").Get<JWTSettings>();


            // Configurar Swagger
            services.AddSwagger(title, version);

            // Agregar UserManager al grupo de servicios de forma escalable
            services.AddScoped<NEAPIUserManager>();

            // Add our custom AuthorizationMiddlewareResultHandler
            services.AddScoped<IAuthorizationMiddlewareResultHandler, NEAuthorizationMiddlewareResultHandler>();


            // Configuración de autenticación JWT y Cookies
            services.AddAuthentication(x =>
            {
                // Authentication and challenges default to JWT bearer, so the cookie scheme added
                // below applies only where a caller names it explicitly.
                x.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                x.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
            })
            .AddJwtBearer(options =>
                {
                // Configurar las opciones para JWT
                    options.ConfigureJwtBearerOptions(jwtSettings);
                })
            .AddCookie(op => {
                // Cookie sessions last one day, and sliding expiration renews a cookie once more
                // than half of that time has passed. Both a missing login and denied access lead
                // to /Login.
                op.ExpireTimeSpan = TimeSpan.FromDays(1);
                op.LoginPath = "/Login";
                op.AccessDeniedPath = "/Login";
                op.SlidingExpiration = true;

                // Evento para manejar el redireccionamiento cuando no está autenticado
                op.Events.OnRedirectToLogin = async context =>
                {
                    var logger = context.HttpContext.RequestServices.GetService<ILoggerFactory>()?.CreateLogger(CookieAuthenticationDefaults.AuthenticationScheme);
                    // Before redirecting, the handler clears the session and signs out of
                    // IdentityConstants.ApplicationScheme. Reading HttpContext.Session throws when
                    // session middleware is not configured.
                    logger?.LogWarning("Sesión expirada; RedirectUri={RedirectUri}", context.RedirectUri);

                    // Clear the session
                    context.HttpContext.Session.Clear();

                    // Desconectar el Cookie
                    await context.HttpContext.SignOutAsync(IdentityConstants.ApplicationScheme);

                    logger?.LogWarning("Redireccionando a Login; RedirectUri={RedirectUri}", context.RedirectUri);
                    // Replaces the default redirect with a plain one to RedirectUri. The cookie
                    // handler builds that value from LoginPath plus a ReturnUrl, for example
                    // /Login?ReturnUrl=%2Forders.
                    context.Response.Redirect(context.RedirectUri);
                };
            });
          

            // Configuración de servicios adicionales
            if (typeof(T) != typeof(NEAPIUserManager) && typeof(T) != typeof(Object))
                services.AddScoped<T>();

            // Automatically configure TContext as DbContext during DI container construction
            services.ConfigureDbContext<TContext>(configuration, "DefaultConnection");

            return services;
        }

        /// <summary>
        /// Add IP-based policy
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configuration"></param>
        /// <param name="title"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static IServiceCollection AddJwtAuthenticationIPPolicy<T, TContext>(this IServiceCollection services, IConfiguration configuration, string title, string version = "v1")
            where T : class
            where TContext : DbContext
        {
            // Works like AddJwtAuthentication, but the authorization options also receive the
            // ValidIP policy, which endpoints opt into by name.
            var s = services.AddAuthorization(options =>
            {
                AddValidIPPolicy(options);
                
            });
            return InternalAddJwtAuthentication<T, TContext>(s, configuration, title, version);
        }

        /// <summary>
        /// Policy "ValidIP" succeeds only when the IVerifyIP resolved for the current request
        /// returns true from its parameterless IsAuthorized. GetRequiredService throws if IVerifyIP
        /// is not registered.
        /// </summary>
        private static void AddValidIPPolicy(Microsoft.AspNetCore.Authorization.AuthorizationOptions options)
        {
            options.AddPolicy("ValidIP", policy =>
            {
                policy.RequireAssertion(context =>
                {
                    // Access the HttpContext from the AuthorizationHandlerContext
                    var httpContext = context.Resource as HttpContext;
                    // With endpoint routing the resource is the HttpContext. Any other resource,
                    // including null, raises an exception instead of simply failing the
                    // requirement.
                    if (httpContext == null)
                    {
                        throw new Exception("Invalid HttpContext");
                    }

                    // Resolve IVerifyIP from the DI container using HttpContext's RequestServices
                    var ipVerifyService = httpContext.RequestServices.GetRequiredService<Comunes.Seguridad.API.Models.IVerifyIP>();

                    // Call the IsAuthorized method to check if the request IP is valid
                    return ipVerifyService.IsAuthorized();
                });
            });
        }

        /// <summary>
        /// Metadata must come over HTTPS, and the validated token is kept in the authentication
        /// properties for later reading. The four events only log, and each token must have a valid
        /// signature, issuer, audience and lifetime.
        /// </summary>
        public static void ConfigureJwtBearerOptions(this JwtBearerOptions options, JWTSettings jwtSettings )
        {
            options.RequireHttpsMetadata = true;
            options.SaveToken = true;
            options.Events = new JwtBearerEvents
            {
                OnMessageReceived = context =>
                {
                    // Only whether a header exists and whether it starts with "Bearer " is logged,
                    // never its value. Returning without setting context.Token leaves token
                    // extraction to the handler.
                    var authHeader = context.Request.Headers.Authorization.ToString();
                    var logger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("JwtBearer");
                    logger.LogInformation("JWT bearer handler invoked; authorizationHeaderPresent={HeaderPresent}; bearerScheme={BearerScheme}",
                        !string.IsNullOrWhiteSpace(authHeader),
                        authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase));
                    return Task.CompletedTask;
                },
                OnAuthenticationFailed = context =>
                {
                    var errorLogger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("JwtBearer");
                    errorLogger.LogWarning("JWT validation failed; exception={ExceptionType}; message={Message}", context.Exception.GetType().Name, context.Exception.Message);
                    return Task.CompletedTask;
                },
                OnTokenValidated = context =>
                {
                    var tokenLogger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("JwtBearer");
                    tokenLogger.LogInformation("JWT validated; user={User}", context.Principal?.Identity?.Name ?? "Unknown");
                    return Task.CompletedTask;
                },
                OnChallenge = context =>
                {
                    var challengeLogger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("JwtBearer");
                    challengeLogger.LogWarning("JWT challenge; error={Error}; description={Description}", context.Error ?? "none", context.ErrorDescription ?? "none");
                    return Task.CompletedTask;
                }
            };

            // A ClockSkew of one second replaces the five-minute default, so a token whose exp is
            // 05:00 is rejected from 05:00:01 on.
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = jwtSettings?.EncodedSecretKey,
                ValidateAudience = true,
                ValidAudiences = jwtSettings?.ValidAudiences,
                ValidateIssuer = true,
                ValidIssuers = jwtSettings?.ValidIssuers,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromSeconds(1)
            };
        }

        /// <summary>
        /// This is a public static mutable field: it holds one process-wide value, five minutes at
        /// start, and any assignment is seen by every reader.
        /// </summary>
        public static double SessionExpTimeoutMinutes = 5;

    }
}
