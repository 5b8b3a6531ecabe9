/*
 * Writes log lines to System.Diagnostics.Trace at information, warning and error level, so they
 * reach whatever trace listeners the application configures.
 */
using System.Diagnostics;

namespace Shared
{
    /// <summary>
    /// Writes log lines through System.Diagnostics.Trace, prefixed with their source.
    /// </summary>
    public static class Log
    {
        public static void Info(string message, string source)
        {
            // Example: message "saved" from source "Data" is written as "Data: saved".
            Trace.TraceInformation(source + ": " + message);
        }

        public static void Warning(string message, string source)
        {
            Trace.TraceWarning(source + ": " + message);
        }

        public static void Error(string message, string source)
        {
            Trace.TraceError(source + ": " + message);
        }
    }
}
