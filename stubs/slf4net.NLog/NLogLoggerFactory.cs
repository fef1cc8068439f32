// Stand-in for the slf4net.NLog package (not served by the registry): slf4net loggers that hand
// every call on to NLog (served package), which does the formatting, filtering and writing.
using System;

namespace slf4net.NLog
{
    public class NLogLoggerFactory : ILoggerFactory
    {
        public ILogger GetLogger(string name) => new NLogLogger(global::NLog.LogManager.GetLogger(name));
    }

    internal sealed class NLogLogger : ILogger
    {
        private readonly global::NLog.Logger _logger;

        public NLogLogger(global::NLog.Logger logger) => _logger = logger;

        public bool IsTraceEnabled => _logger.IsTraceEnabled;
        public bool IsDebugEnabled => _logger.IsDebugEnabled;
        public bool IsInfoEnabled => _logger.IsInfoEnabled;
        public bool IsWarnEnabled => _logger.IsWarnEnabled;
        public bool IsErrorEnabled => _logger.IsErrorEnabled;

        public void Trace(string format, params object[] args) => Log(global::NLog.LogLevel.Trace, null, format, args);
        public void Trace(Exception exception, string format, params object[] args) => Log(global::NLog.LogLevel.Trace, exception, format, args);
        public void Debug(string format, params object[] args) => Log(global::NLog.LogLevel.Debug, null, format, args);
        public void Debug(Exception exception, string format, params object[] args) => Log(global::NLog.LogLevel.Debug, exception, format, args);
        public void Info(string format, params object[] args) => Log(global::NLog.LogLevel.Info, null, format, args);
        public void Info(Exception exception, string format, params object[] args) => Log(global::NLog.LogLevel.Info, exception, format, args);
        public void Warn(string format, params object[] args) => Log(global::NLog.LogLevel.Warn, null, format, args);
        public void Warn(Exception exception, string format, params object[] args) => Log(global::NLog.LogLevel.Warn, exception, format, args);
        public void Error(string format, params object[] args) => Log(global::NLog.LogLevel.Error, null, format, args);
        public void Error(Exception exception, string format, params object[] args) => Log(global::NLog.LogLevel.Error, exception, format, args);

        // A message without arguments is taken as it is, so braces in it are not read as placeholders.
        private void Log(global::NLog.LogLevel level, Exception exception, string format, object[] args)
        {
            if (!_logger.IsEnabled(level))
                return;
            var message = args == null || args.Length == 0 ? format : string.Format(format, args);
            _logger.Log(global::NLog.LogEventInfo.Create(level, _logger.Name, exception, null, message));
        }
    }
}
