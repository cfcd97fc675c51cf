/*
 * Wraps a connected profiler core host profile so a UI list can show it. The executable path is
 * parsed once in the constructor into a full name and a short name. The other properties read the
 * profilee process info or core identity each time they are used. Props builds a summary of
 * architecture, runtime and pid, which ToString combines with the process name and command line.
 * Two adapters are equal when both their pid and short process name match.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Diagnostics;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Profile;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Core
{
  public class ConnectionInfoAdapter : IEquatable<ConnectionInfoAdapter>
  {
    public IMeasureCoreHostProfile Core { get; }
    public string FullProcessName { get; }
    public string ProcessName { get; }
    public string User { get { return Info.UserName; } }
    public string ProfilerGuid { get { return Core.CoreIdentity.CoreGuid.ToString(); } }
    public string CommandLine { get { return Info.CommandLine; } }
    public int PId { get { return Info.ProcessId; } }

    public string Props
    {
      get
      {
        // For example, this gives "x64 | CoreCLR v3.1.0 | pid=1234", or "x86 | CLR | pid=42" when
        // the runtime version is all zeros.
        return NamesConvertor(Info.InstructionSet)+ " | "+ NamesConvertor(Info.Runtime) + " | pid=" + Info.ProcessId;
      }
    }

    public ConnectionInfoAdapter(IMeasureCoreHostProfile core)
    {
      Core = core;
      var filePath = FileSystemPath.Parse(core.ProfileeProcessInfo.Executable);
      FullProcessName = filePath.FullPath;
      ProcessName = filePath.Name;
    }

    private ProfileeProcessInfo Info { get { return Core.ProfileeProcessInfo; } }

    /// <summary>
    /// Maps only X86, X64 and ARM64. Any other instruction set makes Props and ToString throw.
    /// </summary>
    private static string NamesConvertor(InstructionSet source)
    {
      switch (source)
      {
        case InstructionSet.X86:
          return "x86";
        case InstructionSet.X64:
          return "x64";
        case InstructionSet.ARM64:
          return "arm64";
          default:
          throw new ApplicationException("Unknown processor architecture");
      }
    }

    private static string NamesConvertor([NotNull] RuntimeInfo source)
    {
      if (source == null) throw new ArgumentNullException("source");
      var typeStr = NamesConvertor(source.Type);
      return source.Version.Equals(new Version(0, 0, 0, 0)) ? typeStr : typeStr + " v" + source.Version;
    }

    private static string NamesConvertor(RuntimeType source)
    {
      switch (source)
      {
        case RuntimeType.Unknown:
          return "Unknown";
        case RuntimeType.CLR:
          return "CLR";
        case RuntimeType.CoreCLR:
          return "CoreCLR";
        case RuntimeType.Silverlight:
          return "Silverlight";
        case RuntimeType.Mono:
          return "Mono";
        default:
          // A RuntimeType value not listed above throws, which makes Props throw as well.
          throw new ArgumentOutOfRangeException();
      }
    }

    public bool Equals(ConnectionInfoAdapter other)
    {
      if (other == null) return false;
      // The comparison ignores the command line, the user and the profiler guid.
      return PId == other.PId && ProcessName == other.ProcessName;
    }

    public override string ToString()
    {
      return ProcessName + "|" + Props + "\n" + CommandLine;
    }
  }
}
