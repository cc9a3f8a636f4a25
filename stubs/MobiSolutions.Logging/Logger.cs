// Stand-in for the maker's logging library (not served by any registry): a static logger over NLog.
using NLog;
using NLog.Config;
using System;
using System.Text;

namespace MobiSolutions.Logging
{
    public static class Logger
    {
        private const string LOGGER_NAME = "MobiSolutions";
        private static readonly NLog.Logger log = LogManager.GetLogger(LOGGER_NAME);

        public static Func<LogEventInfo, string> Func_Certificate { get; set; }
        public static Func<LogEventInfo, string> Func_OrganizationId { get; set; }
        public static Func<LogEventInfo, string> Func_OrganizationName { get; set; }

        /// <summary>
        /// Table endpoint with "{0}" for the account name; null means the cloud's own address.
        /// </summary>
        public static string TableStorageUrl { get; set; }

        public static void Trace(string message, Exception exception = null, string correlationId = null, string correlationApp = null, string action = null, string actionType = null, string entityKey = null, StringBuilder content = null, string contentType = null, string contentName = null)
            => Write(LogLevel.Trace, message, exception, correlationId, correlationApp, action, actionType, entityKey, content, contentType, contentName);

        public static void Info(string message, Exception exception = null, string correlationId = null, string correlationApp = null, string action = null, string actionType = null, string entityKey = null, StringBuilder content = null, string contentType = null, string contentName = null)
            => Write(LogLevel.Info, message, exception, correlationId, correlationApp, action, actionType, entityKey, content, contentType, contentName);

        public static void Warn(string message, Exception exception = null, string correlationId = null, string correlationApp = null, string action = null, string actionType = null, string entityKey = null, StringBuilder content = null, string contentType = null, string contentName = null)
            => Write(LogLevel.Warn, message, exception, correlationId, correlationApp, action, actionType, entityKey, content, contentType, contentName);

        public static void Error(string message, Exception exception = null, string correlationId = null, string correlationApp = null, string action = null, string actionType = null, string entityKey = null, StringBuilder content = null, string contentType = null, string contentName = null)
            => Write(LogLevel.Error, message, exception, correlationId, correlationApp, action, actionType, entityKey, content, contentType, contentName);

        private static void Write(LogLevel level, string message, Exception exception, string correlationId, string correlationApp, string action, string actionType, string entityKey, StringBuilder content, string contentType, string contentName)
        {
            Log(new MobiLogEventInfo(level, LOGGER_NAME, message)
            {
                Exception = exception,
                TraceCorrelationId = correlationId,
                TraceSourceApplication = correlationApp,
                Action = action,
                ActionType = actionType,
                EntityKey = entityKey,
                Content = content,
                ContentType = contentType,
                ContentName = contentName
            });
        }

        public static void Log(MobiLogEventInfo logEvent)
        {
            if (logEvent == null) return;
            logEvent.LoggerName = string.IsNullOrEmpty(logEvent.LoggerName) ? LOGGER_NAME : logEvent.LoggerName;
            logEvent.Certificate = logEvent.Certificate ?? Func_Certificate?.Invoke(logEvent);
            logEvent.OrganizationId = logEvent.OrganizationId ?? Func_OrganizationId?.Invoke(logEvent);
            logEvent.OrganizationName = logEvent.OrganizationName ?? Func_OrganizationName?.Invoke(logEvent);
            log.Log(logEvent);
        }

        public static void Flush()
        {
            LogManager.Flush();
        }

        /// <summary>
        /// Replaces the target of that name with one that writes the events from minLevel to
        /// maxLevel as rows of the table in the given storage account.
        /// </summary>
        public static void ChangeAzureTableStorageTarget(string targetName, LogLevel minLevel, LogLevel maxLevel, string tableName, string accountName, string accountKey)
        {
            var configuration = LogManager.Configuration ?? new LoggingConfiguration();
            configuration.RemoveTarget(targetName);
            var target = new AzureTableStorageTarget(string.IsNullOrEmpty(TableStorageUrl) ? null : string.Format(TableStorageUrl, accountName), tableName, accountName, accountKey) { Name = targetName };
            configuration.AddRule(minLevel, maxLevel, target);
            LogManager.Configuration = configuration;
        }
    }
}
