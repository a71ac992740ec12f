using Comunes.Seguridad.API.Helpers;
using Comunes.Servicio.Extensions;
using Microsoft.AspNetCore.Identity;
using ZalvaZo.Seguridad.API.Extensions;
using ZalvaZoWebApp.Services;

var builder = WebApplication.CreateBuilder(args);
// Serves the stand-ins' _content files and the framework script from the build output in any environment.
builder.WebHost.UseStaticWebAssets();
builder.Host.ConfigureDefaultLogging<Program, Program>();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();
builder.Services.AddNEServices<IdentityUser, ZalvaZoWebAppService>("ZalvaZoWebApp");
// NEAppUserManager and the grids get a client of their own: each sets its own base address.
builder.Services.AddTransient(sp => sp.GetRequiredService<IHttpClientFactory>().CreateClient());
builder.Services.ConfigureApplicationCookie(options => options.LoginPath = "/Login");
builder.Services.ConfigureRequestLocalization();

var app = builder.Build();

app.UseRequestLocalization();
app.UseNEServices();
app.UseAntiforgery();

// The caller's address, as plain text: Login asks it from the browser.
app.MapGet("/Ping", (HttpContext context) => context.Connection.RemoteIpAddress?.ToString() ?? string.Empty);
// Keeps the session's token in use; only a token of a signed-in session is answered.
app.MapGet("/SecurePing", (HttpContext context, TokensManager tokensManager) =>
    tokensManager.GetUser(context.Request.Headers.Authorization.ToString()) is not null ? Results.Text("pong") : Results.Unauthorized());
app.MapControllers();
app.MapStaticAssets();
app.MapRazorComponents<ZalvaZoWebApp.Host>().AddInteractiveServerRenderMode();

app.Run();
