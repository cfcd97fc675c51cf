/*
 * Extension helpers for profiling statistics. One wraps a start-profiling action so the run
 * intention is recorded first, and the others map profiling, host, meter and measure enum values
 * to short fixed strings.
 */
using System;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Statistics;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.Windows.Info;

namespace JetBrains.Profiler.ProfilingSessions.Statistics
{
  public static class SessionStatisticEx
  {
    /// <summary>
    /// With a null stat the original action is returned unchanged. Otherwise each invocation of the
    /// returned action calls RunIntention(runFrom) before runAction, so the intention is recorded
    /// even if runAction then throws.
    /// </summary>
    public static Action<T> WrapStartProfileAction<T> (this SessionStatistics stat, Action<T> runAction, SessionStatistics.RunFrom runFrom)
    {
      if (stat == null)
        return runAction;
      
      Action<T> action = conf =>
      {
        stat.RunIntention(runFrom);
        runAction(conf);
      };      
      return action;
    }
    
    /// <summary>
    /// Unlisted profiling types throw ArgumentOutOfRangeException, as does the HostType overload
    /// below.
    /// </summary>
    public static string GetName(this ProfilingType profilingType)
    {
      switch (profilingType) {
        case  ProfilingType.Performance    : 
            return "dtp";
        case  ProfilingType.Timeline		  : 
            return "dtt";
        default:
          throw new ArgumentOutOfRangeException("profilingType");
      }
    }
    
    public static string GetName(this HostType hostType)
    {
      switch (hostType) {
        case  HostType.Local    : 
            return "local";
        case  HostType.Remote    : 
            return "remote";
        default:
          throw new ArgumentOutOfRangeException("hostType");
      }
    }

    /// <summary>
    /// Unlike the ProfilingType and HostType overloads, unlisted meter kinds fall back to the enum
    /// member's ToString() instead of throwing; the MeasureType overload does the same.
    /// </summary>
    public static string GetName(this MeterKind profilingType)
    {
      switch (profilingType) {
        case MeterKind.None: 
          return "none";
        case MeterKind.PC         :
          return "pc";
        case MeterKind.TT:       
          return "tt";
        case  MeterKind.TSC:       
          return "rdtsc";
        case  MeterKind.VTune:       
          return "tct";
        
        default:
          return profilingType.ToString();
      }
    }
    
    public static string GetName(this MeasureType profilingType)
    {
      switch (profilingType) {
        case MeasureType.Scope         :
          return "s";
        case MeasureType.Time:       
          return "t";
        case  MeasureType.LinesTime:       
          return "l";
        
        default:
          return profilingType.ToString();
      }
    }
  }
}
