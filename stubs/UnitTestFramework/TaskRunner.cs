// Stand-in for ReSharper's task runner framework (JetBrains.ReSharper.TaskRunnerFramework, .UnitTestFramework.TestRunner,
// .RemoteChannel) and the unit testing settings: the test runner program that a run starts (here `dotnet test` of the
// run's project, whose tasks are its tests by name), its agents connecting back, the runtime a run needs, the tests of a
// project, and the MSTest provider's test cases (none here: MSTest v1 runs on Windows only).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Strategy;
using JetBrains.ReSharper.UnitTestFramework.TestRunner;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.Metadata.Access
{
  /// <summary>The processor a process runs as.</summary>
  public enum TargetPlatform { AnyCpu, X86, X64, Arm64 }
}

namespace JetBrains.ReSharper.TaskRunnerFramework
{
  /// <summary>A task the test runner is given: a test to run, by its id.</summary>
  public class RemoteTask
  {
    public RemoteTask(string id) { Id = id; }
    public string Id { get; }
    public override string ToString() => Id;
  }

  public enum PlatformMonoPreference { NoMono, PreferMono }

  /// <summary>The host's side that a test runner loads: an assembly and the type in it.</summary>
  public sealed class ClientControllerInfo
  {
    public ClientControllerInfo(string codeBase, string typeName)
    {
      CodeBase = codeBase;
      TypeName = typeName;
    }

    public string CodeBase { get; }
    public string TypeName { get; }
  }

}

namespace JetBrains.ReSharper.UnitTestFramework.TestRunner
{
  /// <summary>The tasks of a run by their ids: its tests by their names.</summary>
  public interface ITestRunnerRemoteTaskDepot : IEnumerable<KeyValuePair<RemoteTask, IUnitTestElement>> { }
}

namespace JetBrains.ReSharper.UnitTestFramework.Initialization
{
  /// <summary>The first search of the solution's tests: here the tests are read from the code when asked, so it is done.</summary>
  public interface IInitialExplorationTask
  {
    Task Task { get; }
  }

  [SolutionComponent]
  public class InitialExplorationTask : IInitialExplorationTask
  {
    public Task Task => System.Threading.Tasks.Task.CompletedTask;
  }
}

namespace JetBrains.ReSharper.UnitTestFramework
{
  using JetBrains.ReSharper.UnitTestFramework.Elements;

  public enum UnitTestElementKind { Test, TestContainer, TestStuff }

  /// <summary>The connection of a test runner agent to the IDE.</summary>
  public interface IRemoteChannel { }

  /// <summary>The runtime a run's test runner needs: its processor and framework.</summary>
  public sealed class TaskRunnerRuntimeEnvironment : IEquatable<TaskRunnerRuntimeEnvironment>
  {
    public TaskRunnerRuntimeEnvironment(TargetPlatform targetPlatform, TargetFrameworkId targetFrameworkId)
    {
      TargetPlatform = targetPlatform;
      TargetFrameworkId = targetFrameworkId;
    }

    public TargetPlatform TargetPlatform { get; }
    public TargetFrameworkId TargetFrameworkId { get; }

    public bool Equals(TaskRunnerRuntimeEnvironment other) => other != null && TargetPlatform == other.TargetPlatform && Equals(TargetFrameworkId, other.TargetFrameworkId);
    public override bool Equals(object obj) => Equals(obj as TaskRunnerRuntimeEnvironment);
    public override int GetHashCode() => TargetFrameworkId.GetHashCode() ^ (int) TargetPlatform;
  }

  /// <summary>An element that is a case of a parameterized test.</summary>
  public interface ITestCase : IUnitTestElement
  {
    bool IsNotRunnableStandalone { get; }
  }

  /// <summary>What a run needs to start its test runner.</summary>
  public interface IRuntimeEnvironment { }

  public interface IRuntimeEnvironmentWithProject : IRuntimeEnvironment
  {
    IProject Project { get; }
  }

  /// <summary>A runtime whose profiling needs a data collector in the test process (vstest's).</summary>
  public interface IRequireInProcDataCollectorForProfiling : IRuntimeEnvironment { }

  /// <summary>The project's test runner out of process: the run's project, its framework and processor.</summary>
  public sealed class ProjectRuntimeEnvironment : IRuntimeEnvironmentWithProject
  {
    public ProjectRuntimeEnvironment(IProject project, TargetFrameworkId targetFrameworkId)
    {
      Project = project;
      TargetFrameworkId = targetFrameworkId;
    }

    public IProject Project { get; }
    public TargetFrameworkId TargetFrameworkId { get; }
  }

  /// <summary>The test runner program: `dotnet test` of the project, run in its output folder.</summary>
  public interface ITaskRunner
  {
    FileSystemPath GetExecutablePath(TargetFrameworkId targetFrameworkId, TargetPlatform targetPlatform, PlatformMonoPreference monoPreference);
    string GetCommandLineArgs(TargetFrameworkId targetFrameworkId, string agentId, string logFolder);
    FileSystemPath GetWorkingDirectory(TargetFrameworkId targetFrameworkId, TargetPlatform targetPlatform, PlatformMonoPreference monoPreference);
  }

  /// <summary>`dotnet` (found on the PATH), running the tests of the project it is given; its agents connect by their id.</summary>
  [SolutionComponent]
  public class TaskRunner : ITaskRunner
  {
    public FileSystemPath GetExecutablePath(TargetFrameworkId targetFrameworkId, TargetPlatform targetPlatform, PlatformMonoPreference monoPreference) =>
      FileSystemPath.Parse((Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator)
        .Select(folder => System.IO.Path.Combine(folder, "dotnet")).FirstOrDefault(System.IO.File.Exists) ?? "dotnet");

    public string GetCommandLineArgs(TargetFrameworkId targetFrameworkId, string agentId, string logFolder) => "test";

    public FileSystemPath GetWorkingDirectory(TargetFrameworkId targetFrameworkId, TargetPlatform targetPlatform, PlatformMonoPreference monoPreference) =>
      FileSystemPath.Parse(System.IO.Directory.GetCurrentDirectory());
  }

  /// <summary>Keeps the test runner agents and their logs.</summary>
  public interface IUnitTestAgentManager
  {
    string GetLoggingFolderInternal();
  }

  [SolutionComponent]
  public class UnitTestAgentManager : IUnitTestAgentManager
  {
    public string GetLoggingFolderInternal() => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UnitTestLogs");
  }

  /// <summary>Hands the agents that connect to the runs waiting for them, by the run's id.</summary>
  public class TaskRunnerAgentEventsListener
  {
    public TaskRunnerAgentEventsListener(Lifetime lifetime)
    {
      AgentConnected = new Signal<KeyValuePair<string, IRemoteChannel>>(lifetime, "TaskRunnerAgentEventsListener.AgentConnected");
    }

    public ISignal<KeyValuePair<string, IRemoteChannel>> AgentConnected { get; }

    /// <summary>An agent connected for the run named by the attributes' "id".</summary>
    public virtual void Accept(RemoteTask remoteTask, IDictionary<string, string> attributes, XmlReader reader, IRemoteChannel remoteChannel) =>
      AgentConnected.Fire(new KeyValuePair<string, IRemoteChannel>(attributes["id"], remoteChannel));
  }

  public interface IUnitTestElementRepository
  {
    IEnumerable<IUnitTestElement> GetBy(IProject project);
    /// <summary>The tests declared in the file.</summary>
    IEnumerable<IUnitTestElement> GetBy(IProjectFile file);
  }

  [SolutionComponent]
  public class UnitTestElementRepository : IUnitTestElementRepository
  {
    private readonly UnitTestElementsSource myElements;
    public UnitTestElementRepository(UnitTestElementsSource elements) { myElements = elements; }
    public IEnumerable<IUnitTestElement> GetBy(IProject project) => myElements.GetElements(project);

    public IEnumerable<IUnitTestElement> GetBy(IProjectFile file) =>
      myElements.GetElements(file.GetProject()).Where(element => element.GetDisposition().Locations.Any(location => location.ProjectFile.Location == file.Location));
  }

  /// <summary>The IDE's unit testing settings: the runtime to run tests on, and the test runner's environment.</summary>
  public interface IUnitTestingSettings
  {
    IUnitTestSessionSettings Session { get; }
    IUnitTestRunnerSettings TestRunner { get; }
  }

  public enum PlatformType { Automatic, X86, X64 }

  public interface IUnitTestSessionSettings
  {
    IProperty<TargetFrameworkId> PlatformVersion { get; }
    IProperty<PlatformType> PlatformType { get; }
  }

  public interface IUnitTestRunnerSettings
  {
    IProperty<IList<Tuple<string, string>>> EnvironmentVariables { get; }
  }

  [SolutionComponent]
  public class UnitTestingSettings : IUnitTestingSettings, IUnitTestSessionSettings, IUnitTestRunnerSettings
  {
    public UnitTestingSettings(Lifetime lifetime)
    {
      PlatformVersion = new Property<TargetFrameworkId>(lifetime, "UnitTestingSettings.PlatformVersion");
      PlatformType = new Property<PlatformType>(lifetime, "UnitTestingSettings.PlatformType", UnitTestFramework.PlatformType.Automatic);
      EnvironmentVariables = new Property<IList<Tuple<string, string>>>(lifetime, "UnitTestingSettings.EnvironmentVariables", new List<Tuple<string, string>>());
    }

    public IUnitTestSessionSettings Session => this;
    public IUnitTestRunnerSettings TestRunner => this;
    public IProperty<TargetFrameworkId> PlatformVersion { get; }
    public IProperty<PlatformType> PlatformType { get; }
    public IProperty<IList<Tuple<string, string>>> EnvironmentVariables { get; }
  }

  public interface ITargetPlatformCalculator
  {
    TargetPlatform GetTargetPlatform(IProject project, TargetFrameworkId targetFrameworkId);
  }

  public static class TargetPlatformCalculator
  {
    /// <summary>The processor the settings ask for, else the one the project's output is built for.</summary>
    public static TargetPlatform GetTargetPlatform(PlatformType platformType, IProject project, TargetFrameworkId targetFrameworkId, ITargetPlatformCalculator calculator) =>
      platformType == PlatformType.X86 ? TargetPlatform.X86 : platformType == PlatformType.X64 ? TargetPlatform.X64 : calculator.GetTargetPlatform(project, targetFrameworkId);

    /// <summary>The processor an assembly is built for, by its PE header.</summary>
    public static TargetPlatform GetTargetPlatform(this FileSystemPath assembly)
    {
      if (!assembly.ExistsFile) return TargetPlatform.AnyCpu;
      using (var reader = new System.Reflection.PortableExecutable.PEReader(System.IO.File.OpenRead(assembly.FullPath)))
      {
        var headers = reader.PEHeaders;
        if (headers.CoffHeader.Machine == System.Reflection.PortableExecutable.Machine.Amd64) return TargetPlatform.X64;
        if (headers.CoffHeader.Machine == System.Reflection.PortableExecutable.Machine.Arm64) return TargetPlatform.Arm64;
        return (headers.CorHeader.Flags & System.Reflection.PortableExecutable.CorFlags.Requires32Bit) != 0 ? TargetPlatform.X86 : TargetPlatform.AnyCpu;
      }
    }
  }

  public static class PlatformVersionCalculator
  {
    /// <summary>The framework the settings ask to run on, else the project's own.</summary>
    public static TargetFrameworkId GetPlatformVersion(IUnitTestingSettings settings, IProject project, TargetFrameworkId targetFrameworkId) =>
      settings.Session.PlatformVersion.Value ?? targetFrameworkId;
  }

  public static class UnitTestRunEx
  {
    /// <summary>The run's tasks: each test, by its name.</summary>
    public static ITestRunnerRemoteTaskDepot GetRemoteTaskDepot(this IUnitTestRun run) => new TaskDepot(run.Elements);

    /// <summary>How the host provider runs the element: as a strategy provider of the solution runs it, else out of process.</summary>
    public static IUnitTestRunStrategy GetRunStrategy(this IUnitTestElement element, IHostProvider hostProvider) =>
      element.Id.Project.GetSolution().GetComponents<IUnitTestRunStrategyProvider>().Select(provider => provider.GetRunStrategy(element))
        .FirstOrDefault(strategy => strategy != null) ?? OutOfProcessUnitTestRunStrategy.Instance;

    /// <summary>Whether a test runner of the strategy can be started before its run: not `dotnet test`, which needs its tests at start.</summary>
    public static bool SupportsPreloading(this IOutOfProcessUnitTestRunStrategy strategy) => false;

    private sealed class TaskDepot : ITestRunnerRemoteTaskDepot
    {
      private readonly IEnumerable<IUnitTestElement> myElements;
      public TaskDepot(IEnumerable<IUnitTestElement> elements) { myElements = elements; }

      public IEnumerator<KeyValuePair<RemoteTask, IUnitTestElement>> GetEnumerator() =>
        myElements.Select(element => new KeyValuePair<RemoteTask, IUnitTestElement>(new RemoteTask(element.Id.Id), element)).GetEnumerator();

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
  }
}

namespace JetBrains.ReSharper.UnitTesting.MSTest.Provider.New
{
  using JetBrains.ReSharper.UnitTestFramework;

  /// <summary>The vstest test cases of MSTest's elements.</summary>
  public interface IMsTestTestCaseMap
  {
    T TestCase<T>(IUnitTestElement element) where T : class;
  }

  /// <summary>No MSTest v1 test cases here (MSTest v1 runs on Windows).</summary>
  [SolutionComponent]
  public class MsTestTestCaseMap : IMsTestTestCaseMap
  {
    public T TestCase<T>(IUnitTestElement element) where T : class => null;
  }
}

namespace JetBrains.ReSharper.UnitTesting.MSTest.Provider.Vanilla.V1
{
  /// <summary>How MSTest v1 runs its tests (through vstest on Windows).</summary>
  public sealed class MsTestRunStrategy : JetBrains.ReSharper.UnitTestFramework.Strategy.IUnitTestRunStrategy
  {
    public System.Threading.Tasks.Task Run(JetBrains.ReSharper.UnitTestFramework.Launch.IUnitTestRun run) => run.Launch.HostController.RunAsync(run);
  }
}
