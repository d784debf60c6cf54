using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Util;

namespace ViewerCommon;

/// <summary>Hands out loggers named after the calling class, written through log4net as the rest of the program logs.</summary>
public static class LogManager
{
    /// <summary>
    /// NoInlining keeps this method in its own stack frame, so frame 1 is the real caller; inlined,
    /// the frame would shift and the wrong class would name the logger.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ILogger GetCurrentClassLogger()
    {
        // Falls back to this class when frame 1 has no method or declaring type.
        Type callerType = new StackFrame(1, false).GetMethod()?.DeclaringType ?? typeof(LogManager);
        return new Logger(log4net.LogManager.GetLogger(callerType));
    }

    private sealed class Logger : ILogger
    {
        private readonly ILog _log;

        public Logger(ILog log)
        {
            _log = log;
        }

        public void Debug(Exception exception, string message, params object[] parameters)
        {
            // The level check comes first, so no format object is built for disabled levels.
            if (_log.IsDebugEnabled)
            {
                // SystemStringFormat formats only when an appender renders the message, and
                // invariant culture makes numbers and dates read the same on every machine.
                _log.Debug(new SystemStringFormat(CultureInfo.InvariantCulture, message, parameters), exception);
            }
        }

        public void Info(string message, params object[] parameters)
        {
            if (_log.IsInfoEnabled)
            {
                _log.Info(new SystemStringFormat(CultureInfo.InvariantCulture, message, parameters));
            }
        }

        public void Warn(Exception exception, string message, params object[] parameters)
        {
            if (_log.IsWarnEnabled)
            {
                _log.Warn(new SystemStringFormat(CultureInfo.InvariantCulture, message, parameters), exception);
            }
        }
    }
}
