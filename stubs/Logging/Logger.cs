// Stand-in for JetBrains logging (JetBrains.Util.ILogger, JetBrains.Util.Logging.Logger, JetBrains.Diagnostics helpers):
// a logger per category writes the messages at or above Logger.Level to the standard error.
using System;
using System.Diagnostics;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Util
{
  public enum LoggingLevel { TRACE, VERBOSE, INFO, WARN, ERROR }

  /// <summary>Where an exception comes from: the product's own fault, or the world outside it (files, processes).</summary>
  public enum ExceptionOrigin { Other, OuterWorld }

  public interface ILogger
  {
    bool IsEnabled(LoggingLevel level);
    void Log(LoggingLevel level, string message, Exception exception = null);
  }

  public static class LoggerEx
  {
    public static bool IsTraceEnabled(this ILogger logger) => logger.IsEnabled(LoggingLevel.TRACE);
    public static void Trace(this ILogger logger, string message) => logger.Log(LoggingLevel.TRACE, message);
    public static void Trace(this ILogger logger, string format, params object[] args) => logger.Log(LoggingLevel.TRACE, string.Format(format, args));
    public static void Verbose(this ILogger logger, string message) => logger.Log(LoggingLevel.VERBOSE, message);
    public static void Verbose(this ILogger logger, string format, params object[] args) => logger.Log(LoggingLevel.VERBOSE, string.Format(format, args));
    public static void Info(this ILogger logger, string message) => logger.Log(LoggingLevel.INFO, message);
    public static void Info(this ILogger logger, string format, params object[] args) => logger.Log(LoggingLevel.INFO, string.Format(format, args));
    public static void Warn(this ILogger logger, string message) => logger.Log(LoggingLevel.WARN, message);
    public static void Warn(this ILogger logger, string format, params object[] args) => logger.Log(LoggingLevel.WARN, string.Format(format, args));
    public static void Warn(this ILogger logger, Exception exception, string message) => logger.Log(LoggingLevel.WARN, message, exception);
    public static void Warn(this ILogger logger, Exception exception, ExceptionOrigin origin = ExceptionOrigin.Other, string comment = null) =>
      logger.Log(LoggingLevel.WARN, $"{comment} ({origin})", exception);
    public static void Error(this ILogger logger, string message) => logger.Log(LoggingLevel.ERROR, message);
    public static void Error(this ILogger logger, Exception exception, ExceptionOrigin origin, string comment) =>
      logger.Log(LoggingLevel.ERROR, $"{comment} ({origin})", exception);
    public static void Error(this ILogger logger, Exception exception, string message = null) => logger.Log(LoggingLevel.ERROR, message ?? exception.Message, exception);

    /// <summary>Runs the function; an exception it throws is logged and gives the default value.</summary>
    public static T Catch<T>(this ILogger logger, Func<T> func)
    {
      try
      {
        return func();
      }
      catch (Exception e)
      {
        logger.Error(e);
        return default;
      }
    }
  }
}

namespace JetBrains.Util.Logging
{
  public static class Logger
  {
    public static LoggingLevel Level { get; set; } = LoggingLevel.WARN;

    public static ILogger GetLogger<T>() => GetLogger(typeof(T));
    public static ILogger GetLogger(Type type) => new CategoryLogger(type.FullName);

    /// <summary>Runs the action; an exception it throws is logged.</summary>
    public static void Catch(Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        GetLogger(typeof(Logger)).Error(e);
      }
    }

    private sealed class CategoryLogger : ILogger
    {
      public CategoryLogger(string category) { Category = category; }

      public string Category { get; }
      public bool IsEnabled(LoggingLevel level) => level >= Level;

      public void Log(LoggingLevel level, string message, Exception exception = null)
      {
        if (IsEnabled(level)) Console.Error.WriteLine($"{level} {Category}: {message}{(exception == null ? "" : " " + exception)}");
      }
    }
  }
}

namespace JetBrains.Diagnostics
{
  /// <summary>The logger's trace level, got only while it is enabled.</summary>
  public sealed class TraceLog
  {
    internal TraceLog(ILogger logger) { Logger = logger; }

    public ILogger Logger { get; }
    public void Log(string message) => Logger.Log(LoggingLevel.TRACE, message);
  }

  public static class TraceLogEx
  {
    public static TraceLog Trace(this ILogger logger) => logger.IsTraceEnabled() ? new TraceLog(logger) : null;

    /// <summary>Traces how long the scope took; nothing when tracing is off.</summary>
    public static IDisposable StopwatchCookie(this TraceLog log, string activity)
    {
      if (log == null) return null;
      var stopwatch = Stopwatch.StartNew();
      return new Cookie(() => log.Log($"{activity} took {stopwatch.ElapsedMilliseconds} ms"));
    }

    private sealed class Cookie : IDisposable
    {
      private readonly Action myAction;
      public Cookie(Action action) { myAction = action; }
      public void Dispose() => myAction();
    }
  }
}

namespace JetBrains.Diagnostics
{
  public static class AssertionEx
  {
    /// <summary>The value, or an exception when it is null.</summary>
    public static T NotNull<T>(this T value, string message = null) where T : class =>
      value ?? throw new InvalidOperationException(message ?? typeof(T).Name + " is null");
  }
}
