using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;

namespace ServerDiagnostics
{
    public static class Logger
    {
        private static readonly ILog mLog;

        static Logger()
        {
            // The ILog is fetched before the repository is configured; log4net loggers take up
            // configuration applied later.
            mLog = LogManager.GetLogger(typeof(Logger));

            // load log4net settings from log4net.config
            var repository = LogManager.GetRepository(Assembly.GetEntryAssembly());
            // The path is relative to the current working directory, not the application folder.
            var fileInfo = new FileInfo("log4net.config");
            XmlConfigurator.Configure(repository, fileInfo);  
        }

        #region Publishing Methods

        public static void PublishException(Exception ex)
        {
            PublishException("Exception", ex);
        }

        public static void PublishException(string category, Exception ex)
        {
            PublishException(TraceLevel.Error, category, ex);
        }

        public static void PublishException(TraceLevel level, string category, Exception ex)
        {
            // Only the message is logged; the stack trace and inner exceptions are dropped.
            Trace(level, category, ex.Message);
        }

        /// <summary>Logs a verbose message.</summary>
        /// <param name="category">The category to associate with this message.</param>
        /// <param name="message">The message text to log.</param>
        public static void TraceVerbose(string category, string message)
        {
            mLog?.Debug(FormatMessage(category, message));
        }

        /// <summary>Logs an informational message.</summary>
        /// <param name="category">The category to associate with this message.</param>
        /// <param name="message">The message text to log.</param>
        public static void TraceInfo(string category, string message)
        {
            mLog?.Info(FormatMessage(category, message));
        }

        /// <summary>Logs a warning message.</summary>
        /// <param name="category">The category to associate with this message.</param>
        /// <param name="message">The message text to log.</param>
        public static void TraceWarning(string category, string message)
        {
            mLog?.Warn(FormatMessage(category, message));
        }

        /// <summary>Logs an error message.</summary>
        /// <param name="category">The category to associate with this message.</param>
        /// <param name="message">The message text to log.</param>
        public static void TraceError(string category, string message)
        {
            mLog?.Error(FormatMessage(category, message));
        }

        #endregion

        public static void Trace(TraceLevel level, string category, string message)
        {
            // Off, and any value outside the enum, logs nothing.
            switch (level)
            {
                case TraceLevel.Error:
                    TraceError(category, message);
                    break;
                case TraceLevel.Info:
                    TraceInfo(category, message);
                    break;
                case TraceLevel.Verbose:
                    TraceVerbose(category, message);
                    break;
                case TraceLevel.Warning:
                    TraceWarning(category, message);
                    break;
            }
        }

        /// <summary>Derives a consistent method name for logging as "type.method".</summary>
        public static string GetMethodName(object classObject)
        {
            // Throws NullReferenceException on a null argument; the type name is always the
            // runtime type, never the declaring one.
            var typeName = classObject.GetType().Name;

            var stackTrace = Environment.StackTrace;
            if (string.IsNullOrWhiteSpace(stackTrace))
                return typeName;

            var traceLines = stackTrace.Split('\n');
            if (traceLines.Length < 3)
                return typeName;

            // Frame 0 is Environment.get_StackTrace, frame 1 is this method, so frame 2 is the
            // object's method that asked for its name.
            var methodName = ExtractMethodName(traceLines[2]);

            // This is an implementation detail for async methods. Get the caller of the async method in case we logged from within an async method.
            if (methodName == "MoveNext" && traceLines.Length >= 5 && ExtractMethodName(traceLines[3]) == "Start[TStateMachine]")
                methodName = ExtractMethodName(traceLines[4]);

            return $"{typeName}.{methodName}";
        }

        private static string ExtractMethodName(string traceLine)
        {
            var methodName = traceLine;
            var indexOf = methodName.IndexOf('(');
            // Also rejects a '(' at index 0, so a line without a method name yields an empty
            // string rather than throwing.
            if (indexOf < 1)
                return string.Empty;

            methodName = methodName.Substring(0, indexOf);
            var lastIndexOf = methodName.LastIndexOf('.');

            // Text with no dot gives an empty method name, so the result can end in "TypeName."
            // with nothing after it.
            if (lastIndexOf < 0)
                return string.Empty;

            return methodName.Substring(lastIndexOf + 1);
        }

        #region Helper Methods

        /// <summary>Prepends the specified <paramref name="category"/> to the given <paramref name="message"/></summary>
        private static string FormatMessage(string category, string message)
        {
            return $@"{PrepareName(category)} | {message}";
        }

        /// <summary>Pads the given <paramref name="name"/> to facilitate cleaner searching and filtering.</summary>
        private static string PrepareName(string name, in int padLength = 25)
        {
            // A null category becomes 25 spaces rather than throwing.
            var trimmedName = (name ?? string.Empty).Trim();
            // Names of 25 characters or more are kept whole, so the separator column only lines up
            // for shorter categories.
            return trimmedName.Length >= padLength
                ? trimmedName
                : trimmedName.PadRight(padLength);
        }

        #endregion

        public sealed class Categories
        {
            public const string PackageServer = nameof(PackageServer);
            public const string Packages = nameof(Packages);
        }
    }
}
