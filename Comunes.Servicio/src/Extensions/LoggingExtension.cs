/*
 * Logs messages as an indented tree. A static depth counter, shared by all callers under one lock,
 * adds one dot of prefix per level, capped at 50.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Comunes.Servicio.Extensions
{
    public static class LoggingExtension
    {
        private static readonly object _lockObject = new object();
        private static int _treeCount;
        private const int _maxTreeCount = 50;
        public static LogLevel LogLevel { get; set; } = LogLevel.Information;
        public static void TimedLog(this ILogger logger, LogLevel logLevel, string message, params object[] args)
        {
            lock (_lockObject)
            {
                string fullMessage;
                if (args.Length > 0)
                {
                    // With arguments, the message is a composite format string, so literal braces
                    // must be doubled.
                    fullMessage = string.Format(message, args);
                }
                else
                {
                    fullMessage = message;
                }
                // "A." messages close a level before they are logged, and "B." messages open one
                // after. So "B.load", "step", "A.load" are logged as "B.load", ".step", "A.load".
                if (fullMessage.StartsWith("A.", StringComparison.Ordinal) && _treeCount > 0)
                {
                    _treeCount--;
                }

                if (_treeCount < 0)
                {
                    _treeCount = 0;
                }

                if (_treeCount > _maxTreeCount)
                {
                    _treeCount = _maxTreeCount;
                }

                var space = string.Concat(Enumerable.Repeat(".", System.Math.Min(_treeCount, _maxTreeCount)));

                string finalMessage = space + fullMessage;

                if (fullMessage.StartsWith("B.", StringComparison.Ordinal))
                {
                    _treeCount++;
                }

                // The text is passed as a template argument, so braces in it are not read as
                // placeholders.
                logger.Log(logLevel, "{text}", finalMessage);
            }
        }        
    }
}
