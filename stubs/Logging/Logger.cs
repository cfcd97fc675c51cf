// Stand-in for JetBrains logging (JetBrains.Util.ILogger, JetBrains.Util.Logging.Logger, JetBrains.Diagnostics helpers):
// a logger per category writes the messages at or above Logger.Level to the standard error and hands them to the
// listeners attached for its category (a file listener, or the program's own), or to those of every category down to
// their own level.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Util
{
  /// <summary>Where an exception comes from: the product's own fault, the world outside it (files, processes), or the
  /// compiler and runtime.</summary>
  public enum ExceptionOrigin { Other, OuterWorld, CompilerAndRuntime }

  public interface ILogger : ILog
  {
    bool IsEnabled(LoggingLevel level);
    void Log(LoggingLevel level, string message, Exception exception = null);
  }

  public static class ILoggerEx
  {

    public static bool IsTraceEnabled(this ILogger logger) => logger.IsEnabled(LoggingLevel.TRACE);
    public static bool IsVerboseEnabled(this ILogger logger) => logger.IsEnabled(LoggingLevel.VERBOSE);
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
    public static void Trace(this ILogger logger, Exception exception, string message) => logger.Log(LoggingLevel.TRACE, message, exception);
    public static void Error(this ILogger logger, string message) => logger.Log(LoggingLevel.ERROR, message);
    public static void Error(this ILogger logger, string format, params object[] args) => logger.Log(LoggingLevel.ERROR, string.Format(format, args));
    public static void Error(this ILogger logger, Exception exception, ExceptionOrigin origin, string comment) =>
      logger.Log(LoggingLevel.ERROR, $"{comment} ({origin})", exception);
    public static void Error(this ILogger logger, Exception exception, string message = null) => logger.Log(LoggingLevel.ERROR, message ?? exception.Message, exception);

    /// <summary>Runs the function; an exception it throws is logged and gives the default value.</summary>
    public static void LogMessage(this ILogger logger, LoggingLevel level, string format, params object[] args) =>
      logger.Log(level, args.Length == 0 ? format : format.Contains("{") ? string.Format(format, args) : format + " " + string.Join(" ", args));
    public static void LogException(this ILogger logger, Exception exception) => logger.Log(LoggingLevel.ERROR, exception.Message, exception);
    public static void LogException(this ILogger logger, LoggingLevel level, Exception exception, ExceptionOrigin origin) =>
      logger.Log(level, $"{exception.Message} ({origin})", exception);

    /// <summary>Logs how long the work until the cookie is disposed took.</summary>
    public static IDisposable PerformanceCookie(this ILogger logger, string name)
    {
      var watch = Stopwatch.StartNew();
      return new Cookie(() => logger.Verbose(name + ": " + watch.ElapsedMilliseconds + " ms"));
    }

    private sealed class Cookie : IDisposable
    {
      private readonly Action myDispose;
      public Cookie(Action dispose) { myDispose = dispose; }
      public void Dispose() => myDispose();
    }

    public static void CatchSilent(this ILogger logger, Action action) => logger.CatchSilent(() =>
    {
      action();
      return 0;
    });

    public static T CatchSilent<T>(this ILogger logger, Func<T> func)
    {
      try
      {
        return func();
      }
      catch (Exception e)
      {
        logger.LogExceptionSilently(e);
        return default(T);
      }
    }

    /// <summary>Runs the action; an exception it throws is only traced.</summary>
    public static void CatchIgnore(this ILogger logger, Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        logger.Log(LoggingLevel.TRACE, e.Message, e);
      }
    }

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

    /// <summary>Runs the action; an exception it throws is logged.</summary>
    public static void Catch(this ILogger logger, Action action) => logger.Catch(() =>
    {
      action();
      return true;
    });

    public static void Error(this ILogger logger, Exception exception, string format, params object[] args) =>
      logger.Log(LoggingLevel.ERROR, string.Format(format, args), exception);

    /// <summary>Runs the calculation and logs how long it took.</summary>
    public static T DoCalculation<T>(this ILogger logger, string name, string comment, Func<T> calculation)
    {
      var stopwatch = Stopwatch.StartNew();
      var result = calculation();
      logger.Log(LoggingLevel.VERBOSE, $"{name}{(comment == null ? "" : " (" + comment + ")")} took {stopwatch.ElapsedMilliseconds} ms");
      return result;
    }

    public static T DoCalculation<T>(this ILogger logger, string name, Func<T> calculation) => logger.DoCalculation(name, null, calculation);

    public static IDisposable StopwatchCookie(this ILogger logger, string activity) => logger.Trace().StopwatchCookie(activity);

    public static IDisposable StopwatchCookie(this ILogger logger, string owner, string activity) => logger.StopwatchCookie(owner + ": " + activity);
  }
}

namespace JetBrains.Util.Logging
{
  public static class Logger
  {
    private static readonly List<KeyValuePair<string, ILogEventListener>> ourListeners = new List<KeyValuePair<string, ILogEventListener>>();
    private static readonly List<KeyValuePair<LoggingLevel, ILogEventListener>> ourOmnipresentListeners = new List<KeyValuePair<LoggingLevel, ILogEventListener>>();

    public static LoggingLevel Level { get; set; } = LoggingLevel.WARN;

    public const string JETLOGS_DIRECTORY_ENV_VARIABLE = "JETLOGS_DIRECTORY";

    /// <summary>Where the logs go: the folder the environment names, else JetLogs in the temporary folder.</summary>
    public static FileSystemPath LogFolderPath =>
      FileSystemPath.Parse(Environment.GetEnvironmentVariable(JETLOGS_DIRECTORY_ENV_VARIABLE) ?? Path.Combine(Path.GetTempPath(), "JetLogs"));

    /// <summary>Deletes the logs of the folder older than a week.</summary>
    public static void CleanupOldLogFiles(FileSystemPath folder)
    {
      if (!Directory.Exists(folder.FullPath)) return;
      foreach (var file in Directory.GetFiles(folder.FullPath, "*.log").Where(f => File.GetLastWriteTime(f) < DateTime.Now.AddDays(-7)))
        Catch(() => File.Delete(file));
    }

    public static ILogger GetLogger<T>() => GetLogger(typeof(T));
    public static ILogger GetLogger(Type type) => new CategoryLogger(type.FullName);
    public static ILogger GetLogger(string category) => new CategoryLogger(category);

    public static void LogError(string message) => GetLogger("Logger").Error(message);


    /// <summary>The listener gets the events of the categories that start with the given one, while the lifetime lasts.</summary>
    public static void AttachListener<T>(Lifetime lifetime, Func<T> createListener, string category, string id) where T : ILogEventListener
    {
      var entry = new KeyValuePair<string, ILogEventListener>(category, createListener());
      lock (ourListeners) ourListeners.Add(entry);
      lifetime.OnTermination(() => { lock (ourListeners) ourListeners.Remove(entry); });
    }

    /// <summary>The listener gets the events of every category at or above its level, while the lifetime lasts.</summary>
    internal static void AttachOmnipresentListener(Lifetime lifetime, ILogEventListener listener, LoggingLevel level)
    {
      var entry = new KeyValuePair<LoggingLevel, ILogEventListener>(level, listener);
      lock (ourListeners) ourOmnipresentListeners.Add(entry);
      lifetime.OnTermination(() => { lock (ourListeners) ourOmnipresentListeners.Remove(entry); });
    }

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

    public static void CatchSilent(Action action) => CatchSilent(() =>
    {
      action();
      return 0;
    }, 0);

    public static T CatchSilent<T>(Func<T> func) => CatchSilent(func, default);

    /// <summary>The function's value, or the default when it throws (logged).</summary>
    public static T CatchSilent<T>(Func<T> func, T defaultValue)
    {
      try
      {
        return func();
      }
      catch (Exception e)
      {
        GetLogger(typeof(Logger)).LogExceptionSilently(e);
        return defaultValue;
      }
    }

    public static void LogMessage(string format, params object[] args) => LogMessage(LoggingLevel.INFO, format, args);
    public static void LogMessage(LoggingLevel level, string format, params object[] args) => GetLogger(typeof(Logger)).LogMessage(level, format, args);
    public static void LogException(Exception exception) => GetLogger(typeof(Logger)).LogException(exception);
    public static void LogExceptionSilently(Exception exception) => GetLogger(typeof(Logger)).LogExceptionSilently(exception);

    /// <summary>Runs the action; what it throws is logged as a message only, and goes no further.</summary>
    public static void CatchIgnore(Action action, string comment)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        GetLogger(typeof(Logger)).Log(LoggingLevel.INFO, comment ?? e.Message);
      }
    }

    private sealed class CategoryLogger : ILogger
    {
      public CategoryLogger(string category) { Category = category; }

      public string Category { get; }
      public bool IsEnabled(LoggingLevel level)
      {
        lock (ourListeners) return level <= Level || ourOmnipresentListeners.Any(l => level <= l.Key);
      }

      public void Log(LoggingLevel level, string message, Exception exception = null)
      {
        if (!IsEnabled(level)) return;
        ILogEventListener[] listeners;
        lock (ourListeners)
          listeners = ourOmnipresentListeners.Where(l => level <= l.Key).Select(l => l.Value)
            .Concat(level <= Level ? ourListeners.Where(l => Category.StartsWith(l.Key)).Select(l => l.Value) : new ILogEventListener[0]).ToArray();
        if (level <= Level) Console.Error.WriteLine($"{level} {Category}: {message}{(exception == null ? "" : " " + exception)}");
        foreach (var listener in listeners) listener.OnLogEvent(new LogEvent(Category, level, message, exception));
      }

      public void Error(Exception exception, string message) => Log(LoggingLevel.ERROR, message ?? exception?.Message, exception);
    }
  }

  public interface ILogEventListener
  {
    void OnLogEvent(LogEvent logEvent);
  }

  public sealed class LogEvent
  {
    public LogEvent(string category, LoggingLevel level, string message, Exception exception)
    {
      Category = category;
      Level = level;
      Message = message;
      Exception = exception;
    }

    public string Category { get; }
    public LoggingLevel Level { get; }
    public string Message { get; }
    public Exception Exception { get; }
    public string FullMessage => Exception == null ? Message : Message + Environment.NewLine + Exception;
  }

  /// <summary>Appends each event as a line to the file the pattern names: {env.NAME}, {pname} and {date} are filled in.</summary>
  public sealed class FileLogEventListener : ILogEventListener
  {
    private readonly string myPath;

    public FileLogEventListener(FileSystemPath path) : this(path.FullPath, true) { }

    public FileLogEventListener(string pathPattern, bool append)
    {
      myPath = pathPattern.Replace("{pname}", Process.GetCurrentProcess().ProcessName).Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd"));
      foreach (var variable in Environment.GetEnvironmentVariables().Keys.Cast<string>())
        myPath = myPath.Replace("{env." + variable + "}", Environment.GetEnvironmentVariable(variable));
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(myPath)));
      if (!append) File.WriteAllText(myPath, "");
    }

    public void OnLogEvent(LogEvent logEvent)
    {
      lock (this) File.AppendAllText(myPath, $"{DateTime.Now:HH:mm:ss.fff} {logEvent.Level} {logEvent.Category}: {logEvent.FullMessage}{Environment.NewLine}");
    }
  }

  /// <summary>A log configuration, with none of the appenders and levels the real model may hold.</summary>
  public sealed class XmlLogConfigModel
  {
  }

  /// <summary>Log configuration from a file: the level of its root element, as in &lt;configuration&gt;&lt;root level="INFO" /&gt;.</summary>
  public sealed class LogManager
  {
    public static readonly LogManager Instance = new LogManager();

    /// <summary>Takes the configuration; the model holds no levels, so the default one (warnings and errors) is set.</summary>
    public void SetConfig(XmlLogConfigModel config, bool merge) => Logger.Level = LoggingLevel.WARN;

    /// <summary>The listener gets the events of every category at or above the level, while the lifetime lasts.</summary>
    public void AddOmnipresentLogger(Lifetime lifetime, ILogEventListener listener, LoggingLevel level) =>
      Logger.AttachOmnipresentListener(lifetime, listener, level);

    public void Initialize(FileSystemPath configPath)
    {
      var level = (string) XDocument.Load(configPath.FullPath).Root?.Element("root")?.Attribute("level");
      if (Enum.TryParse(level, true, out LoggingLevel parsed)) Logger.Level = parsed;
    }
  }
}

namespace JetBrains.Diagnostics
{
  /// <summary>From the most severe: a level enables itself and those before it.</summary>
  public enum LoggingLevel { OFF, FATAL, ERROR, WARN, INFO, VERBOSE, TRACE }

  /// <summary>The logger's trace level, got only while it is enabled.</summary>
  public sealed class TraceLog
  {
    internal TraceLog(ILogger logger) { Logger = logger; }

    public ILogger Logger { get; }
    public void Log(string message) => Logger.Log(LoggingLevel.TRACE, message);
  }

  public static class TraceLogEx
  {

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
  public static class Assertion
  {
    public static T NotNull<T>(T? value) where T : struct => value ?? throw new InvalidOperationException(typeof(T).Name + " is null");
    public static T NotNull<T>(T value) where T : class => value ?? throw new InvalidOperationException(typeof(T).Name + " is null");
    public static T NotNull<T>(T value, string message) where T : class => value.NotNull(message);
  }

  public static class AssertionEx
  {
    public static T NotNull<T>(this T? value) where T : struct => Assertion.NotNull(value);

    /// <summary>The value, or an exception when it is null.</summary>
    public static T NotNull<T>(this T value, string message = null) where T : class =>
      value ?? throw new InvalidOperationException(message ?? typeof(T).Name + " is null");
  }
}

namespace JetBrains.Util.Logging
{
  public static class LoggerEx
  {
    /// <summary>Logs the exception as a warning: the user is not told.</summary>
    public static void LogExceptionSilently(this ILogger logger, Exception exception) => logger.Log(LoggingLevel.WARN, exception.Message, exception);
  }
}

namespace JetBrains.Util.Logging
{
  public static class LoggerStructuredEx
  {
    /// <summary>Logs, as a trace, how long the work until the cookie's disposal took.</summary>
    public static IDisposable PerformanceCookie(ILogger logger, string name)
    {
      var watch = Stopwatch.StartNew();
      return new Cookie(() => logger.Trace()?.Log(name + " took " + watch.ElapsedMilliseconds + " ms"));
    }

    private sealed class Cookie : IDisposable
    {
      private readonly Action myOnDispose;
      public Cookie(Action onDispose) { myOnDispose = onDispose; }
      public void Dispose() => myOnDispose();
    }
  }
}
