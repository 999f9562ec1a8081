/*
 * Routes messages through Serilog's static logger. Log writes at Information level and attaches
 * any exception; LogError writes the exception at Error level with its context.
 */
using Serilog;

namespace TORLANIX.Utils
{
    public static class Logger
    {
        public static void Log(string message, Exception? ex = null)
        {
            if (ex != null)
                Serilog.Log.Information(ex, "{Message}", message);
            else
                Serilog.Log.Information("{Message}", message);
        }

        public static void LogError(Exception ex, string context = "")
        {
            Serilog.Log.Error(ex, "ERROR: {Context}", context);
        }
    }
}
