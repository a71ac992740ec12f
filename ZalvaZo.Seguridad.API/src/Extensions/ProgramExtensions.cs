/*
 * Extension methods set up the host's logging, the service container and the request pipeline for
 * cookie-session and identity-based authentication. ConfigureDefaultLogging runs on the host
 * builder. AddNEServices registers session, identity stores in an in-memory EF database, a user
 * manager and token helpers. UseNEServices then adds the matching middleware in a fixed order.
 * Both AddZalvaZo registration methods delegate to shared JWT registration and then append the
 * same extra services through AddZalvaZoServices.
 */
using Comunes.Seguridad.API.Extensions;
using ZalvaZo.Seguridad.API.Helpers;
using ZalvaZo.Seguridad.API.Models;
using ZalvaZo.Seguridad.API.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Http;
using NEAppUserManagerHelper = ZalvaZo.Seguridad.API.Helpers.NEAppUserManager;
using NEIdentityDbContextHelper = ZalvaZo.Seguridad.API.Extensions.NEIdentityDbContext;
using TokensManagerComunes = Comunes.Seguridad.API.Helpers.TokensManager;
using TokenProviderComunes = Comunes.Seguridad.API.Models.TokenProvider;
using ValidateHeaderHandlerComunes = Comunes.Seguridad.API.Helpers.ValidateHeaderHandler;
using IVerifyIP = Comunes.Seguridad.API.Models.IVerifyIP;

namespace ZalvaZo.Seguridad.API.Extensions;

public static class ProgramExtensions {
  /// <summary>
  /// Configure default logging for the specified host builder.
  /// </summary>
  /// <typeparam name="TProgram">The type representing the program.</typeparam>
  /// <typeparam name="TStartup">The type representing the startup class.</typeparam>
  /// <param name="hostBuilder">The host builder to configure the logging for.</param>
  /// <returns>The host builder with the default logging configuration.</returns>
  public static IHostBuilder ConfigureDefaultLogging<TProgram, TStartup>(this IHostBuilder hostBuilder)
    where TProgram : class where TStartup : class
    => hostBuilder.ConfigureLogging((context, loggingBuilder) => {
      // In production the default providers are cleared, so only the console and, when enabled,
      // the file provider remain.
      if (context.HostingEnvironment.IsProduction()) {
        loggingBuilder.ClearProviders();
      }

      loggingBuilder.AddSimpleConsole(options => {
        options.IncludeScopes = false;
        options.SingleLine = true;
        options.TimestampFormat = "yyyy/MMM/dd HH:mm:ss.fff ";
      });

      if (!context.HostingEnvironment.IsProduction()) {
        loggingBuilder.AddDebug();
      }

      // File logging is on when the "AddFile" key is absent; it must be set to false explicitly to
      // turn it off.
      if (context.Configuration.GetValue("AddFile", true)) {
        const string loggingSectionName = "Logging:LogLevel";
        var defaultLogLevel = context.Configuration.GetValue<LogLevel>($"{loggingSectionName}:Default");
        // Flattens the section into key/value pairs and drops null values, such as the section
        // node itself. For example, "Logging:LogLevel:Microsoft" = "Warning" becomes key
        // "Microsoft" with LogLevel.Warning, and "Default" is kept as a key too.
        var logFileconfiguration = context.Configuration.GetSection(loggingSectionName)?.AsEnumerable().Where(x => x.Value != null);
        Dictionary<string, LogLevel>? logFileLogLevels = null;
        if (logFileconfiguration != null && logFileconfiguration.Any()) {
          logFileLogLevels = new Dictionary<string, LogLevel>();
          foreach (var config in logFileconfiguration) {
            // Values that do not parse as a LogLevel are skipped rather than failing startup.
            if (Enum.TryParse(config.Value, out LogLevel level)) {
              var key = config.Key.Replace($"{loggingSectionName}:", "");
              logFileLogLevels.Add(key, level);
            }
          }
        }

        // The dictionary is still null when the section is empty. Files are plain text, capped at
        // 1073741824 bytes (1 GiB) each, with 31 files retained.
        loggingBuilder.AddFile("Logs/{Date}.log ", defaultLogLevel, logFileLogLevels, false, 1073741824L, 31, "{Timestamp:o} [{Level:u3}] {Message} {NewLine}{Exception}");
      }
    });

  /// <summary>
  /// Adds NE services and configurations to the IServiceCollection.
  /// </summary>
  /// <typeparam name="TUser">The type of the user object.</typeparam>
  /// <typeparam name="TService">The type of the service object.</typeparam>
  /// <param name="services">The IServiceCollection instance.</param>
  /// <param name="cookieName">The name of the cookie used for session management.</param>
  public static void AddNEServices<TUser, TService>(this IServiceCollection services, string cookieName)
      where TUser : class
      where TService : class {
    // Removing every handler builder filter stops the client factory from wrapping the pipelines
    // it builds with them, including its built-in logging handlers.
    services.RemoveAll<IHttpMessageHandlerBuilderFilter>();
    // Se copia de Comunes, porque habrán pequeñas diferencias como CookieName
    services.AddScoped<TService>();
    services.AddScoped<HttpContextAccessor>();
    services.AddTransient<ValidateHeaderHandlerComunes>();
    // Each request from the typed ISendService client passes through ValidateHeaderHandler. The
    // factory resolves that handler per pipeline, which is why it is registered as transient
    // above.
    services.AddHttpClient<ISendService, SendService>().AddHttpMessageHandler<ValidateHeaderHandlerComunes>();
    // Session needs an IDistributedCache. The memory cache keeps session data in this process
    // only, so it is lost on restart.
    services.AddDistributedMemoryCache();
    services.AddSession(options => {
      options.Cookie.Name = cookieName;
      options.IdleTimeout = TimeSpan.FromDays(1);
      options.Cookie.HttpOnly = true;
      options.Cookie.IsEssential = true;
    });
    services.AddScoped<AuthenticationStateProvider, global::Comunes.Seguridad.API.Helpers.NEAuthenticationStateProvider<TUser>>();
    // Only the digit rule and the minimum length are relaxed. The default uppercase, lowercase and
    // non-alphanumeric requirements still apply.
    services.Configure<IdentityOptions>(options => {
      options.SignIn.RequireConfirmedAccount = false;
      options.SignIn.RequireConfirmedEmail = false;
      options.SignIn.RequireConfirmedPhoneNumber = false;
      options.Password.RequireDigit = false;
      options.Password.RequiredLength = 1;
    });
    services.AddTransient<NEAppUserManagerHelper>();
    // Requests for the base UserManager resolve to a new NEAppUserManager instance, so identity
    // code that asks for UserManager gets this helper.
    services.AddTransient<UserManager<IdentityUser>>(x => x.GetRequiredService<NEAppUserManagerHelper>());
    // One tokens manager is shared by all requests, while each request scope gets its own token
    // provider.
    services.AddSingleton<TokensManagerComunes>();
    services.AddScoped<TokenProviderComunes>();
    // Identity data lives only in this named in-memory store and does not survive a restart.
    services.AddDbContext<NEIdentityDbContextHelper>(options => options.UseInMemoryDatabase("IdentityMemoryDatabase"),
      contextLifetime: ServiceLifetime.Scoped,
      optionsLifetime: ServiceLifetime.Scoped);
    services.AddDefaultIdentity<TUser>(options => {
      options.SignIn.RequireConfirmedAccount = false;
    }).AddEntityFrameworkStores<NEIdentityDbContextHelper>();
  }

  /// <summary>
  /// Configures the application to use NE services.
  /// </summary>
  /// <param name="app">The application builder.</param>
  public static void UseNEServices(this IApplicationBuilder app) {
    // Authentication must run before authorization so that policies see the user. Session is added
    // before LoginMiddleware so the session feature is present when it runs.
    app.UseAuthentication();
    app.UseAuthorization();
    app.UseSession();
    app.UseMiddleware<global::Comunes.Seguridad.API.Helpers.LoginMiddleware>();
  }

  public static void AddZalvaZoAuthentication<T>(this IServiceCollection services, IConfiguration configuration, string title, string version = "v1") where T : class {
    // The type argument, title and version pass unchanged to the JWT registration, which is bound
    // to ZalvaZoWSContext.
    services.AddJwtAuthentication<T, Infraestructura.Data.ZalvaZoWSContext>(configuration, title, version).AddZalvaZoServices();
  }

  private static IServiceCollection AddZalvaZoServices(this IServiceCollection services) {
    services.AddScoped<IVerifyIP, VerifyIP>();
    services.AddHttpContextAccessor();
    // Runs after the JWT registration, so filters registered there are removed as well.
    services.RemoveAll<IHttpMessageHandlerBuilderFilter>();
    return services;
  }

  public static void AddZalvaZoAuthenticationPolicy<T>(this IServiceCollection services, IConfiguration configuration, string title, string version = "v1") where T : class {
    // Same as AddZalvaZoAuthentication but uses the IP-restricted policy variant.
    services.AddJwtAuthenticationIPPolicy<T, Infraestructura.Data.ZalvaZoWSContext>(configuration, title, version).AddZalvaZoServices();
  }
}
