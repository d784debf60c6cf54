using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using DcvWpf;

namespace ViewerApp;

/// <summary>
/// Manages the log sinks used by <see cref="Logger"/>: a Win32 console window
/// and/or a log file, driven by the <see cref="LoggingMode"/> flags and the
/// per-domain verbosity filters parsed from a log-level string (see
/// <see cref="Init"/> and <see cref="ParseLogLevelString"/>).
/// </summary>
/// <remarks>
/// Levels map directly onto <c>DcvWpf.LogLevel</c> (Error=0 ... Trace=4); lower
/// numeric values are more severe, which is why a configured filter level of
/// N drops every message with level &gt; N.
/// </remarks>
[System.Security.SuppressUnmanagedCodeSecurity]
public static class AppLogManager
{
    private static StreamWriter? logFile = null;
    private static Dictionary<string, uint> logFilters = new Dictionary<string, uint>();
    private static bool? consoleInitiated;
    private static bool consoleEnabled = false;

    private static uint defaultVerbosity;

    /// <summary>
    /// Log output sinks; can be combined (e.g. Console | File).
    /// </summary>
    [Flags]
    public enum LoggingMode
    {
        NoLog = 0,
        /// <summary>
        /// Values start at bit 1, so Console is 2, File is 4 and Console|File is 6.
        /// </summary>
        Console = 1 << 1,
        File = 1 << 2,
    }

    internal static class NativeMethods
    {
        private const string Kernel32_DllName = "kernel32.dll";

        // These are already defined by WinBase.h, but we don't want to include the header.
        internal const uint StdOutputHandle = unchecked((uint)-11);
        internal const uint StdErrorHandle = unchecked((uint)-12);

        // This is already defined by WinBase.h, but we don't want to include the header.
        internal const int ATTACH_PARENT_PROCESS = -1;

        [DllImport(Kernel32_DllName)]
        internal static extern void SetStdHandle(uint nStdHandle, IntPtr handle);

        [DllImport(Kernel32_DllName)]
        internal static extern IntPtr GetStdHandle(uint nStdHandle);

        [DllImport(Kernel32_DllName)]
        internal static extern bool AllocConsole();

        [DllImport(Kernel32_DllName)]
        internal static extern bool FreeConsole();

        [DllImport(Kernel32_DllName)]
        internal static extern IntPtr GetConsoleWindow();

        [DllImport(Kernel32_DllName)]
        internal static extern int GetConsoleOutputCP();

        // Attach parent process' console (if any) to us.
        [DllImport(Kernel32_DllName)]
        internal static extern bool AttachConsole(int processId);
    }

    /// <summary>
    /// Has a console been allocated (or attached) for this process?
    /// Result is cached after the first Win32 call.
    /// </summary>
    public static bool HasConsole
    {
        get
        {
            // Ask whether Windows has a console associated with this process.
            if(consoleInitiated == null)
                consoleInitiated = (NativeMethods.GetConsoleWindow() != IntPtr.Zero);
            return consoleInitiated.Value;
        }
    }

    /// <summary>
    /// Opens a console window to display the output
    /// on demand
    /// </summary>
    public static void ShowConsole()
    {
        if(HasConsole)
            return; // there's a console already for this process

        try
        {

            if(System.Diagnostics.Debugger.IsAttached)
            {
                // this fixes the problem of debugging with breakpoints AND have writeline
                // writing to when there's a console.
                var handle707 = new IntPtr(7);
                if(NativeMethods.GetStdHandle(NativeMethods.StdOutputHandle) != handle707)
                    NativeMethods.SetStdHandle(NativeMethods.StdOutputHandle, handle707);
                NativeMethods.SetStdHandle(NativeMethods.StdErrorHandle, new IntPtr(7));
            }
            NativeMethods.AllocConsole();

            // After AllocConsole, Console.Out and Console.Error are rebound to the new console's
            // streams. AutoFlush makes each line appear immediately.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        }
        catch
        {
            
        }

        // forget if it succeded or failed. this function shouldn't fail.
        // this is safe because we forget state of the console only when we explicity
        // ask for it to open.
        consoleInitiated = null;
    }

    /// <summary>
    /// Closes the console associated with the process, if any.
    /// </summary>
    public static void HideConsole()
    {
        if(HasConsole == false)
            return; // there's no console to close.
        
        try
        {
            NativeMethods.FreeConsole(); // this may throw
            Console.SetError(null!);
            Console.SetOut(null!);
        }
        catch
        {
            
        }
    }

    /// <summary>
    /// Opens the requested log sinks (console and/or file) and then reads the
    /// log filters.
    /// </summary>
    /// <param name="logMode">log output modes combination from <see cref="LoggingMode"/></param>
    /// <param name="logLevel">log level string</param>
    /// <param name="logFilePath">if started with file mode, should provide a file path</param>
    public static void Init(LoggingMode logMode, string logLevel, string logFilePath)
    {
        if(logMode.HasFlag(LoggingMode.Console))
        {
            ShowConsole();
            consoleEnabled = true;
        }
        if(logMode.HasFlag(LoggingMode.File))
        {
            InitFile(logFilePath);
        }
        // The default is set before parsing so a bare level in the string can override it. An
        // empty string leaves Warn.
        defaultVerbosity = (uint)LogLevel.Warn;


        ParseLogLevelString(logLevel);
    }

    private static void InitFile(string logFilePath)
    {
        // A null or empty path leaves file logging off even when File mode was requested.
        if(string.IsNullOrEmpty(logFilePath))
            return;
        try
        {
            // false truncates any existing file on each start. If opening fails, logFile stays
            // null and PlotFile writes nothing.
            logFile = new StreamWriter(logFilePath, false) { AutoFlush = true };
        }
        catch
        {
            
        }
    }

    internal static void PrintLog(System.DateTime time, LogLevel level, string domain, System.Exception? exception, string message, params object[] parameters)
    {
        // find log levels
        uint verbosity;
        // Keys are matched exactly and case-sensitively against the logger's domain, usually a
        // full type name. Domains with no entry fall back to defaultVerbosity.
        if(!logFilters.TryGetValue(domain, out verbosity))
            verbosity = defaultVerbosity;

        // if level is greater than verbosity don't print
        if((uint)level > verbosity)
            return;

        var msg = "";

        // Formatting only when parameters are given lets a message containing literal braces print
        // unchanged instead of raising FormatException.
        if(parameters.Length > 0)
        {
            try
            {
                msg = String.Format(message, parameters);
            }
            catch(Exception e)
            {
                // We decided not to crash if something got crazy, at least display the logs!
                msg = e.ToString();
                msg = msg + "\n" + message;
                // The verbosity check above already ran with the caller's level and domain, so
                // these overrides change only the printed level label, colour and domain column.
                level = LogLevel.Error;
                // We also want this logger to be written to log
                domain = "ViewerApp.AppLog";
            }
        }
        else
        {
            msg = message;
        }
        if(exception is not null)
            msg = msg + "\n" + exception.ToString();
        // make domain maximum 30 chars
        domain = domain.Length > 30 ? domain.Substring(domain.Length - 30) : domain;

        // format log message
        var formattedMessage = String.Format("{0, -22} |{1 , 7}|{2, 30}| {3}",
            time.ToString("yyyy/MM/dd HH:mm:ss.fff"),
            level.ToString(),
            domain,
            msg);
        try
        {
            // Both sinks share one try, so an exception from the console write also skips the file
            // write for that message.
            PlotConsole(formattedMessage, GetConsoleColor(level));
            PlotFile(formattedMessage);
        }
        catch
        {
        }
    }

    private static ConsoleColor GetConsoleColor(LogLevel level)
    {
        switch(level)
        {
            case LogLevel.Error:
                return ConsoleColor.Red;
            case LogLevel.Warn:
                return ConsoleColor.Yellow;
            case LogLevel.Info:
                return ConsoleColor.Green;
            case LogLevel.Debug:
                return ConsoleColor.Cyan;
            case LogLevel.Trace:
                return ConsoleColor.Gray;
            default:
                return ConsoleColor.White;
        }
    }
    private static void PlotConsole(string txt, ConsoleColor color)
    {
        
        // consoleEnabled is set only by Init in Console mode. A console opened by ShowConsole
        // alone, or inherited from a parent, receives no log lines.
        if(HasConsole == false || consoleEnabled == false)
            return;
        
        // The previous colour is restored so later console output from other code keeps its own
        // colour.
        var prebackColor = Console.ForegroundColor;
        Console.CursorSize = 16;
        Console.ForegroundColor = color;
        Console.WriteLine(txt);
        Console.ForegroundColor = prebackColor;
    }
    private static void PlotFile(string txt)
    {
        if(logFile == null)
            return;
        logFile.WriteLine(txt);
    }

    /// <summary>
    /// Log level string is a CSV containing "&lt;Domain&gt;@&lt;LogLevel&gt;" pairs
    /// or just "&lt;LogLevel&gt;" if default level is to be changed.
    /// Duplicate domains are resolved to the first value found; if several
    /// default levels are given, the last one wins.
    /// 
    /// Examples
    /// Debug
    /// Debug,Error
    /// Trace,Dcv@Warn,MessageBridge@Debug,Error@Error,Error@Info
    /// </summary>
    /// <param name="logLevel"></param>
    static void ParseLogLevelString(string logLevel)
    {
        if(string.IsNullOrEmpty(logLevel))
            return;

        var pairs = logLevel.Split(',');
        foreach(var pair in pairs)
        {
            var fields = pair.Split('@');
            // A single field is a bare level. Enum.TryParse ignores case and also accepts numeric
            // strings, and unparseable tokens are skipped. Tokens containing two or more '@' match
            // neither branch and are ignored.
            if(fields.Length == 1)
            {
                // this is default level setting, a later one overrides an earlier one.
                if(Enum.TryParse(fields[0], true, out LogLevel val))
                {
                    defaultVerbosity = (uint)val;
                }
                continue;
            }
            if(fields.Length == 2)
            {
                // this is a domain name
                // TryParse(,true,) makes sure the LogLevel is parsed case insensitively
                if(Enum.TryParse(fields[1], true, out LogLevel val) == true)
                {
                    // ok this is a valid setting and is not added previously
                    if(logFilters.ContainsKey(fields[0]) == false)
                    {
                        // For "Trace,Dcv@Warn,Error@Error,Error@Info" the default becomes Trace,
                        // Dcv maps to Warn, and the domain "Error" maps to Error. Its later Info
                        // entry is dropped because the first value wins.
                        logFilters.Add(fields[0], (uint)val);
                    }
                }
            }
        }
    }
}

/// <summary>
/// Lightweight per-class logging facade. The owning class name is used as the
/// "domain" (passed in, or derived from the calling method's declaring type),
/// and each call forwards to the AppStream SDK's <c>DcvLogWrapper</c>.
/// Typical usage: <c>readonly Logger log = new Logger();</c>.
/// </summary>
class Logger
{
    static object handlerLock = new object();
    readonly string domainName;

    public Logger(string domain = "")
    {
        // This is the domain that we are gonna annotate all the log we're about to write
        // on, so that there's going to be a hint about which class we are logging care of.
        domainName = domain;
        if(string.IsNullOrEmpty(domainName))
        {
            // we're figuring this if it's not supplied.
            domainName = new StackFrame(1).GetMethod()?.DeclaringType?.FullName ?? "DOMAIN MISSING";
        }
    }
    public void Debug(string message, params object[] parameters)
    {
        Log(DcvWpf.LogLevel.Debug, null, message, parameters);
    }

    public void Debug(System.Exception exception, string message, params object[] parameters)
    {
        Log(DcvWpf.LogLevel.Debug, exception, message, parameters);
    }

    public void Error(string message, params object[] parameters)
    {
        Log(DcvWpf.LogLevel.Error, null, message, parameters);
    }

    public void Error(System.Exception exception, string message, params object[] parameters)
    {
        Log(DcvWpf.LogLevel.Error, exception, message, parameters);
    }

    public void Info(string message, params object[] parameters)
    {
        Log(DcvWpf.LogLevel.Info, null, message, parameters);
    }

    public void Info(System.Exception exception, string message, params object[] parameters)
    {
        Log(DcvWpf.LogLevel.Info, exception, message, parameters);
    }

    public void Trace(string message, params object[] parameters)
    {
        Log(DcvWpf.LogLevel.Trace, null, message, parameters);
    }

    public void Trace(System.Exception exception, string message, params object[] parameters)
    {
        Log(DcvWpf.LogLevel.Trace, exception, message, parameters);
    }

    public void Warn(string message, params object[] parameters)
    {
        Log(DcvWpf.LogLevel.Warn, null, message, parameters);
    }

    public void Warn(System.Exception exception, string message, params object[] parameters)
    {
        Log(DcvWpf.LogLevel.Warn, exception, message, parameters);
    }
    void Log(DcvWpf.LogLevel level, System.Exception? exception, string message, params object[] parameters)
    {
        // nothing is to be written, don't waste time and resources.
        if(string.IsNullOrEmpty(message) && exception == null)
            return;
        // NOTE: log time is taken in UTC
        AppStream.Log.DcvLogWrapper.HandleDcvLog(DateTime.UtcNow , level, domainName, exception, message, parameters);
    }

}
