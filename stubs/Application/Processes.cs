// Stand-in for the platform's process start (JetBrains.Application.Processes): the start info of a program of the product
// is patched for the runtime it asks for; the IDE's own runtime (internal) runs its .NET programs: `X.exe` is run as
// `dotnet X.dll`, with the environment changes of the request.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace JetBrains.Application.Processes
{
  /// <summary>A change of a process's environment.</summary>
  public sealed class EnvironmentVariableMutator
  {
    private readonly Action<IDictionary<string, string>> myApply;

    private EnvironmentVariableMutator(Action<IDictionary<string, string>> apply) { myApply = apply; }

    /// <summary>Sets the variable; a null value leaves it unset.</summary>
    public static EnvironmentVariableMutator Set(string name, string value) =>
      new EnvironmentVariableMutator(environment => { if (value != null) environment[name] = value; });

    public static EnvironmentVariableMutator Sequence(params EnvironmentVariableMutator[] mutators) =>
      new EnvironmentVariableMutator(environment => { foreach (var mutator in mutators) mutator.myApply(environment); });

    public void Apply(IDictionary<string, string> environment) => myApply(environment);
  }

  /// <summary>The runtime a process is to run on.</summary>
  public sealed class JetProcessRuntimeRequest
  {
    private JetProcessRuntimeRequest(EnvironmentVariableMutator environment) { Environment = environment; }

    public EnvironmentVariableMutator Environment { get; }

    /// <summary>The IDE's own runtime.</summary>
    public static JetProcessRuntimeRequest CreateInternalRuntime(EnvironmentVariableMutator environment, bool is32Bit) => new JetProcessRuntimeRequest(environment);
  }

  public sealed class JetProcessStartInfo
  {
    private readonly ProcessStartInfo myStartInfo;

    private JetProcessStartInfo(ProcessStartInfo startInfo) { myStartInfo = startInfo; }

    public static JetProcessStartInfo CopyFrom(ProcessStartInfo startInfo)
    {
      var copy = new ProcessStartInfo(startInfo.FileName, startInfo.Arguments)
      {
        CreateNoWindow = startInfo.CreateNoWindow,
        UseShellExecute = startInfo.UseShellExecute,
        WorkingDirectory = startInfo.WorkingDirectory
      };
      return new JetProcessStartInfo(copy);
    }

    public ProcessStartInfo ToProcessStartInfo() => myStartInfo;
  }

  public sealed class JetProcessStartInfoPatchResult
  {
    private readonly JetProcessStartInfo myInfo;

    public JetProcessStartInfoPatchResult(JetProcessStartInfo info) { myInfo = info; }

    public JetProcessStartInfo GetPatchedInfoOrThrow() => myInfo;
  }

  public interface IShellProcessStartInfoPatcher
  {
    JetProcessStartInfoPatchResult Patch(JetProcessStartInfo startInfo, JetProcessRuntimeRequest runtime);
  }

  [ShellComponent]
  public class ShellProcessStartInfoPatcher : IShellProcessStartInfoPatcher
  {
    public JetProcessStartInfoPatchResult Patch(JetProcessStartInfo startInfo, JetProcessRuntimeRequest runtime)
    {
      var info = startInfo.ToProcessStartInfo();
      var assembly = Path.ChangeExtension(info.FileName, ".dll");
      if (Path.GetExtension(info.FileName) == ".exe" && File.Exists(assembly))
      {
        info.Arguments = "\"" + assembly + "\" " + info.Arguments;
        info.FileName = "dotnet";
      }
      runtime.Environment.Apply(info.Environment);
      return new JetProcessStartInfoPatchResult(startInfo);
    }
  }
}
