using System;
using System.IO;
using System.Runtime.CompilerServices;
using LannoDor.Logging;

namespace LannoDor
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Logs the exception as an error under the name of the calling file, with the caller's
        /// member and line; returns the exception.
        /// </summary>
        public static Exception LogException(this Exception exception, string message = null,
            [CallerFilePath] string callerPath = "Unknown", [CallerMemberName] string memberName = "Unknown", [CallerLineNumber] int line = -1)
        {
            var logger = LoggerFactoryExtensions.GetLogger(Path.GetFileNameWithoutExtension(callerPath ?? "Unknown"));
            logger.Error(exception, "{0} ({1}:{2}) {3}", memberName, Path.GetFileName(callerPath), line, message ?? exception.Message);
            return exception;
        }
    }
}
