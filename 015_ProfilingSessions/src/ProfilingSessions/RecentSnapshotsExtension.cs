/*
 * Derives display data for recent snapshots and profile configurations. It produces a
 * profiling-type label from the configuration's info object and a small icon from the argument's
 * type and the host. Both use type patterns, and an argument type with no matching case throws.
 */
using System;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Profiler.Windows.Info;
using JetBrains.UI.Icons;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public static class RecentSnapshotExtension
  {
    /// <summary>
    /// Timeline info gives "Timeline". Performance info gives a label only for sampling, tracing or
    /// line-by-line measurement. Anything else, including a missing configuration, gives null.
    /// </summary>
    public static string GetProfilingTypeString(this IRecentSnapshot snapshot)
    {
      if (snapshot.Configuration == null)
        return null;

      var config = snapshot.Configuration.Info;
      switch (config)
      {
        case TimelineInfo _:
          return "Timeline";
        case PerformanceInfo info:
          switch (info.MeasureType)
          {
            case MeasureType.Sampling:
              return "Sampling";
            case MeasureType.Tracing:
              return "Tracing";
            case MeasureType.InstLineByLine:
              return "LineByLine";
          }
          break;
      }

      return null;
    }

    public static IconId GetSmallAppTypeIcon(this IRecentSnapshot snapshot)
    {
      return GetSmallAppTypeIcon(snapshot.Configuration);
    }

    /// <summary>
    /// A null configuration gives a null icon, and RemoteHostParameters marks the host as remote.
    /// Silverlight arguments share the standalone icon, unlike GuessKind, which maps silverlight to
    /// Obsolete.
    /// </summary>
    public static IconId GetSmallAppTypeIcon(this ProfileConfiguration profileConfiguration)
    {
      if (profileConfiguration == null)
        return null;
      
      ApplicationKind kind;
      var isRemote = profileConfiguration.HostParameters is RemoteHostParameters;
      switch (profileConfiguration.Argument)
      {
        case AttachArgument _:
          kind = ApplicationKind.Attach;
          break;
        case CoreClrArgument _:
          kind = ApplicationKind.CoreClr;
          break;
        case EverythingArgument _:
          kind = ApplicationKind.AnyProcess;
          break;
        case IISArgument _:
          kind = ApplicationKind.IISServer;
          break;
        case IISExpressArgument _:
          kind = ApplicationKind.IISExpressApp;
          break;
        case MetroArgument _:
          kind = ApplicationKind.MetroApp;
          break;
        case MonoArgument _:
          kind = ApplicationKind.Mono;
          break;
        case SilverlightArgument _:
        case StandaloneArgument _:
          kind = ApplicationKind.StandaloneApp;
          break;
        case UnityArgument _:
          kind = ApplicationKind.Unity;
          break;
        case WcfHostArgument _:
          kind = ApplicationKind.WcfLibrary;
          break;
        case WindowsServiceArgument _:
          kind = ApplicationKind.WindowsService;
          break;
        default:
          throw new System.ArgumentOutOfRangeException();
      }

      return ApplicationKindHelper.GetSmallIcon(kind, isRemote);
    }

    public static bool IsTimeline(this IRecentSnapshot snapshot)
    {
      // A snapshot with no configuration is never treated as a timeline.
      return snapshot.Configuration?.Info is TimelineInfo;
    }
  }
}
