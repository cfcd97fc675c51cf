/*
 * Bundles the settings for one profiling run. The setters are internal, so they can only be set
 * inside the assembly. Equality compares all eleven properties, and the hash packs the same values
 * into bit positions.
 */
using System;
using JetBrains.Profiler.Windows.Info;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class ProfilingOptions : IEquatable<ProfilingOptions>
  {
    public ProfilingType ProfilingType { get; internal set; }
    public MeasureType MeasureType { get; internal set; }
    public MeterKind MeterKind { get; internal set; }
    public bool StartImmediately { get; internal set; }
    public bool EnableInlining { get; internal set; }
    public bool HighAccuracy { get; internal set; }

    public bool UseProfilerApi { get; internal set; }
    
    public bool EnableNativeProfile { get; internal set; }
    public bool EnableNativeAllocations { get; internal set; }

    public bool EnableTpl { get; internal set; }

    public bool EnableDebugOutput { get; internal set; }

    public bool Equals(ProfilingOptions other)
    {
      return ProfilingType == other.ProfilingType &&
             MeasureType == other.MeasureType &&
             MeterKind == other.MeterKind &&
             StartImmediately == other.StartImmediately &&
             EnableInlining == other.EnableInlining &&
             HighAccuracy == other.HighAccuracy &&
             UseProfilerApi == other.UseProfilerApi &&
             EnableNativeProfile == other.EnableNativeProfile &&
             EnableNativeAllocations == other.EnableNativeAllocations &&
             EnableTpl == other.EnableTpl &&
             EnableDebugOutput == other.EnableDebugOutput;
    }

    public override bool Equals(object obj)
    {
      // The type test keeps a null or foreign object from reaching the typed Equals.
      return obj is ProfilingOptions && Equals(obj as ProfilingOptions);
    }

    public override int GetHashCode()
    {
      // ProfilingType sits at bit 0, MeasureType starts at bit 1, MeterKind starts at bit 4, and
      // the flags use bits 7 to 9 and 11 to 15. For example, MeasureType 2 with only HighAccuracy
      // set and the other enums at 0 gives 4 | 512 = 516.
      return (int) ProfilingType |
             (int) MeasureType << 1 |
             (int) MeterKind << 4 |
             (StartImmediately ? 1 : 0) << 7 |
             (EnableInlining ? 1 : 0) << 8 |
             (HighAccuracy ? 1 : 0) << 9 |
             (UseProfilerApi ? 1 : 0) << 11 |
             (EnableNativeProfile ? 1 : 0) << 12 |
             (EnableNativeAllocations ? 1 : 0) << 13 |
             (EnableTpl ? 1 : 0) << 14 |
             (EnableDebugOutput ? 1 : 0) << 15;
    }
  }
}
