using Logger;
using System.Diagnostics;

namespace Logger
{
    /// <summary>
    /// The debug log that the reader writes to.
    /// </summary>
    public interface ILog
    {
        void Debug(object message);

        void DebugFormat(string format, params object[] args);
    }
}

namespace ImageReader
{
    /// <summary>
    /// Creates the logs of the library. Each writes through System.Diagnostics.Trace.
    /// </summary>
    internal static class Logger
    {
        public static ILog CreateLog()
        {
            return new TraceLog();
        }

        private class TraceLog : ILog
        {
            public void Debug(object message)
            {
                Trace.WriteLine(message);
            }

            public void DebugFormat(string format, params object[] args)
            {
                Trace.WriteLine(string.Format(format, args));
            }
        }
    }
}
