namespace MIVITIX_Logging
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Writes one line a message through System.Diagnostics.Trace, with its level as category.
    /// </summary>
    public static class Log
    {
        public static void Error(string message)
        {
            Trace.WriteLine(message, "Error");
        }

        public static void Error(Exception exception, string message)
        {
            Error($"{message}: {exception.GetType().Name}: {exception.Message}");
        }

        public static void Verbose(string message)
        {
            Trace.WriteLine(message, "Verbose");
        }
    }

    /// <summary>
    /// Logs its category and the elapsed milliseconds at Verbose when disposed.
    /// </summary>
    public class LogTimer : IDisposable
    {
        private readonly string category;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public LogTimer(string category)
        {
            this.category = category;
        }

        public void Dispose()
        {
            Log.Verbose($"{this.category}: {this.stopwatch.ElapsedMilliseconds} ms");
        }
    }
}
