/*
 * Writes every log call to a single NLog file under App_Data/logs, configured in code the first
 * time the class is used. Each public overload funnels into Write, which attaches any exception
 * and stores the source as an event property that the layout prints in brackets. Overloads that
 * take extra data append it to the message.
 */
using System;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Briretro.BLL.Managers
{
    public class Logger : ILogger
    {
        /// <summary>
        /// The field is static, so the configuration is built once per process; assigning
        /// LogManager.Configuration replaces any NLog configuration that was active before.
        /// </summary>
        private static readonly NLog.Logger log = CreateLogger();

        private static NLog.Logger CreateLogger()
        {
            var config = new LoggingConfiguration();
            var file = new FileTarget("file")
            {
                FileName = "${basedir}/App_Data/logs/meldevia.log",
                Layout = "${longdate} ${level:uppercase=true} [${event-properties:source}] ${message} ${exception:format=tostring}"
            };
            // All levels, from Trace to Fatal, go to this one file target.
            config.AddRuleForAllLevels(file);
            LogManager.Configuration = config;
            return LogManager.GetLogger("Meldevia");
        }

        public void Info(string message, string correlationId = null, string source = null)
        {
            Write(LogLevel.Info, message, null, source);
        }

        public void Warn(string message, Exception exception = null, string source = null)
        {
            Write(LogLevel.Warn, message, exception, source);
        }

        public void Error(string message, Exception exception = null, string correlationId = null, string source = null)
        {
            Write(LogLevel.Error, message, exception, source);
        }

        public void Error(string message, string source)
        {
            Write(LogLevel.Error, message, null, source);
        }

        // The data (e.g. the value that failed) is written with the message.
        public void Warn(string message, Exception exception, string data, string source)
        {
            // E.g. message "Parse failed" with data "x1" gives "Parse failed (x1)"; null data
            // leaves the message unchanged.
            Write(LogLevel.Warn, data == null ? message : message + " (" + data + ")", exception, source);
        }

        public void Error(string message, object data, string source)
        {
            // The data object is turned into text by string concatenation, so its ToString is
            // printed; this overload records no exception.
            Write(LogLevel.Error, data == null ? message : message + " (" + data + ")", null, source);
        }

        private static void Write(LogLevel level, string message, Exception exception, string source)
        {
            var entry = new LogEventInfo(level, log.Name, message) { Exception = exception };
            // The source is set even when it is null, so every entry carries the property that the
            // layout reads.
            entry.Properties["source"] = source;
            log.Log(entry);
        }
    }
}
