// Stand-in for the coverage profiler's launcher (JetBrains.velriRo.ClientCore.ProfilerLauncher): a configuration says
// what program to start and what to measure of it (filters, attribute filters); the launcher starts it, and a test run
// (`dotnet test`) is measured by coverlet (coverlet.collector, the run's data collector), whose Cobertura report, joined
// to the statements of the assemblies' PDBs, becomes the run's snapshot. The results handler is told of the process,
// its snapshot and the end of the run. Other programs run unmeasured: the host says so in an alert.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration.Options;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.Windows.Options;
using JetBrains.ProfilingInstance;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.velriRo.ClientCore.ProfilerLauncher.Model.Interface;
using JetBrains.velriRo.Engine;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using ControlKind = JetBrains.Profiler.Configuration.Options.ControlKind;

namespace JetBrains.Profiler.Configuration.Options
{
  /// <summary>Who tells the coverage core when to measure: nobody (from start to end), the host, or the core starts paused.</summary>
  public enum ControlKind { None, HostControl, Pause }
}

namespace JetBrains.Profiler.Windows.Options
{
  /// <summary>What the core logs, by area (there is no core log here: the masks are only kept in the configuration).</summary>
  [Flags] public enum CoreLogMask { None = 0, Common = 1, Module = 2, Class = 4, Function = 8, Jit = 16, Thread = 32, Instrumentation = 64, Coverage = 128 }

  /// <summary>What the PDB server logs, by area (nothing here).</summary>
  [Flags] public enum PdbServerLogMask { None = 0, Common = 1, Pdb = 2, SourceLink = 4 }
}

namespace JetBrains.ProfilingInstance
{
  /// <summary>A run of the profiler on a program.</summary>
  public interface IProfilingInstance
  {
    /// <summary>The profiled process, once started.</summary>
    int? ProcessId { get; }
  }
}

namespace JetBrains.velriRo.ClientCore.ProfilerLauncher.Model.Interface
{
  /// <summary>What a configuration is made for.</summary>
  public enum ConfigurationContext { Unknown, Stopper }

  /// <summary>What to start under coverage and what to measure of it.</summary>
  public interface ICoverageConfiguration
  {
    ConfigurationContext Context { get; }
    string Executable { get; set; }
    string Arguments { get; set; }
    string WorkingDirectory { get; set; }
    IDictionary<string, string> EnvironmentVariables { get; }
    ControlKind ControlKind { get; set; }
    CoverageFilterSet Filters { get; set; }
    AttributeFilterSet AttributeFilters { get; set; }
    /// <summary>Where the assemblies' symbols are looked for, beside the working directory.</summary>
    string[] SymbolSearchPaths { get; set; }
    CoreLogMask? CoreLogMask { get; set; }
    PdbServerLogMask? PdbServerLogMask { get; set; }
  }

  public interface IConfigurationFactory
  {
    ICoverageConfiguration CreateConfiguration(ConfigurationContext context);
  }

  /// <summary>The profiler's configurators of the IDE: none here beside the configuration's own settings.</summary>
  public interface IConfiguratorFacade { }

  public interface IProfilerLauncher
  {
    /// <param name="snapshotsFolder">where the snapshot is written; null for the temporary folder</param>
    IMeasureProfilingInstance StartProfiling(ICoverageConfiguration configuration, IProfilerResultsHandler resultsHandler,
      IHostUI hostUI = null, IProgressIndicator progress = null, string snapshotsFolder = null);
  }

  public static class CoverageConfigurationEx
  {
    /// <summary>
    /// Only the executable, arguments and working directory are kept in this stub. Child processes,
    /// the runtime version, environment inheritance, the window and shell execution are dropped,
    /// while the real configuration applies them to the program it starts.
    /// </summary>
    public static void SetStandaloneArgument(this ICoverageConfiguration configuration, string executable, string arguments, string workingDirectory,
      bool profileChildProcesses, string runtimeVersion, bool inheritEnvironment, bool createNoWindow, bool useShellExecute)
    {
      configuration.Executable = executable;
      configuration.Arguments = arguments;
      configuration.WorkingDirectory = workingDirectory;
    }

    public static void SetUnityArgument(this ICoverageConfiguration configuration, string unityPath, string unityArgs)
    {
      configuration.Executable = unityPath;
      configuration.Arguments = unityArgs;
    }

    public static void SetControlKindSettings(this ICoverageConfiguration configuration, ControlKind controlKind, string remoteEndPoint = null) =>
      configuration.ControlKind = controlKind;

    public static void SetFilters(this ICoverageConfiguration configuration, CoverageFilterSet filters) => configuration.Filters = filters;

    public static void SetAttributeFilters(this ICoverageConfiguration configuration, AttributeFilterSet filters) => configuration.AttributeFilters = filters;

    public static void SetSymbolSearchPaths(this ICoverageConfiguration configuration, string[] paths) => configuration.SymbolSearchPaths = paths;

    public static void SetAdditionalEnvironmentVariables(this ICoverageConfiguration configuration, IDictionary<string, string> variables)
    {
      foreach (var variable in variables) configuration.EnvironmentVariables[variable.Key] = variable.Value;
    }

    public static void SetCoreConfiguration(this ICoverageConfiguration configuration, CoreLogMask coreLogMask) => configuration.CoreLogMask = coreLogMask;

    // what the coverage core does and coverlet does not: debugging the profiled program, waiting for it after the run, its own
    // symbol server, native images, method regions. Nothing to set here.
    public static void SetDebugAllowed(this ICoverageConfiguration configuration, bool allowed) { }
    public static void SetFinishProfilingAutomaticallyTimeout(this ICoverageConfiguration configuration, int seconds) { }
    public static void SetSymbolSearchPolicy(this ICoverageConfiguration configuration, bool useSymbolServers, bool useSourceServers, bool searchNearAssemblies) { }
    public static void SetUseNativeImages(this ICoverageConfiguration configuration, bool useNativeImages) { }
    public static void SetMethodRegionsGathering(this ICoverageConfiguration configuration, bool gatherMethodRegions) { }
  }
}

namespace JetBrains.velriRo.ClientCore.ProfilerLauncher.Model
{
  public sealed class CoverageConfiguration : ICoverageConfiguration
  {
    public CoverageConfiguration(ConfigurationContext context) { Context = context; }

    public ConfigurationContext Context { get; }
    public string Executable { get; set; }
    public string Arguments { get; set; } = "";
    public string WorkingDirectory { get; set; }
    public IDictionary<string, string> EnvironmentVariables { get; } = new Dictionary<string, string>();
    public ControlKind ControlKind { get; set; }
    public CoverageFilterSet Filters { get; set; } = new CoverageFilterSet(new[] { new CoverageFilter("*") }, new CoverageFilter[0]);
    public AttributeFilterSet AttributeFilters { get; set; } = new AttributeFilterSet(new AttributeFilter[0]);
    public string[] SymbolSearchPaths { get; set; } = new string[0];
    public CoreLogMask? CoreLogMask { get; set; }
    public PdbServerLogMask? PdbServerLogMask { get; set; }
  }

  /// <summary>Makes configurations with the default log masks of the IDE's settings.</summary>
  [ShellComponent]
  public class ConfigurationFactory : IConfigurationFactory
  {
    public ConfigurationFactory(ILoggerProvider loggerProvider) { }

    public ICoverageConfiguration CreateConfiguration(ConfigurationContext context) =>
      new CoverageConfiguration(context) { CoreLogMask = GetDefaultCoreLogMask(), PdbServerLogMask = GetDefaultPdbServerLogMask() };

    protected virtual CoreLogMask? GetDefaultCoreLogMask() => null;
    protected virtual PdbServerLogMask? GetDefaultPdbServerLogMask() => null;
  }

  [ShellComponent]
  public class ConfiguratorFacade : IConfiguratorFacade { }

  [ShellComponent]
  public class ProfilerLauncher : IProfilerLauncher
  {
    public IMeasureProfilingInstance StartProfiling(ICoverageConfiguration configuration, IProfilerResultsHandler resultsHandler,
      IHostUI hostUI = null, IProgressIndicator progress = null, string snapshotsFolder = null) =>
      new CoverageProfilingInstance(configuration, resultsHandler, snapshotsFolder ?? Path.GetTempPath());
  }

  /// <summary>The run of a program under coverage: see the top of the file.</summary>
  public sealed class CoverageProfilingInstance : IMeasureProfilingInstance
  {
    private readonly ICoverageConfiguration myConfiguration;
    private readonly List<IProfilerResultsHandler> myHandlers = new List<IProfilerResultsHandler>();
    private ExitCodeGetter myFinished;
    private Process myProcess;

    public CoverageProfilingInstance(ICoverageConfiguration configuration, IProfilerResultsHandler resultsHandler, string snapshotsFolder)
    {
      myConfiguration = configuration;
      myHandlers.Add(resultsHandler);
      // the program runs once the instance is returned (its process id known), then is waited for
      var started = new TaskCompletionSource<bool>();
      Task.Run(() => Run(snapshotsFolder, started));
      started.Task.Wait();
    }

    public int? ProcessId => myProcess?.Id;

    /// <summary>The host's test runs take turns with a measured one: coverlet instruments the assemblies in place, which
    /// another run must not load meanwhile.</summary>
    public static readonly SemaphoreSlim TestRuns = new SemaphoreSlim(1, 1);

    public void KillAllCores()
    {
      var process = myProcess;
      if (process != null) Logger.Catch(() => process.Kill());
    }

    /// <summary>Tells the handler what the run reports from now on while the lifetime lasts (its end at once if it has ended).</summary>
    public void AddProfilerResultsHandler(Lifetime lifetime, IProfilerResultsHandler handler)
    {
      ExitCodeGetter finished;
      lock (myHandlers)
      {
        finished = myFinished;
        if (finished == null) myHandlers.Add(handler);
      }
      if (finished != null) handler.OnProfilingFinished(finished);
      else lifetime.OnTermination(() => { lock (myHandlers) myHandlers.Remove(handler); });
    }

    private void ForEach(Action<IProfilerResultsHandler> action)
    {
      IProfilerResultsHandler[] handlers;
      lock (myHandlers) handlers = myHandlers.ToArray();
      foreach (var handler in handlers) Logger.Catch(() => action(handler));
    }

    private void Run(string snapshotsFolder, TaskCompletionSource<bool> started)
    {
      int? exitCode = null;
      var measured = IsTestRun(myConfiguration);
      if (measured) TestRuns.Wait();
      try
      {
        var resultsFolder = Path.Combine(Path.GetTempPath(), "velriRo-" + Guid.NewGuid().ToString("N"));
        var startInfo = new ProcessStartInfo(myConfiguration.Executable,
          measured ? myConfiguration.Arguments + CoverletArguments(resultsFolder) : myConfiguration.Arguments)
        {
          UseShellExecute = false,
          WorkingDirectory = myConfiguration.WorkingDirectory ?? Directory.GetCurrentDirectory(),
        };
        foreach (var variable in myConfiguration.EnvironmentVariables) startInfo.Environment[variable.Key] = variable.Value;
        // a project's run: its assemblies are in its output folders, built for the framework that MSBuild evaluates for it
        var projects = myConfiguration.Arguments.Split(' ').Select(argument => argument.Trim('"')).Where(folder => Directory.Exists(folder) && Directory.GetFiles(folder, "*.*proj").Length > 0).ToList();
        var framework = !measured || projects.Count == 0 ? Path.GetFileName(startInfo.WorkingDirectory.TrimEnd('/', '\\')) : TargetFramework(projects.Last());
        var process = myProcess = Process.Start(startInfo);
        started.SetResult(true);
        var processInfo = new ProfileeProcessInfo
          { ProcessId = process.Id, Executable = myConfiguration.Executable, CommandLine = myConfiguration.Executable + " " + startInfo.Arguments };
        ForEach(handler => handler.OnCoreConnected(new CoreIdentity(Guid.NewGuid(), Guid.NewGuid()), processInfo));
        if (!measured)
          ForEach(handler => handler.OnHostAlert(new AlertEventArgs("Coverage of " + myConfiguration.Executable +
            " is not measured: coverlet measures test runs (dotnet test) here", HResults.S_OK)));
        // the snapshot is told of once coverlet has written its report, which it does before the run ends
        var reported = 0;
        // one at a time: the run's end is told of after the snapshot that the watcher is making
        void Report()
        {
          lock (startInfo) MakeSnapshot();
        }
        void MakeSnapshot()
        {
          var reports = Directory.Exists(resultsFolder) ? Directory.GetFiles(resultsFolder, "coverage.cobertura.xml", SearchOption.AllDirectories) : new string[0];
          if (reports.Length == 0 || !reports.All(IsComplete) || Interlocked.Exchange(ref reported, 1) == 1) return;
          var snapshot = new CoverageSnapshot();
          var outputs = projects.Where(folder => Directory.Exists(Path.Combine(folder, "bin")))
            .SelectMany(folder => Directory.GetDirectories(Path.Combine(folder, "bin"), "*", SearchOption.AllDirectories)).ToList();
          var folders = myConfiguration.SymbolSearchPaths.Prepend(startInfo.WorkingDirectory).Concat(outputs).ToList();
          foreach (var report in reports)
            snapshot.AddCoberturaReport(report, folders, framework);
          var snapshotPath = Path.Combine(snapshotsFolder, Guid.NewGuid().ToString("N") + ".dcvr");
          snapshot.Save(snapshotPath);
          Directory.Delete(resultsFolder, true);
          ForEach(handler => handler.OnSnapshotDone(new SnapshotDoneEventArgs(FileSystemPath.Parse(snapshotPath)), processInfo));
        }
        if (measured)
        {
          Directory.CreateDirectory(resultsFolder);
          var watcher = new FileSystemWatcher(resultsFolder, "coverage.cobertura.xml") { IncludeSubdirectories = true, EnableRaisingEvents = true };
          watcher.Created += (_, _) => Logger.Catch(Report);
          watcher.Changed += (_, _) => Logger.Catch(Report);
          using (watcher) process.WaitForExit();
        }
        else process.WaitForExit();
        exitCode = process.ExitCode;
        Report();
      }
      catch (Exception e)
      {
        ForEach(handler => handler.OnHostAlert(new AlertEventArgs(e.Message, (HResults) e.HResult)));
      }
      finally
      {
        if (measured) TestRuns.Release();
        started.TrySetResult(false);
        ExitCodeGetter finished = () => exitCode;
        lock (myHandlers) myFinished = finished;
        ForEach(handler => handler.OnProfilingFinished(finished));
      }
    }

    /// <summary>Whether the report is all written (coverlet writes it at once, while the watcher may see it begun).</summary>
    private static bool IsComplete(string report)
    {
      try
      {
        System.Xml.Linq.XDocument.Load(report);
        return true;
      }
      catch (Exception e) when (e is IOException || e is System.Xml.XmlException)
      {
        return false;
      }
    }

    /// <summary>The framework that the project builds for (its first, when it builds for several), as MSBuild evaluates it.</summary>
    private static string TargetFramework(string project)
    {
      var msbuild = Process.Start(new ProcessStartInfo("dotnet", $"msbuild \"{project}\" -getProperty:TargetFramework -getProperty:TargetFrameworks")
        { UseShellExecute = false, RedirectStandardOutput = true });
      return System.Text.RegularExpressions.Regex.Match(msbuild.StandardOutput.ReadToEnd(), "\"TargetFrameworks?\": \"([^\";]+)").Groups[1].Value;
    }

    private static bool IsTestRun(ICoverageConfiguration configuration) =>
      Path.GetFileNameWithoutExtension(configuration.Executable) == "dotnet" && configuration.Arguments.TrimStart().StartsWith("test ");

    /// <summary>The run's data collector is coverlet's, measuring the modules and classes that the filters take (coverlet
    /// filters no single methods: a filter of a method is left to the snapshot's filters), not the code of the attributes.</summary>
    private string CoverletArguments(string resultsFolder)
    {
      string Masks(IEnumerable<CoverageFilter> filters) =>
        string.Join(",", filters.Where(f => f.IsEnabled && f.FunctionMask == "*").Select(f => "[" + f.ModuleMask + "]" + f.ClassMask));
      const string configuration = " DataCollectionRunSettings.DataCollectors.DataCollector.Configuration.";
      var attributes = string.Join(",", myConfiguration.AttributeFilters.ExcludeFilters.Where(f => f.IsEnabled).Select(f => f.ClassMask));
      return $" --collect \"XPlat Code Coverage\" --results-directory \"{resultsFolder}\" --" +
             configuration + "Format=cobertura" +
             // the snapshot shows the test assemblies too
             configuration + "IncludeTestAssembly=true" +
             configuration + $"Include=\"{Masks(myConfiguration.Filters.IncludeFilters)}\"" +
             configuration + $"Exclude=\"{Masks(myConfiguration.Filters.ExcludeFilters)}\"" +
             (attributes.Length > 0 ? configuration + $"ExcludeByAttribute=\"{attributes}\"" : "");
    }
  }
}
