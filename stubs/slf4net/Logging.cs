// Stand-in for the slf4net package (not served by the registry): the logging facade the project
// calls. A factory resolver installed by the program hands out the loggers; until one is set,
// loggers discard their messages.
using System;

namespace slf4net
{
    public interface ILogger
    {
        bool IsTraceEnabled { get; }
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsErrorEnabled { get; }

        void Trace(string format, params object[] args);
        void Trace(Exception exception, string format, params object[] args);
        void Debug(string format, params object[] args);
        void Debug(Exception exception, string format, params object[] args);
        void Info(string format, params object[] args);
        void Info(Exception exception, string format, params object[] args);
        void Warn(string format, params object[] args);
        void Warn(Exception exception, string format, params object[] args);
        void Error(string format, params object[] args);
        void Error(Exception exception, string format, params object[] args);
    }

    /// <summary>
    /// The one-argument form of a log level, so a caller can hand a level on as an Action&lt;string&gt;
    /// (e.g. new AutoStopWatch(logger.Debug)).
    /// </summary>
    public static class LoggerExtensions
    {
        public static void Debug(this ILogger logger, string message) => logger.Debug(message, new object[0]);
    }

    public interface ILoggerFactory
    {
        ILogger GetLogger(string name);
    }

    public interface IFactoryResolver
    {
        ILoggerFactory GetFactory();
    }

    /// <summary>
    /// Entry point: hands out named loggers from the factory of the installed resolver.
    /// </summary>
    public static class LoggerFactory
    {
        private static IFactoryResolver _resolver;

        public static void SetFactoryResolver(IFactoryResolver resolver) => _resolver = resolver;

        public static ILogger GetLogger(string name)
            => _resolver?.GetFactory()?.GetLogger(name) ?? NopLogger.Instance;
    }

    /// <summary>Logger used while no factory is installed: every level is off.</summary>
    internal sealed class NopLogger : ILogger
    {
        public static readonly NopLogger Instance = new NopLogger();
        public bool IsTraceEnabled => false;
        public bool IsDebugEnabled => false;
        public bool IsInfoEnabled => false;
        public bool IsWarnEnabled => false;
        public bool IsErrorEnabled => false;
        public void Trace(string format, params object[] args) { }
        public void Trace(Exception exception, string format, params object[] args) { }
        public void Debug(string format, params object[] args) { }
        public void Debug(Exception exception, string format, params object[] args) { }
        public void Info(string format, params object[] args) { }
        public void Info(Exception exception, string format, params object[] args) { }
        public void Warn(string format, params object[] args) { }
        public void Warn(Exception exception, string format, params object[] args) { }
        public void Error(string format, params object[] args) { }
        public void Error(Exception exception, string format, params object[] args) { }
    }
}
