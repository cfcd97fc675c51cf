/*
 * Collects usage statistics for profiling sessions. RunIntention records where the next run was
 * started from. When the session collection registers a session, that value is consumed and reset,
 * and a JSON entry describing the configuration is stored under the session folder and passed to
 * CollectStatistics. When the session is unregistered, its duration, artifact count and profiled
 * process ids are added to the same entry, and the entry leaves the active set. Both event
 * handlers run inside the logger's CatchSilent, so their exceptions are swallowed.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Common.ActivityTracking;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.Statistics;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Util;
using JetBrains.Util.Special;
using Newtonsoft.Json.Linq;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Statistics
{
  [ShellComponent]
  public class SessionStatistics : PlatformActivityTracker.ActivityTrackingProviderBase
  {
    public enum RunFrom
    {
      None,
      NewConfiguration,
      ResentConfiguration,
      Session,
      UnitTestRunner,
      VsProfile
    }

    private readonly ILogger myLogger;
    /// <summary>
    /// Keyed by session folder; an entry lives from registration until unregistration or
    /// CleanupTrackingSession.
    /// </summary>
    private readonly Dictionary<FileSystemPath, JObject> myActiveSessions = new Dictionary<FileSystemPath, JObject>();
    /// <summary>
    /// A single slot: if RunIntention is called twice before a session registers, only the last
    /// value counts.
    /// </summary>
    private RunFrom myLastRunFrom;


    public SessionStatistics(Lifetime lifetime, ILogger logger, ISessionCollection sessionCollection)
      : base("dt", "s")
    {
      myLogger = logger;
      sessionCollection.OnRegister.Advise(lifetime, SessionRegistered);
      sessionCollection.OnUnregister.Advise(lifetime, SessionUnregistered);
    }

    protected override void CleanupTrackingSession()
    {
      base.CleanupTrackingSession();
      myActiveSessions.Clear();
    }

    public void RunIntention(RunFrom runFrom)
    {
      myLastRunFrom = runFrom;
    }

    private void SessionRegistered(SessionData session)
    {
      myLogger.CatchSilent(() =>
      {
        // None maps to null, so "from" is null for sessions started without a prior RunIntention;
        // when the mapping throws, the reset on the next line is skipped.
        var runFromStr = RunFromToShortString(myLastRunFrom);
        myLastRunFrom = RunFrom.None;

        var entry = new JObject();
        myActiveSessions[session.SessionFolder] = entry;

        entry.Add("from", runFromStr);
        entry.Add("app", ApplicationKinds.GetName(session.Configuration.ApplicationKind));
        entry.Add("host", session.Configuration.HostType.GetName());
        entry.Add("prof", session.Configuration.ProfilingOptions.ProfilingType.GetName());
        entry.Add("kind", session.Configuration.ProfilingOptions.MeterKind.GetName());
        entry.Add("type", session.Configuration.ProfilingOptions.MeasureType.GetName());
        entry.Add("api", session.Configuration.ProfilingOptions.UseProfilerApi);
        entry.Add("start", session.Configuration.ProfilingOptions.StartImmediately);
        entry.Add("child", GetProfileChildProcesses(session.Configuration));

        CollectStatistics(entry);
      });
    }

    /// <summary>
    /// Folds all discriminant and other options left to right, starting from "n". The result
    /// becomes "yf", and stays so, once an option named "Profile child processes: True, excluding"
    /// appears. Otherwise it becomes "y" once "Profile Child Processes" has the value true, in any
    /// case. For example n, then a true option gives y, then an excluding option gives yf.
    /// Application kinds other than the three .NET ones give "na".
    /// </summary>
    private static string GetProfileChildProcesses(SessionConfiguration configurationArguments)
    {
      switch (configurationArguments.ApplicationKind)
      {
        case ApplicationKind.DotNetExe:
        case ApplicationKind.DotNetCore:
        case ApplicationKind.Mono:
          return configurationArguments.AppOptions.Discriminants.Concat(configurationArguments.AppOptions.Other)
            .Aggregate("n", (lasValue, t) =>
            {
              if (t.Name == "Profile child processes: True, excluding" || lasValue == "yf")
              {
                return "yf";
              }

              return t.Name == "Profile Child Processes" &&
                     string.Equals(t.Value, "true", System.StringComparison.InvariantCultureIgnoreCase) ||
                     lasValue == "y"
                ? "y"
                : lasValue;
            });
        default:
          return "na";
      }
    }

    private void SessionUnregistered(SessionData session)
    {
      myLogger.CatchSilent(() =>
      {
        // Sessions without an entry, because they registered before subscription or were cleared,
        // are ignored.
        if (myActiveSessions.TryGetValue(session.SessionFolder, out var entry))
        {
          // If EndSessionTime has no value, .Value throws, CatchSilent swallows the exception and
          // the entry stays in myActiveSessions.
          var duration = session.EndSessionTime.Value - session.StartSessionTime;
          entry.Add("duration", duration.TotalSeconds);
          entry.Add("sn_cnt", session.Artifacts.Count);
          entry.Add("cids", new JArray(session.ProfiledProcesses.Select(t => t.ToString())));

          myActiveSessions.Remove(session.SessionFolder);
        }
      });
    }

    private static string RunFromToShortString(RunFrom runFrom)
    {
      switch (runFrom)
      {
        case RunFrom.None:
          return null;
        case RunFrom.NewConfiguration:
          return "new";
        case RunFrom.ResentConfiguration:
          return "resent";
        case RunFrom.Session:
          return "session";
        case RunFrom.UnitTestRunner:
          return "vs_utr";
        case RunFrom.VsProfile:
          return "vs_profile";
        default:
          // Any value outside the enum throws; inside SessionRegistered this is swallowed by
          // CatchSilent.
          throw new System.ArgumentOutOfRangeException(nameof(runFrom));
      }
    }
  }
}
