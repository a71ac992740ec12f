using System.Diagnostics;

namespace Servicios.zalvaZo.Models.ServicioDNP;

/// <summary>
/// Test helper that opens a path or address in Internet Explorer.
/// </summary>
public class ProgramPrueba
    {
        public static void Prueba(string ruta)
        {
            // ruta is passed unquoted, so spaces split it into several arguments.
            Process.Start(new ProcessStartInfo("iexplore.exe"){ Arguments = ruta});
            
        }
    }
