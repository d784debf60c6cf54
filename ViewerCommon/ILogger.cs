using System;

namespace ViewerCommon;

/// <summary>Per-class logger handed out by <see cref="LogManager.GetCurrentClassLogger"/>.</summary>
public interface ILogger
{
    /// <summary>
    /// The message is a composite format string; parameters fill its {0}, {1} placeholders.
    /// </summary>
    void Debug(Exception exception, string message, params object[] parameters);

    void Info(string message, params object[] parameters);

    void Warn(Exception exception, string message, params object[] parameters);
}
