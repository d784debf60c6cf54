using System;
using DcvWpf;
using log4net;

namespace AppStream.Log
{
    /// <summary>
    /// This wrapper is passed to the DCV client's LogManager.
    /// </summary>
    public static class DcvLogWrapper
    {
        /// <summary>
        /// This method is called by the DCV client from the LogManager class.
        /// </summary>
        /// <param name="time"></param>
        /// <param name="level"></param>
        /// <param name="domain"></param>
        /// <param name="exception"></param>
        /// <param name="msg"></param>
        /// <param name="parameters"></param>
        public static void HandleDcvLog(DateTime time, LogLevel level, string domain, Exception exception, string msg, params object[] parameters)
        {
            // Each DCV domain gets its own log4net logger, named after the domain.
            ILog log = LogManager.GetLogger(domain);
            // Formats only when arguments are given. A message with literal braces and no
            // arguments never goes through String.Format, which could throw FormatException on it.
            if( null != parameters && 0 < parameters.Length ) {
                msg = String.Format(msg, parameters);
            }

            switch (level)
            {
                case LogLevel.Error:
                    log.Error(msg, exception);
                    break;
                case LogLevel.Warn:
                    log.Warn(msg, exception);
                    break;
                case LogLevel.Info:
                    // Info drops the exception. Verbose maps to Debug below because ILog has no
                    // verbose level.
                    log.Info(msg);
                    break;
                case LogLevel.Debug:
                    log.Debug(msg, exception);
                    break;
                case LogLevel.Verbose:
                    log.Debug(msg, exception);
                    break;
                default:
		            // Any other level is logged at Info, without the exception.
		            log.Info(msg);
                    break;
            }
        }
    }
}
