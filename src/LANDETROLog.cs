using System;
using System.Diagnostics;

namespace SQLCollector
{
    /// <summary>
    /// The collector's log, written through System.Diagnostics.Trace so the host (or Mono's
    /// MONO_TRACE_LISTENER) decides where it goes.
    /// </summary>
    public static class LANDETROLog
    {
        public static void LogInfo(string format, params object[] args)
        {
            Trace.TraceInformation(format, args);
        }

        public static void LogWarning(string format, params object[] args)
        {
            Trace.TraceWarning(format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            Trace.TraceError(format, args);
        }
    }
}
