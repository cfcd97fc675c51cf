// Stand-in for the platform's logging (JetBrains.Util.ILogger, JetBrains.Util.Logging.Logger): each logger writes its
// messages, under its category, to System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace JetBrains.Util
{
  public interface ILogger
  {
    void Log(string level, string message);
  }

  public static class LoggerExtensions
  {
    public static void Verbose(this ILogger logger, string format, params object[] args) => logger.Log("VERBOSE", Format(format, args));
    public static void Info(this ILogger logger, string format, params object[] args) => logger.Log("INFO", Format(format, args));

    /// <summary>Runs the function; an exception it throws is logged, and gives the default value.</summary>
    public static T Catch<T>(this ILogger logger, Func<T> function)
    {
      try
      {
        return function();
      }
      catch (Exception e)
      {
        logger.Log("ERROR", e.ToString());
        return default;
      }
    }

    private static string Format(string format, object[] args) => args.Length == 0 ? format : string.Format(format, args);
  }
}

namespace JetBrains.Util.Logging
{
  public static class Logger
  {
    public static ILogger GetLogger<T>() => new TraceLogger(typeof(T).FullName);

    private sealed class TraceLogger : ILogger
    {
      private readonly string myCategory;

      public TraceLogger(string category) { myCategory = category; }

      public void Log(string level, string message) => Trace.WriteLine($"{level} {message}", myCategory);
    }
  }
}
