/*
 * Appends lines with a timestamp and a level to IBuEngHost.log in the temp folder, under a lock.
 * The (msg, ex) overload also raises the static LogException event, which Program connects to the
 * callback to IDP.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace IBuEngHost
{
    public static class Logger
    {
        private const string kLogFile = "IBuEngHost.log";
        private static readonly object logLock = new object();

        public enum OLBULogLevel
        {
            INFO,
            ERROR
        }

        public delegate void LogExceptionHandler(string msg, Exception ex);
        public static event LogExceptionHandler LogException;

        // the last argument, when it is an OLBULogLevel, is the line's level
        public static void WriteToLog(string format, params object[] args)
        {
            OLBULogLevel level = OLBULogLevel.INFO;
            // For example, WriteToLog("copy {0}", path, OLBULogLevel.ERROR) logs at ERROR. The
            // level stays in args, and string.Format ignores it unless the format names its index.
            if (args.Length > 0 && args[args.Length - 1] is OLBULogLevel)
            {
                level = (OLBULogLevel)args[args.Length - 1];
            }
            Write(level, string.Format(format, args));
        }

        // Program.getIDPMethodName skips this frame and RaiseLogException's: keep both, not inlined.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteToLog(string msg, Exception ex)
        {
            // Any call with a string and an Exception binds here rather than to the params
            // overload, even when the string holds format items.
            Write(OLBULogLevel.ERROR, msg + Environment.NewLine + ex);
            RaiseLogException(msg, ex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RaiseLogException(string msg, Exception ex)
        {
            // Copying to a local means a handler removed on another thread after the null check
            // cannot cause a null call.
            LogExceptionHandler handler = LogException;
            if (handler != null)
            {
                handler(msg, ex);
            }
        }

        private static void Write(OLBULogLevel level, string text)
        {
            // The lock serializes appends from concurrent service calls within this process only.
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), kLogFile),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, text, Environment.NewLine));
            }
        }
    }
}
