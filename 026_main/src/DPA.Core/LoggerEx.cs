/*
 * Adds optional trace logging of a data provider's updates while passing the provider on to
 * callers.
 */
using System;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Util;

namespace DPA.Plugin.Implementation
{
  public static class LoggerEx
  {
    public static IDataProvider<T> TraceUpdates<T>(
      this IDataProvider<T> source,
      ILogger logger,
      string providerName,
      Func<T, string> itemToText = null)
    {
      // When tracing is off the source is returned unwrapped. A null value logs `<null>`, and
      // otherwise itemToText is used, falling back to ToString.
      if (logger.IsTraceEnabled())
        source = source.TrackBeforeChange(update => { logger.Trace("{0} updated to: {1}", providerName, update.Value != null ? itemToText?.Invoke(update.Value) ?? update.Value.ToString() : "<null>"); });

      return source;
    }
  }
}
