/*
 * Creates System.Threading timers whose ticks line up with multiples of the interval within each
 * UTC minute. Both overloads compute the first delay with GetTimerTimes and then repeat at the
 * interval.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Comunes.Servicio.Helpers
{
    public static class TimersHelper
    {
        public static void GetTimerTimes(double checkStatusTimerSeconds, out TimeSpan interval, out TimeSpan dueTime, ILogger logger)
        {
            var nowTime = DateTime.UtcNow;
            int msIntoMinute = nowTime.Second * 1000 + nowTime.Millisecond;

            interval = TimeSpan.FromSeconds(checkStatusTimerSeconds);
            // The first delay reaches the next interval boundary counted from the start of the
            // minute. Example: a 15-second interval at 37.250 s into the minute gives 37250 %
            // 15000 = 7250, so dueTime is 7.75 s and the first tick falls at 45.000 s.
            dueTime = interval - TimeSpan.FromMilliseconds(msIntoMinute % interval.TotalMilliseconds);

            if (logger != null)
            {
                logger.LogInformation("In GetTimerTimes; checkStatusTimerSeconds={checkStatusTimerSeconds};  interval={interval}; dueTime={dueTime}", checkStatusTimerSeconds, interval, dueTime);
            }
        }

        public static System.Threading.Timer CreateTimerSeconds(System.Threading.TimerCallback callback, object state, double checkStatusTimerSeconds, ILogger logger)
        {
            GetTimerTimes(checkStatusTimerSeconds, out TimeSpan interval, out TimeSpan dueTime, logger);
            return new System.Threading.Timer(callback, state, dueTime, interval);
        }

        public static System.Threading.Timer CreateTimerSeconds(System.Threading.TimerCallback callback, object state, TimeSpan checkStatusTimer, ILogger logger)
        {
            GetTimerTimes(checkStatusTimer.TotalSeconds, out TimeSpan interval, out TimeSpan dueTime, logger);
            return new System.Threading.Timer(callback, state, dueTime, interval);
        }       
    }
}
