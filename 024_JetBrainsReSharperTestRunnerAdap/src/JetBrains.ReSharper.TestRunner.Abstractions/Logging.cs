/*
 * Logging goes through a process-wide factory. The extension methods map each call to a
 * LoggingLevel, and Debug maps to VERBOSE.
 */
using System;
using JetBrains.Diagnostics;

namespace JetBrains.ReSharper.TestRunner.Abstractions
{
  public interface ILogger
  {
    void Log(LoggingLevel level, string message, Exception exception = null);
  }

  public interface ILoggerFactory
  {
    ILogger GetLogger(string category);

    /// <summary>Makes the loggers of the other application domain log here.</summary>
    void Setup(AppDomain domain);
  }

  public static class Logger
  {
    /// <summary>Set by the program's start, and in each application domain by <see cref="ILoggerFactory.Setup"/>.</summary>
    public static ILoggerFactory Factory { get; set; }

    /// <summary>
    /// Uses the type's full name as the category. While Factory is unset this throws
    /// NullReferenceException.
    /// </summary>
    public static ILogger GetLogger<T>()
    {
      return Factory.GetLogger(typeof(T).FullName);
    }

    public static void Trace(this ILogger logger, string message)
    {
      logger.Log(LoggingLevel.TRACE, message);
    }

    public static void Debug(this ILogger logger, string message)
    {
      logger.Log(LoggingLevel.VERBOSE, message);
    }

    public static void Info(this ILogger logger, string message)
    {
      logger.Log(LoggingLevel.INFO, message);
    }

    public static void Warn(this ILogger logger, string message)
    {
      logger.Log(LoggingLevel.WARN, message);
    }

    public static void Error(this ILogger logger, string message)
    {
      logger.Log(LoggingLevel.ERROR, message);
    }

    public static void Error(this ILogger logger, Exception exception, string message = null)
    {
      // When no message is given, the exception's own message is logged along with the exception.
      logger.Log(LoggingLevel.ERROR, message ?? exception.Message, exception);
    }
  }
}
