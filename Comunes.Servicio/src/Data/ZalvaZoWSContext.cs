using Microsoft.EntityFrameworkCore;

namespace Infraestructura.Data;

/// <summary>
/// Contexto de la base de datos propia de los servicios web; lo registra AddZalvaZoAuthentication
/// con la cadena de conexión DefaultConnection.
/// </summary>
public class ZalvaZoWSContext : DbContext
{
    public ZalvaZoWSContext()
    {
    }

    public ZalvaZoWSContext(DbContextOptions<ZalvaZoWSContext> options) : base(options)
    {
    }
}
