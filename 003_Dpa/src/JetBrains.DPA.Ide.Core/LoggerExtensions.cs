/*
 * Logs every inner exception of an aggregate exception, either silently or as an error. Flatten
 * first unwraps nested aggregates, so each leaf exception is logged on its own. A null argument is
 * ignored.
 */
using System;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DPA.Ide.Core.IdeEvents
{
  public static class LoggerExtensions
  {
    public static void LogAggregatedException(this ILogger logger, AggregateException exception, bool silently = false)
    {
      if (exception == null)
        return;

      foreach (var exceptionInner in exception.Flatten().InnerExceptions)
      {
        // filter cancellation exception - we don't want to log it when application exits
        if (exceptionInner is OperationCanceledException)
          continue;

        if (silently)
          logger.LogExceptionSilently(exceptionInner);
        else
          logger.Error(exceptionInner);
      }
    }
  }
}
