/*
 * Builds the tree of profiler configuration nodes: Root.Instance branches by operating system,
 * then by profiling action (attach or run), then by runtime, and ends at profiling modes whose
 * children are the settings shown for that mode. DictNode subclasses key their children by an enum
 * value, while plain Node subclasses list them in order. Most Children and ChildrenDict properties
 * are expression-bodied, so each read builds fresh node instances. Value nodes name, through
 * BindTo, the PerformanceInfo or TimelineInfo property that stores their value.
 */
using System;
using System.Collections.Generic;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Rider.Model;
using JetBrains.Util;
using MeterKind = JetBrains.Profiler.Windows.Info.MeterKind;

namespace JetBrains.Profiler.Configurations
{
  /// <summary>
  /// Meter choices for sampling on Windows; the list holds four meters, including wall time, which
  /// the tracing list leaves out.
  /// </summary>
  public class SamplingMeterKinds : EnumValueNode<MeterKind>
  {
    protected override IEnumerable<MeterKind> Values => new List<MeterKind>()
      { MeterKind.CpuTime, MeterKind.WallTime, MeterKind.CpuCycleCount, MeterKind.TotalAllocatedMemory };

    public override Dictionary<Type, string> BindTo =>
      new Dictionary<Type, string>() { { (typeof(PerformanceInfo)), "MeterKind" } };
  }

  /// <summary>
  /// Offers only cycle count and wall time, yet binds to the same PerformanceInfo.MeterKind
  /// property as the Windows list, so the chosen value is stored in the same place on every
  /// platform.
  /// </summary>
  public class SamplingMeterKindsLinux : EnumValueNode<MeterKind>
  {
    protected override IEnumerable<MeterKind> Values => new List<MeterKind>()
      { 
        MeterKind.CpuCycleCount,
        MeterKind.WallTime,
      };

    public override Dictionary<Type, string> BindTo =>
      new Dictionary<Type, string>() { { (typeof(PerformanceInfo)), "MeterKind" } };
  }

  /// <summary>
  /// Also reused by LineByLine, so tracing and line-by-line modes offer the same three meters.
  /// </summary>
  public class TracingMeterKinds : EnumValueNode<MeterKind>
  {
    protected override IEnumerable<MeterKind> Values => new List<MeterKind>()
      { MeterKind.CpuTime, MeterKind.CpuCycleCount, MeterKind.TotalAllocatedMemory };

    public override Dictionary<Type, string> BindTo =>
      new Dictionary<Type, string>() { { (typeof(PerformanceInfo)), "MeterKind" } };
  }

  /// <summary>
  /// Passed as the meter node to TracingBase by TracingLinux, so Linux tracing shows no meter
  /// choice.
  /// </summary>
  public class EmptyNode : LeafNode
  {
  }

  /// <summary>
  /// Placed after StartMode and ProfileChildProcesses in each mode, ahead of the mode-specific
  /// options.
  /// </summary>
  public class AdvancedHeader : LeafNode
  {
  }

  public class SamplingLinux : SamplingBase<SamplingMeterKindsLinux>
  {
  }

  /// <summary>
  /// Adds no children of its own; as a distinct type it can be listed next to SamplingLinux as a
  /// separate mode.
  /// </summary>
  public class SamplingLinuxExperimental : SamplingLinux
  {
  }

  internal class Sampling : SamplingBase<SamplingMeterKinds>
  {
  }

  /// <summary>
  /// The new() constraint lets Children create the meter node, so one base class serves both the
  /// Windows and Linux meter lists.
  /// </summary>
  public class SamplingBase<TMeterKind> : Node where TMeterKind : Node, new()
  {
    public override List<Node> Children => new List<Node>
    {
      new StartMode(),
      new ProfileChildProcesses(),
      new AdvancedHeader(),
      new TMeterKind(),
    };
  }


  internal class Tracing : TracingBase<TracingMeterKinds>
  {
  }

  internal class TracingLinux : TracingBase<EmptyNode>
  {
  }

  /// <summary>
  /// Same first four children as SamplingBase, then JIT inlining and precision mode after the meter
  /// node.
  /// </summary>
  public class TracingBase<TMeterKind> : Node where TMeterKind : Node, new()
  {
    public override List<Node> Children => new List<Node>
    {
      new StartMode(),
      new ProfileChildProcesses(),
      new AdvancedHeader(),
      new TMeterKind(),
      new EnableJitInlining(),
      new PrecisionMode(),
    };
  }

  /// <summary>
  /// Matches Tracing in shape but is a separate type, so it shows up as its own mode in Net.
  /// </summary>
  internal class LineByLine : Node
  {
    public override List<Node> Children => new List<Node>
    {
      new StartMode(),
      new ProfileChildProcesses(),
      new AdvancedHeader(),
      new TracingMeterKinds(),
      new EnableJitInlining(),
      new PrecisionMode(),
    };
  }

  /// <summary>
  /// Has no meter node; its advanced options are native allocations, TPL and debug output.
  /// </summary>
  internal class Timeline : Node
  {
    public override List<Node> Children => new List<Node>
    {
      new StartMode(),
      new ProfileChildProcesses(),
      new AdvancedHeader(),
      new EnableNativeAllocations(),
      new EnableTpl(),
      new EnableDebugOutput(),
    };
  }

  /// <summary>
  /// Stores into TimelineInfo.LoadPdb, and its IsEnabled state is tied to
  /// TimelineInfo.ProfileNative.
  /// </summary>
  public class MonoLoadPdb : BooleanValueNode
  {
    public override Dictionary<Type, string> BindTo =>
      new Dictionary<Type, string>() { { (typeof(TimelineInfo)), "LoadPdb" } };

    public override Dictionary<Property, (Type, string)> PropertyBindings => new Dictionary<Property, (Type, string)>
      { { Property.IsEnabled, (typeof(TimelineInfo), "ProfileNative") } };
  }

  /// <summary>
  /// Same as MonoLoadPdb but stores into TimelineInfo.EnableNativeAllocations; it is enabled only
  /// through the ProfileNative binding.
  /// </summary>
  public class MonoEnableNativeAllocations : BooleanValueNode
  {
    public override Dictionary<Type, string> BindTo => new Dictionary<Type, string>
      { { (typeof(TimelineInfo)), "EnableNativeAllocations" } };

    public override Dictionary<Property, (Type, string)> PropertyBindings => new Dictionary<Property, (Type, string)>
      { { Property.IsEnabled, (typeof(TimelineInfo), "ProfileNative") } };
  }

  internal class MonoTimeline : Node
  {
    /// <summary>
    /// GetNodes runs on every Children read. Off Windows, the mode has only start mode and
    /// child-process options, with no advanced header.
    /// </summary>
    private static List<Node> GetNodes()
    {
      var nodes = new List<Node>
      {
        new StartMode(),
        new ProfileChildProcesses(),
      };
      if (PlatformUtil.IsRunningUnderWindows)
      {
        nodes.AddRange(new Node[]
          { new AdvancedHeader(), new ProfileNative(), new MonoEnableNativeAllocations(), });
      }

      return nodes;
    }

    public override List<Node> Children => GetNodes();
  }

  internal class UnityTimeline : Node
  {
    /// <summary>
    /// Builds the same child list as MonoTimeline.
    /// </summary>
    private static List<Node> GetNodes()
    {
      var nodes = new List<Node>
      {
        new StartMode(),
        new ProfileChildProcesses(),
      };
      if (PlatformUtil.IsRunningUnderWindows)
      {
        nodes.AddRange(new Node[]
          { new AdvancedHeader(), new ProfileNative(), new MonoEnableNativeAllocations(), });
      }

      return nodes;
    }

    public override List<Node> Children => GetNodes();
  }

  internal class AttachTypes : Node
  {
    /// <summary>
    /// Unlike the other nodes, the children are copied once into a list at construction and reused
    /// on every read.
    /// </summary>
    public AttachTypes(params Node[] supportedTypes)
    {
      Children = new List<Node>(supportedTypes);
    }

    public override List<Node> Children { get; }
  }

  /// <summary>
  /// On Windows, attach is keyed only by .NET Framework and offers sampling and timeline.
  /// </summary>
  internal class Attach : DictNode<Runtime>
  {
    public override Dictionary<Runtime, Node> ChildrenDict => new Dictionary<Runtime, Node>
    {
      {
        Runtime.DotNetFramework, new AttachTypes(new Sampling(), new Timeline())
      },
    };
  }

  /// <summary>
  /// On Linux, attach is keyed only by .NET Core and offers both Linux sampling modes.
  /// </summary>
  internal class AttachLinux : DictNode<Runtime>
  {
    public override Dictionary<Runtime, Node> ChildrenDict => new Dictionary<Runtime, Node>
    {
      {
        Runtime.DotNetCore, new AttachTypes(new SamplingLinux(), new SamplingLinuxExperimental())
      },
    };
  }

  /// <summary>
  /// On macOS, attach offers only SamplingLinux, with no experimental mode.
  /// </summary>
  internal class AttachMacOs : DictNode<Runtime>
  {
    public override Dictionary<Runtime, Node> ChildrenDict => new Dictionary<Runtime, Node>
    {
      {
        Runtime.DotNetCore, new AttachTypes(new SamplingLinux())
      },
    };
  }

  internal class NetLinux : Node
  {
    public override List<Node> Children => new List<Node>
    {
      new SamplingLinux(),
      new SamplingLinuxExperimental(),
      new TracingLinux(),
    };
  }

  internal class Net : Node
  {
    public override List<Node> Children => new List<Node>
    {
      new Sampling(),
      new Tracing(),
      new LineByLine(),
      new Timeline(),
    };
  }

  internal class Mono : Node
  {
    public override List<Node> Children => new List<Node>
    {
      new MonoTimeline(),
    };
  }

  internal class Unity : Node
  {
    public override List<Node> Children => new List<Node>
    {
      new UnityTimeline(),
    };
  }

  internal class Root : DictNode<Os>
  {
    /// <summary>
    /// The single shared entry point; its ChildrenDict still builds new subtrees on each read.
    /// </summary>
    public static Root Instance = new Root();

    public override Dictionary<Os, Node> ChildrenDict => new Dictionary<Os, Node>
    {
      { Os.Windows, new Windows.Root() },
      { Os.Linux, new Linux.Root() },
      { Os.MacOs, new MacOs.Root() },
    };
  }

  namespace Windows
  {
    internal class Profile : DictNode<Runtime>
    {
      /// <summary>
      /// Run on Windows maps .NET Core to the four-mode Net node, and maps Mono and Unity to their
      /// timeline-only nodes.
      /// </summary>
      public override Dictionary<Runtime, Node> ChildrenDict => new Dictionary<Runtime, Node>
      {
        { Runtime.DotNetCore, new Net() }, { Runtime.Mono, new Mono() }, { Runtime.Unity, new Unity() },
      };
    }

    internal class Root : DictNode<ProfilingAction>
    {
      public override Dictionary<ProfilingAction, Node> ChildrenDict => new Dictionary<ProfilingAction, Node>
      {
        { ProfilingAction.Attach, new Attach() },
        { ProfilingAction.Run, new Profile() },
      };
    }
  }

  namespace Linux
  {
    internal class ProfileLinux : DictNode<Runtime>
    {
      /// <summary>
      /// Same runtime keys as the Windows run node, but .NET Core gets NetLinux, which has no
      /// line-by-line or timeline mode.
      /// </summary>
      public override Dictionary<Runtime, Node> ChildrenDict => new Dictionary<Runtime, Node>
      {
        { Runtime.DotNetCore, new NetLinux() }, { Runtime.Mono, new Mono() }, { Runtime.Unity, new Unity() },
      };
    }

    internal class Root : DictNode<ProfilingAction>
    {
      public override Dictionary<ProfilingAction, Node> ChildrenDict => new Dictionary<ProfilingAction, Node>
      {
        { ProfilingAction.Attach, new AttachLinux() }, { ProfilingAction.Run, new ProfileLinux() },
      };
    }
  }

  namespace MacOs
  {
    internal class Root : DictNode<ProfilingAction>
    {
      /// <summary>
      /// Run reuses the Linux run node, so macOS run offers SamplingLinuxExperimental even though
      /// macOS attach does not.
      /// </summary>
      public override Dictionary<ProfilingAction, Node> ChildrenDict => new Dictionary<ProfilingAction, Node>
      {
        { ProfilingAction.Attach, new AttachMacOs() }, { ProfilingAction.Run, new Linux.ProfileLinux() }
      };
    }
  }
}
