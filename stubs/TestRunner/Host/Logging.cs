// Stand-in for the test runner's logging (JetBrains.ReSharper.TestRunner.Logging): loggers over NLog, whose targets
// are a log file when the command line names one and, while the IDE is connected, the IDE's log; loggers of other
// application domains log through the default domain's.
using System;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Implementation;
using NLog;
using NLog.Config;
using NLog.Targets;
using ILogger = JetBrains.ReSharper.TestRunner.Abstractions.ILogger;

namespace JetBrains.ReSharper.TestRunner.Logging
{
  public static class Log
  {
    private static readonly LoggingConfiguration ourConfiguration = new LoggingConfiguration();
    private static LogLevel ourMinLevel = LogLevel.Info;

    /// <summary>Logs of the level given and above go to the file, if any, and to the targets installed.</summary>
    public static void Setup(string file, LoggingLevel level)
    {
      ourMinLevel = ToNLog(level);
      ourConfiguration.AddRule(LogLevel.Error, LogLevel.Fatal, new ConsoleTarget("Console") { Error = true });
      if (file != null)
        ourConfiguration.AddRule(ourMinLevel, LogLevel.Fatal, new FileTarget("File") { FileName = file });
      LogManager.Configuration = ourConfiguration;
      Abstractions.Logger.Factory = new LoggerFactory();
    }

    public static void InstallTarget(Target target)
    {
      ourConfiguration.AddRule(ourMinLevel, LogLevel.Fatal, target);
      LogManager.Configuration = ourConfiguration;
    }

    public static void RemoveTarget(Target target)
    {
      ourConfiguration.RemoveTarget(target.Name);
      LogManager.Configuration = ourConfiguration;
    }

    public static void Flush()
    {
      LogManager.Flush();
    }

    internal static LogLevel ToNLog(LoggingLevel level) =>
      level == LoggingLevel.OFF ? LogLevel.Off : level == LoggingLevel.FATAL ? LogLevel.Fatal : level == LoggingLevel.ERROR ? LogLevel.Error :
      level == LoggingLevel.WARN ? LogLevel.Warn : level == LoggingLevel.INFO ? LogLevel.Info : level == LoggingLevel.VERBOSE ? LogLevel.Debug : LogLevel.Trace;

    private sealed class LoggerFactory : LongLivedMarshalByRefObject, ILoggerFactory
    {
      public ILogger GetLogger(string category) => new NLogLogger(LogManager.GetLogger(category));

      public void Setup(AppDomain domain)
      {
        var setter = (FactorySetter) domain.CreateInstanceFromAndUnwrap(typeof(FactorySetter).Assembly.Location, typeof(FactorySetter).FullName);
        setter.Set(this);
      }
    }

    private sealed class NLogLogger : LongLivedMarshalByRefObject, ILogger
    {
      private readonly NLog.Logger myLogger;

      public NLogLogger(NLog.Logger logger)
      {
        myLogger = logger;
      }

      public void Log(LoggingLevel level, string message, Exception exception = null) => myLogger.Log(ToNLog(level), exception, message);
    }
  }

  /// <summary>Sets the logger factory of the application domain it is created in.</summary>
  public sealed class FactorySetter : LongLivedMarshalByRefObject
  {
    public void Set(ILoggerFactory factory) => Abstractions.Logger.Factory = factory;
  }

  /// <summary>A logger handed to another application domain.</summary>
  public sealed class LoggerProxy : LongLivedMarshalByRefObject, ILogger
  {
    private readonly ILogger myLogger;

    public LoggerProxy(ILogger logger)
    {
      myLogger = logger;
    }

    public void Log(LoggingLevel level, string message, Exception exception = null) => myLogger.Log(level, message, exception);
  }

  /// <summary>Sends each log entry to the IDE while the lifetime lasts.</summary>
  public sealed class ServerLogTarget : TargetWithLayout
  {
    private readonly Lifetime myLifetime;
    private readonly IMessageBroker myBroker;

    public ServerLogTarget(Lifetime lifetime, IMessageBroker broker)
    {
      myLifetime = lifetime;
      myBroker = broker;
      Layout = "${message}${onexception:${newline}${exception:format=tostring}}";
    }

    protected override void Write(LogEventInfo logEvent)
    {
      if (myLifetime.IsAlive)
        myBroker.SendMessage(new LogMessage { Level = logEvent.Level.Name, Category = logEvent.LoggerName, Text = RenderLogEvent(Layout, logEvent) });
    }
  }
}
