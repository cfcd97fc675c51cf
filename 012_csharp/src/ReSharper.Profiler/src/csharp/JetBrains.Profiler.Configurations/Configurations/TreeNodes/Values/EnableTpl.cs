/*
 * Option nodes for the configuration tree, each naming the settings properties it edits. BindTo
 * maps a settings object type to one of its property names, taken with nameof so that renaming the
 * property breaks compilation here. A node bound to several types, such as EnableTpl, edits the
 * same-named property on whichever of those info objects a configuration holds. Every getter
 * builds a new dictionary on each access, so callers should not expect the same instance twice.
 */
using System;
using System.Collections.Generic;
using JetBrains.Profiler.Configuration.Info;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Rider.Model;

namespace JetBrains.Profiler.Configurations
{
  public class EnableTpl : BooleanValueNode
  {
    public override Dictionary<Type, string> BindTo => new Dictionary<Type, string>
    {
      {typeof(PerformanceInfo), nameof(PerformanceInfo.EnableTpl)},
      {typeof(TimelineInfo), nameof(TimelineInfo.EnableTpl)},
    };
  }

  /// <summary>
  /// Binds to StandaloneArgument, the argument type that CreateConfigurationFromTemplate installs,
  /// rather than to an info type.
  /// </summary>
  public class ProfileChildProcesses : BooleanValueNode
  {
    public override Dictionary<Type, string> BindTo => new Dictionary<Type, string>
    {
      {typeof(StandaloneArgument), nameof(StandaloneArgument.ProfileChildProcesses)},
    };
  }

  /// <summary>
  /// A plain leaf rather than a value node, so it has no BindTo. It exposes two separate bindings
  /// instead: one to the control kind in core options, and one to the start-immediately flag on
  /// either info type.
  /// </summary>
  public class StartMode : LeafNode
  {
    public Dictionary<Type, string> UseApiBindTo => new Dictionary<Type, string>
    {
      {typeof(JetBrains.Profiler.Windows.Options.CoreOptions), nameof(JetBrains.Profiler.Windows.Options.CoreOptions.ControlKind)}
    };

    public Dictionary<Type, string> StartImmediatelyBindTo => new Dictionary<Type, string>
    {
      {typeof(PerformanceInfo), nameof(PerformanceInfo.StartImmediately)},
      {typeof(TimelineInfo), nameof(TimelineInfo.StartImmediately)},
    };
  }

  public class EnableJitInlining : BooleanValueNode
  {
    public override Dictionary<Type, string> BindTo => new Dictionary<Type, string>
    {
      {typeof(PerformanceInfo), nameof(PerformanceInfo.EnableJitInlining)}
    };
  }

  public class PrecisionMode : BooleanValueNode
  {
    public override Dictionary<Type, string> BindTo => new Dictionary<Type, string>
    {
      {typeof(PerformanceInfo), nameof(PerformanceInfo.PrecisionMode)},
    };
  }

  /// <summary>
  /// This node and the three after it bind to TimelineInfo alone.
  /// </summary>
  public class EnableNativeAllocations : BooleanValueNode
  {
    public override Dictionary<Type, string> BindTo => new Dictionary<Type, string>
    {
      {typeof(TimelineInfo), nameof(TimelineInfo.EnableNativeAllocations)},
    };
  }

  public class EnableDebugOutput : BooleanValueNode
  {
    public override Dictionary<Type, string> BindTo => new Dictionary<Type, string>
    {
      {typeof(TimelineInfo), nameof(TimelineInfo.EnableDebugOutput)},
    };
  }

  public class ProfileNative : BooleanValueNode
  {
    public override Dictionary<Type, string> BindTo => new Dictionary<Type, string>
    {
      {typeof(TimelineInfo), nameof(TimelineInfo.ProfileNative)},
    };
  }

  public class LoadPdb : BooleanValueNode
  {
    public override Dictionary<Type, string> BindTo => new Dictionary<Type, string>
    {
      {typeof(TimelineInfo), nameof(TimelineInfo.LoadPdb)},
    };
  }
}
