/*
 * Wraps a log4net logger behind ILogExtended and adds two side channels: delayed Debug and Info
 * messages go to the logger named BufferedFileErrorLogger, and telemetry records go to
 * TelemetryLogger. Instances come only from the Create factories, which look up those named
 * loggers first, and a process-wide override can replace the wrapped logger. Warn, Error, Fatal
 * and Trace forward to the wrapped logger. Telemetry passes its fields through logical-thread
 * context properties, so the telemetry appender's layout reads them from the event rather than
 * from the message text.
 */
using System;
using System.Threading.Tasks;
using log4net;

namespace quatevio.Sdk.Log4Net
{
    public interface ILogExtended
    {
        void DebugDelayed(object message);
        void DebugDelayed(object message, Exception exception);
        void InfoDelayed(object message);
        void InfoDelayed(object message, Exception exception);

        void Warn(object message);
        void Warn(object message, Exception exception);

        void Error(object message);
        void Error(object message, Exception exception);

        void Fatal(object message);
        void Fatal(object message, Exception exception);

        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsFatalEnabled { get; }

        void Trace(object message);
        void Trace(object message, Exception exception);

        void LogTelemetry(string identifier, TelemetryType type, string value, bool isError = false);
        void RunWithTelemetry(string identifier, Action performer);
        TV RunWithTelemetry<TV>(string identifier, Func<TV> performer);
    }

    public class LogCollector : ILogExtended
    {
        /// <summary>
        /// Set by OverrideILogCreation; when not null, every LogCollector constructed afterward
        /// wraps it instead of the logger passed in, while existing instances keep theirs.
        /// </summary>
        private static ILog s_BaseLog;

        private readonly ILog _log;
        /// <summary>
        /// LogManager.Exists returns null when no logger of that name is configured yet;
        /// GetNamedLoggers retries the lookup while it stays null.
        /// </summary>
        private static ILog s_TelemetryLog = log4net.LogManager.Exists("TelemetryLogger");

        private static ILog s_ErrorLog = log4net.LogManager.Exists("BufferedFileErrorLogger");

        private const string TelemetryPropertyIdentifier = "TM_identifier";
        private const string TelemetryPropertyType = "TM_type";
        private const string TelemetryPropertyValue = "TM_value";
        private const string TelemetryPropertyIsError = "TM_iserror";

        public const string TelemetryPropertyTag = "TM_tag";

        public static void OverrideILogCreation(ILog logger)
        {
            s_BaseLog = logger;
        }

        /// <summary>
        /// Private so construction goes through Create, which refreshes the named loggers first.
        /// </summary>
        private LogCollector(ILog baseLogger)
        {
            if (s_BaseLog != null)
            {
                _log = s_BaseLog;
            }
            else
            {
                _log = baseLogger;
            }
        }

        /// <summary>
        /// Only fills loggers still missing, so a logger configured after type initialization is
        /// picked up on a later Create, while one already found is kept.
        /// </summary>
        private static void GetNamedLoggers()
        {
            if (s_TelemetryLog == null)
                s_TelemetryLog = log4net.LogManager.Exists("TelemetryLogger"); // this can be added dynamically
            if (s_ErrorLog == null)
                s_ErrorLog = log4net.LogManager.Exists("BufferedFileErrorLogger");
        }

        public static LogCollector Create(ILog logger)
        {
            GetNamedLoggers();
            return new LogCollector(logger);
        }

        public static LogCollector Create(string logger)
        {
            GetNamedLoggers();
            return new LogCollector(LogManager.GetLogger(logger));
        }

        /// <summary>
        /// Goes to the error logger, not to _log, with the wrapped logger's name prefixed, e.g. a
        /// logger named Sync gives "Sync - started"; nothing is written if that logger was never
        /// found.
        /// </summary>
        public void DebugDelayed(object message)
        {
            s_ErrorLog?.Debug($"{_log.Logger.Name} - {message}");
        }

        public void DebugDelayed(object message, Exception exception)
        {
            s_ErrorLog?.Debug($"{_log.Logger.Name} - {message}", exception);
        }

        public void InfoDelayed(object message)
        {
            s_ErrorLog?.Info($"{_log.Logger.Name} - {message}");
        }

        public void InfoDelayed(object message, Exception exception)
        {
            s_ErrorLog?.Info($"{_log.Logger.Name} - {message}", exception);
        }

        public void Warn(object message)
        {
            _log.Warn(message);
        }

        public void Warn(object message, Exception exception)
        {
            _log.Warn(message, exception);
        }

        public void Error(object message)
        {
            _log.Error(message);
        }

        public void Error(object message, Exception exception)
        {
            _log.Error(message, exception);
        }

        public void Fatal(object message)
        {
            _log.Fatal(message);
        }

        public void Fatal(object message, Exception exception)
        {
            _log.Fatal(message, exception);
        }

        /// <summary>
        /// These report the wrapped logger's levels, not those of the error or telemetry loggers.
        /// </summary>
        public bool IsDebugEnabled => _log.IsDebugEnabled;
        public bool IsInfoEnabled => _log.IsInfoEnabled;
        public bool IsWarnEnabled => _log.IsWarnEnabled;
        public bool IsErrorEnabled => _log.IsErrorEnabled;
        public bool IsFatalEnabled => _log.IsFatalEnabled;

        /// <summary>
        /// Trace is written at Info level on the wrapped logger.
        /// </summary>
        public void Trace(object message)
        {
            _log.Info(message);
        }

        public void Trace(object message, Exception exception)
        {
            _log.Info(message, exception);
        }

        /// <summary>
        /// The four values are set as logical-thread context properties and then an empty message
        /// is logged, so the layout reads the fields from properties. They are not cleared
        /// afterward, so later events in the same logical context still carry the last values until
        /// overwritten. If the telemetry logger is missing, the properties are set but nothing is
        /// logged.
        /// </summary>
        public void LogTelemetry(string identifier, TelemetryType type, string value, bool isError = false)
        {
            LogicalThreadContext.Properties[TelemetryPropertyIdentifier] = identifier;
            LogicalThreadContext.Properties[TelemetryPropertyType] = type.ToString();
            LogicalThreadContext.Properties[TelemetryPropertyValue] = value;
            LogicalThreadContext.Properties[TelemetryPropertyIsError] = isError;
            s_TelemetryLog?.Info("");
        }

        /// <summary>
        /// Times performer and logs one duration record whether it returns or throws; the catch
        /// only flags the failure and rethrows, so the exception still reaches the caller.
        /// </summary>
        public void RunWithTelemetry(string identifier, Action performer)
        {
            var start = DateTime.Now;
            var isError = false;
            try
            {
                performer();
            }
            catch (Exception)
            {
                isError = true;
                throw;
            }
            finally
            {
                var durationInMs = DateTime.Now.Subtract(start).TotalMilliseconds;

                // The cast truncates, e.g. 1234.9 ms is logged as "1234".
                LogTelemetry(identifier, TelemetryType.DurationInMs, ((int)durationInMs).ToString(), isError);
            }
        }

        /// <summary>
        /// Not on ILogExtended; the measured time includes the whole await, so time spent waiting
        /// on other work counts too.
        /// </summary>
        public async Task RunWithTelemetryAsync(string identifier, Func<Task> performer)
        {
            var start = DateTime.Now;
            var isError = false;
            try
            {
                await performer();
            }
            catch (Exception)
            {
                isError = true;
                throw;
            }
            finally
            {
                var durationInMs = DateTime.Now.Subtract(start).TotalMilliseconds;

                LogTelemetry(identifier, TelemetryType.DurationInMs, ((int)durationInMs).ToString(), isError);
            }
        }

        public TV RunWithTelemetry<TV>(string identifier, Func<TV> performer)
        {
            var start = DateTime.Now;
            var isError = false;
            try
            {
                return performer();
            }
            catch (Exception)
            {
                isError = true;
                throw;
            }
            finally
            {
                var durationInMs = DateTime.Now.Subtract(start).TotalMilliseconds;

                LogTelemetry(identifier, TelemetryType.DurationInMs, ((int)durationInMs).ToString(), isError);
            }
        }

        public async Task<TV> RunWithTelemetryAsync<TV>(string identifier, Func<Task<TV>> performer)
        {
            var start = DateTime.Now;
            var isError = false;
            try
            {
                return await performer();
            }
            catch (Exception)
            {
                isError = true;
                throw;
            }
            finally
            {
                var durationInMs = DateTime.Now.Subtract(start).TotalMilliseconds;

                LogTelemetry(identifier, TelemetryType.DurationInMs, ((int)durationInMs).ToString(), isError);
            }
        }
    }

    /// <summary>
    /// Its ToString name, e.g. "DurationInMs", is the value stored in TM_type.
    /// </summary>
    public enum TelemetryType
    {
        DurationInMs
    }
}
