using System.Linq;

namespace Mirovex.Core.NLog
{
    /// <summary>
    /// From the most to the least logging. NONE is the same level as Off.
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal,
        Off,
        NONE = Off
    }

    public enum EventIDs
    {
        None
    }

    /// <summary>
    /// The core's log, written through NLog to the console.
    /// </summary>
    public static class CoreLogger
    {
        static CoreLogger()
        {
            var config = new global::NLog.Config.LoggingConfiguration();
            config.AddRuleForAllLevels(new global::NLog.Targets.ConsoleTarget("console"));
            global::NLog.LogManager.Configuration = config;
        }

        /// <summary>
        /// The level the user set: lines below it are not written, and Off writes none.
        /// </summary>
        public static LogLevel UserSetLogLevel { get; set; } = LogLevel.Off;

        public static void WriteToLog(string loggerName, LogLevel level, string eventId, string location,
            string elapsedTicks, string elapsedMs, string message, bool flush)
        {
            if (UserSetLogLevel == LogLevel.Off || level < UserSetLogLevel)
            {
                return;
            }
            string[] fields = { eventId, location, elapsedTicks, elapsedMs, message };
            global::NLog.LogManager.GetLogger(string.IsNullOrEmpty(loggerName) ? "Core" : loggerName)
                .Log(global::NLog.LogLevel.FromOrdinal((int)level), string.Join(" ", fields.Where(f => !string.IsNullOrEmpty(f))));
            if (flush)
            {
                global::NLog.LogManager.Flush();
            }
        }
    }
}
