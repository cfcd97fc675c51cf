// Stand-in for Rider's Unity support (JetBrains.ReSharper.Host.Features.Unity): the Unity project of the solution, known by
// its ProjectSettings/ProjectVersion.txt (the editor version), the command line that starts its editor, the editor that
// runs (connected to Rider) and the run strategy that runs the project's tests in it. Unity is not here: its stand-in is a
// batch-mode run of the project's tests (`dotnet test <test project>`), which starts and ends as Unity does with
// `-batchmode -runTests`. It does not connect to Rider: Rider finds it among the processes by its command line (Linux's
// /proc), once it has run for a second, as the editor connects once started up.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.UnitTesting;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Strategy;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.ReSharper.Host.Features.Unity
{
  public interface IUnityController
  {
    /// <summary>The editor's path, then its arguments; null when the solution is no Unity project.</summary>
    string[] GetUnityCommandline();
    Version GetUnityVersion();
    string GetPresentableUnityVersion();
    /// <summary>The process id of the editor connected, null when none is.</summary>
    int? TryGetUnityProcessId();
    /// <summary>Done with the editor's process id once one is connected.</summary>
    Task<int> WaitConnectedUnityProcessId(Lifetime lifetime);
    /// <summary>Closes the editor; done once it has exited.</summary>
    Task ExitUnityAsync(Lifetime lifetime, bool force);
    bool IsUnityEditorUnitTestRunStrategy(IUnitTestRunStrategy strategy);
  }

  [SolutionComponent]
  public class UnityController : IUnityController
  {
    private readonly ISolution mySolution;

    public UnityController(ISolution solution) { mySolution = solution; }

    private string EditorVersion
    {
      get
      {
        var file = Path.Combine(mySolution.SolutionDirectory.FullPath, "ProjectSettings", "ProjectVersion.txt");
        return File.Exists(file) ? Regex.Match(File.ReadAllText(file), @"m_EditorVersion:\s*(\S+)").Groups[1].Value : null;
      }
    }

    /// <summary>The stand-in's: a run of the tests of the solution's test project (the one with the test SDK).</summary>
    public string[] GetUnityCommandline()
    {
      var tests = mySolution.GetAllProjects().Select(project => project.ProjectFileLocation.FullPath)
        .FirstOrDefault(file => File.Exists(file) && File.ReadAllText(file).Contains("Microsoft.NET.Test.Sdk"));
      return EditorVersion == null || tests == null ? null : new[] { "dotnet", "test", Path.GetDirectoryName(tests) };
    }

    /// <summary>The version's numbers (2021.3.5f1 is 2021.3.5); none (0.0) for no Unity project.</summary>
    public Version GetUnityVersion() =>
      Version.TryParse(Regex.Match(EditorVersion ?? "", @"^\d+\.\d+\.\d+").Value, out var version) ? version : new Version(0, 0);

    public string GetPresentableUnityVersion() => EditorVersion;

    public int? TryGetUnityProcessId()
    {
      var arguments = GetUnityCommandline()?.Skip(1).ToArray();
      if (arguments == null) return null;
      foreach (var process in Process.GetProcessesByName("dotnet"))
        using (process)
          if (Logger.CatchSilent(() => File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0').Skip(1).Take(arguments.Length)
                .SequenceEqual(arguments) && DateTime.Now - process.StartTime > TimeSpan.FromSeconds(1)))
            return process.Id;
      return null;
    }

    public async Task<int> WaitConnectedUnityProcessId(Lifetime lifetime)
    {
      int? processId;
      while ((processId = TryGetUnityProcessId()) == null) await Task.Delay(200, lifetime);
      return processId.Value;
    }

    public async Task ExitUnityAsync(Lifetime lifetime, bool force)
    {
      var processId = TryGetUnityProcessId();
      if (processId == null) return;
      using (var editor = Process.GetProcessById(processId.Value))
      {
        var exited = WhenExited(editor);
        Logger.Catch(() => editor.Kill());
        await exited;
      }
    }

    public bool IsUnityEditorUnitTestRunStrategy(IUnitTestRunStrategy strategy) => strategy is RunViaUnityEditorStrategy;

    internal static Task WhenExited(Process process)
    {
      var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      process.EnableRaisingEvents = true;
      process.Exited += (_, _) => exited.TrySetResult(true);
      if (process.HasExited) exited.TrySetResult(true);
      return exited.Task;
    }
  }

  /// <summary>Runs the tests of a Unity project in its editor, which is told the host's client controller. The editor's
  /// stand-in runs the project's tests once, as it starts: a run is over when it has exited.</summary>
  [SolutionComponent]
  public class RunViaUnityEditorStrategy : IUnitTestRunStrategy, IUnitTestRunStrategyProvider
  {
    private readonly IUnityController myUnityController;

    public RunViaUnityEditorStrategy(IUnityController unityController) { myUnityController = unityController; }

    public IUnitTestRunStrategy GetRunStrategy(IUnitTestElement element) => myUnityController.GetUnityCommandline() == null ? null : this;

    public async Task Run(IUnitTestRun run)
    {
      var clientController = run.Launch.HostController.GetClientControllerInfo(run);
      var processId = myUnityController.TryGetUnityProcessId() ?? throw new InvalidOperationException("Unity Editor is not running");
      run.Launch.Output.Info("Unity Editor runs the tests" + (clientController == null ? "" : ", its client controller " + clientController.TypeName));
      using (var editor = Process.GetProcessById(processId))
        await UnityController.WhenExited(editor);
    }
  }

  /// <summary>Which project of the solution stands for the Unity project: the one that references UnityEngine.</summary>
  public class UnityXmlGenerationPolicy
  {
    private readonly ISolution mySolution;

    public UnityXmlGenerationPolicy(ISolution solution, IRiderAlternateProjectOutputProvider alternateProjectOutputProvider) { mySolution = solution; }

    public IProject LookupReferenceProject() =>
      mySolution.GetAllProjects().FirstOrDefault(project => File.Exists(project.ProjectFileLocation.FullPath) &&
                                                            File.ReadAllText(project.ProjectFileLocation.FullPath).Contains("UnityEngine"));
  }
}
