// Stand-in for the Common.Logging.Log4Net1215 adapter (no registry serves it): hands Common.Logging
// calls on to the log4net package. Only what the application calls is here.
using System;
using Common.Logging.Configuration;
using Common.Logging.Factory;
using log4net.Core;

namespace Common.Logging.Log4Net
{
    /// <summary>
    /// Common.Logging adapter whose loggers write through log4net. The property "level" (a log4net
    /// level name such as DEBUG) is the lowest level passed on; without it every level passes.
    /// </summary>
    public class Log4NetLoggerFactoryAdapter : AbstractCachingLoggerFactoryAdapter
    {
        #region Fields
        private readonly Level threshold;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates the adapter from its configuration properties.
        /// </summary>
        public Log4NetLoggerFactoryAdapter(NameValueCollection properties) : base(true)
        {
            var levelName = ArgUtils.GetValue(properties, "level");
            threshold = (string.IsNullOrEmpty(levelName) ? null : LevelMap[levelName]) ?? Level.All;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Creates the Common.Logging logger over the log4net logger of the same name.
        /// </summary>
        protected override ILog CreateLogger(string name)
        {
            return new Log4NetLogger(log4net.LogManager.GetLogger(name).Logger, threshold);
        }

        private static LevelMap LevelMap => log4net.LogManager.GetRepository().LevelMap;
        #endregion
    }

    /// <summary>
    /// Common.Logging logger that writes to one log4net logger.
    /// </summary>
    public class Log4NetLogger : AbstractLogger
    {
        #region Fields
        private static readonly Type DeclaringType = typeof(Log4NetLogger);
        private readonly ILogger logger;
        private readonly Level threshold;
        #endregion

        #region Constructors
        /// <summary>
        /// Wraps a log4net logger; levels below threshold are dropped.
        /// </summary>
        public Log4NetLogger(ILogger logger, Level threshold)
        {
            this.logger = logger;
            this.threshold = threshold;
        }
        #endregion

        #region Properties
        /// <inheritdoc/>
        public override bool IsTraceEnabled => IsEnabled(Level.Trace);
        /// <inheritdoc/>
        public override bool IsDebugEnabled => IsEnabled(Level.Debug);
        /// <inheritdoc/>
        public override bool IsInfoEnabled => IsEnabled(Level.Info);
        /// <inheritdoc/>
        public override bool IsWarnEnabled => IsEnabled(Level.Warn);
        /// <inheritdoc/>
        public override bool IsErrorEnabled => IsEnabled(Level.Error);
        /// <inheritdoc/>
        public override bool IsFatalEnabled => IsEnabled(Level.Fatal);
        #endregion

        #region Methods
        /// <summary>
        /// Writes one event to log4net at the matching level.
        /// </summary>
        protected override void WriteInternal(LogLevel level, object message, Exception exception)
        {
            var log4netLevel = ToLevel(level);
            if (IsEnabled(log4netLevel))
            {
                logger.Log(DeclaringType, log4netLevel, message, exception);
            }
        }

        private bool IsEnabled(Level level)
        {
            return level >= threshold && logger.IsEnabledFor(level);
        }

        private static Level ToLevel(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Trace: return Level.Trace;
                case LogLevel.Debug: return Level.Debug;
                case LogLevel.Info: return Level.Info;
                case LogLevel.Warn: return Level.Warn;
                case LogLevel.Error: return Level.Error;
                case LogLevel.Fatal: return Level.Fatal;
                case LogLevel.Off: return Level.Off;
                default: return Level.All;
            }
        }
        #endregion
    }
}
