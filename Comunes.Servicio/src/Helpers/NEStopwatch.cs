using System.Diagnostics;

namespace Comunes.Servicio.Helpers
{
    //Creamos una clase que extiende la clase "Stopwatch" //
    public class NEStopwatch : Stopwatch
    {
        public bool ShowHours { get; set; }
        public bool ShowMinutes { get; set; }
        //Sobreescribimos el método ToString //
        public override string ToString()
        {
            var e = this.Elapsed; // obtenemos el tiempo transcurrido //
            // Hours are forced once elapsed time reaches one hour, so an "m" format never wraps
            // past 59 minutes.
            bool showHours = ShowHours || e.TotalHours >= 1; // comprobamos si mostramos horas //
            bool showMinutes = showHours || ShowMinutes || (e.TotalMinutes >= 1); // comprobamos si mostramos minutos //
            // Example: 75.5 seconds with both flags off gives "1:15.500s"; 2.3 seconds gives
            // "2.300s".
            // Hours count the whole elapsed time, days included.
            string format = showHours ? @"\:mm\:ss\.fff" : (showMinutes ? @"m\:ss\.fff" : @"s\.fff"); // Formato de visualización //
            return (showHours ? ((int)e.TotalHours).ToString() : "") + e.ToString(format) + "s"; // mostramos el tiempo formateado //
        }
        //Sobreescribimos el método StartNew //
        public new static NEStopwatch StartNew()
        {
            NEStopwatch sw = new NEStopwatch(); // creamos un objeto "NEStopwatch" //
            sw.Restart(); // resetemaos y arrancamos //
            return sw;
        }
    }
}
