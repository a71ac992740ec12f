using System.Diagnostics;

namespace Servicios.zalvaZo.Models.ServicioDNP;

/// <summary>
/// Test helper that opens a path or address in Internet Explorer.
/// </summary>
public class ProgramPrueba
    {
        public static void Prueba(string ruta)
        {
            // ruta goes as one argument of the list, so a path with spaces stays whole.
            Process.Start(new ProcessStartInfo("iexplore.exe"){ ArgumentList = { ruta } });
            
        }
    }
