using System.Data.SqlClient;

namespace ZalvaZo.Tests;

/// <summary>
/// La base de pruebas: el sustituto de SQL Server de stubs/SqlServer, que start.sh deja con el esquema y la semilla.
/// </summary>
public static class BaseDatos
{
    public static string Cadena { get; } = Environment.GetEnvironmentVariable("ZALVAZO_SQL")
        ?? "Server=127.0.0.1,1433;Database=zalvazo;User Id=sa;Password=zalvazo;Encrypt=False;TrustServerCertificate=True";

    public static SqlConnection Conexion() => new(Cadena);
}
