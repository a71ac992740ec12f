/*
 * Builds the web host for the zalvaZo services. It registers authentication, the security database
 * context, the login handler, the in-memory process store and the controllers, then sets up the
 * request pipeline.
 */
using Comunes.Seguridad.API.Handlers;
using Comunes.Seguridad.API.Helpers;
using Comunes.Seguridad.API.Models;
using Comunes.Servicio.Extensions;
using Seguridad.Data;
using Servicios.zalvaZo.Models.Servicios;
using ZalvaZo.Seguridad.API.Extensions;

var builder = WebApplication.CreateBuilder(args);
builder.Host.ConfigureDefaultLogging<Program, Program>();

// JWT, Swagger, NEAPIUserManager, IVerifyIP y ZalvaZoWSContext (DefaultConnection)
builder.Services.Configure<JWTSettings>(builder.Configuration.GetSection("JWTSettings"));
builder.Services.AddZalvaZoAuthentication<NEAPIUserManager>(builder.Configuration, "Servicios zalvaZo");
builder.Services.ConfigureDbContext<ZalvaZoSeguridadContext>(builder.Configuration, "SeguridadConnection");
builder.Services.AddScoped<ILoginHandler, LoginHandler>();
// Singleton, so every request sees the same processes that IniciarProceso stores.
builder.Services.AddSingleton<ProcesosStore>();
builder.Services.ConfigureRequestLocalization();
builder.Services.AddCors(options => options.AddDefaultPolicy(builder.Configuration.GetCorsPolicy()));
builder.Services.AddControllers();

var app = builder.Build();

if (app.Environment.IsDevelopment())
{
    app.UseSwagger();
    app.UseSwaggerUI();
}
app.UseRequestLocalization();
app.UseCors();
// Authentication must run before authorization so that the User claims exist when [Authorize] and
// the permission attributes are checked.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program { }
