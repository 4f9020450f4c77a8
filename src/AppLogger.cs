using System;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// Hands out loggers from the one LoggerFactory the library shares.
    /// </summary>
    public static class AppLogger
    {
        private static readonly ILoggerFactory Factory = new LoggerFactory();

        /// <summary>
        /// A logger named after type.
        /// </summary>
        public static ILogger CreateLogger(Type type)
        {
            return Factory.CreateLogger(type);
        }
    }
}
