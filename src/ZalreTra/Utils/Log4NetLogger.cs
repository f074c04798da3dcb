/*
 * Routes the Google API client's log messages into log4net: BaseLogger, built here with Debug as
 * its level, formats each message and passes it to Log, and BuildNewLogger makes one such logger
 * per type.
 */
using System;
using Google.Apis.Logging;
using Google.Apis.Util;
using log4net;

namespace ZalreTra.Utils
{
    /// <summary>
    /// Forwards the log of the Google client, each request's URI and response status among it, to log4net.
    /// </summary>
    public class Log4NetLogger : BaseLogger
    {
        private readonly ILog _log;

        public Log4NetLogger(Type forType = null) : base(LogLevel.Debug, SystemClock.Default, forType)
        {
            // With no type, log4net's logger for Google.ApplicationContext is used.
            _log = LogManager.GetLogger(forType ?? typeof(Google.ApplicationContext));
        }

        protected override ILogger BuildNewLogger(Type type)
        {
            return new Log4NetLogger(type);
        }

        protected override void Log(LogLevel logLevel, string formattedMessage)
        {
            switch (logLevel)
            {
                case LogLevel.Debug: _log.Debug(formattedMessage); break;
                case LogLevel.Info: _log.Info(formattedMessage); break;
                case LogLevel.Warning: _log.Warn(formattedMessage); break;
                // Error, and any other level, is written as a log4net error.
                default: _log.Error(formattedMessage); break;
            }
        }
    }
}
