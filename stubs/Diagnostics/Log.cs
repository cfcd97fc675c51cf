// Stand-in for JetBrains.Diagnostics logging: logs come from a replaceable factory; the default one writes errors to
// the console.
using System;

namespace JetBrains.Diagnostics
{
  /// <summary>
  /// Only Error is declared in this stub, unlike the ILog of JetBrains.Diagnostics, which also has
  /// Category, IsEnabled and Log and gets Error as an extension.
  /// </summary>
  public interface ILog
  {
    void Error(Exception exception, string message);
  }

  public interface ILogFactory
  {
    ILog GetLog(string category);
  }

  public static class Log
  {
    private static ILogFactory ourFactory = new ConsoleLogFactory();

    public static void UsingLogFactory(ILogFactory factory) => ourFactory = factory;

    public static ILog GetLog(string category) => ourFactory.GetLog(category);

    private sealed class ConsoleLogFactory : ILogFactory, ILog
    {
      public ILog GetLog(string category) => this;

      public void Error(Exception exception, string message) => Console.Error.WriteLine($"ERROR {message} {exception}");
    }
  }

  public static class LogEx
  {
    public static JetBrains.Util.ILogger Assert(this JetBrains.Util.ILogger logger, bool condition, string message)
    {
      if (!condition) logger.Log(LoggingLevel.ERROR, "Assertion failed: " + message);
      return logger;
    }

    public static TraceLog Trace(this JetBrains.Util.ILogger logger) => logger.IsEnabled(LoggingLevel.TRACE) ? new TraceLog(logger) : null;

    public static void Error(this ILog log, string format, params object[] args) => log.Error(null, string.Format(format, args));
  }
}

namespace JetBrains.Diagnostics.Internal
{
  public sealed class NullLog : ILog
  {
    public static readonly NullLog Instance = new NullLog();

    public void Error(Exception exception, string message) { }
  }
}
