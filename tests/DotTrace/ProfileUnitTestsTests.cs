using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.DataContext;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.dotTrace.Ide.Core.UnitTesting.Core.UnitTestHostProvider;
using JetBrains.dotTrace.Ide.Core.UnitTesting.Core.UnitTestRunner;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Strategy;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;
using Xunit;

namespace Tests.DotTrace
{
  /// <summary>The IDE has one shell: the unit test host and the shell's components are found through it, so these tests
  /// run alone.</summary>
  [CollectionDefinition("One shell", DisableParallelization = true)]
  public class OneShellCollection { }

  /// <summary>"Profile unit tests" (021) with the Rider plug-in's session launcher (022's RiderSessionLauncher, which the
  /// solution open registers with), on test projects of its own.</summary>
  [Collection("One shell")]
  public class ProfileUnitTestsTests
  {
    /// <summary>
    /// The test spins for at least 500 ms so that sampling has calls to record. The name becomes
    /// the namespace, so the test's id is "&lt;name&gt;.CalcTests.SumsSquareRoots". Braces are
    /// doubled because this is an interpolated verbatim string.
    /// </summary>
    private static string TestProject(string name) => $@"using System;
using Xunit;
namespace {name}
{{
  public class CalcTests
  {{
    [Fact]
    public void SumsSquareRoots()
    {{
      double sum = 0;
      var watch = System.Diagnostics.Stopwatch.StartNew();
      while (watch.ElapsedMilliseconds < 500) for (var i = 1; i < 100000; i++) sum += Math.Sqrt(i);
      Assert.True(sum > 0);
    }}
  }}
}}";

    /// <summary>
    /// Writes one folder, project file and test file per name, then a solution that lists them all.
    /// The caller owns the returned host and must dispose it. With no names the solution file is
    /// empty.
    /// </summary>
    private static (DotTraceHost host, ISolution solution) OpenTests(params string[] projects)
    {
      var host = new DotTraceHost();
      // The solution holds only Project/EndProject entries, one appended per project, and no
      // header.
      var sln = "";
      foreach (var project in projects)
      {
        Directory.CreateDirectory(Path.Combine(host.Folder, project));
        File.WriteAllText(Path.Combine(host.Folder, project, project + ".csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup>" +
          "<TargetFramework>net10.0</TargetFramework><OutputType>Exe</OutputType></PropertyGroup><ItemGroup>" +
          "<PackageReference Include=\"xunit.v3\" Version=\"3.2.2\" /></ItemGroup></Project>");
        File.WriteAllText(Path.Combine(host.Folder, project, "CalcTests.cs"), TestProject(project));
        // The triple braces give one literal brace on each side of the Guid. A fresh Guid per
        // project keeps two projects from sharing an id.
        sln += $"Project(\"{{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}}\") = \"{project}\", \"{project}\\{project}.csproj\", \"{{{Guid.NewGuid()}}}\"\nEndProject\n";
      }
      File.WriteAllText(Path.Combine(host.Folder, "Tests.sln"), sln);
      // Opened only after every file is written, so the solution is loaded with all its projects
      // and sources present.
      return (host, host.Host.OpenSolution(host.Folder));
    }

    /// <summary>
    /// A bare element with no parent and no children. Its short name is the whole id string.
    /// </summary>
    private sealed class Element : IUnitTestElement
    {
      public Element(UnitTestElementId id) { Id = id; }
      public UnitTestElementId Id { get; }
      public string ShortName => Id.Id;
      public IUnitTestElement Parent => null;
      public IEnumerable<IUnitTestElement> Children => new IUnitTestElement[0];
    }

    [Fact]
    public void ProfilingIsOfferedWhenNoSessionRunsForTestsOfFrameworkOrCoreTwoAndLater()
    {
      var (host, solution) = OpenTests("First.Tests");
      using (host)
      {
        // The provider comes from the process-wide UnitTestHost, not from the solution, which is
        // why these tests share one shell and run alone.
        var provider = UnitTestHost.Instance.GetProvider(PerformanceHostProvider.PerformanceProviderId);
        var tests = solution.GetComponent<UnitTestElementsSource>();
        var project = solution.GetAllProjects().Single();
        // Same test, project and provider each time, so only the target framework differs between
        // the checks.
        IUnitTestElement For(string framework) => new Element(new UnitTestElementId(tests, project, TargetFrameworkId.Create(framework), "First.Tests.CalcTests.SumsSquareRoots"));

        Assert.Equal(HostProviderAvailability.Available, provider.GetAvailability(For("net10.0")));
        Assert.Equal(HostProviderAvailability.Available, provider.GetAvailability(For("net48")));
        // netcoreapp1.1 is offered on Windows only.
        Assert.Equal(PlatformUtil.IsRunningUnderWindows ? HostProviderAvailability.Available : HostProviderAvailability.NotAvailable,
          provider.GetAvailability(For("netcoreapp1.1")));
        Assert.Equal(HostProviderAvailability.NotAvailable, provider.GetAvailability(For("netstandard2.0")));
        // Once profiling cannot start, even a framework offered above becomes unavailable.
        host.Get<ICanStartProfilingFacade>().SetCanStart(false);
        Assert.Equal(HostProviderAvailability.NotAvailable, provider.GetAvailability(For("net10.0")));
      }
    }

    /// <summary>
    /// Does nothing. Only its type matters: a run with this strategy is not out of process, and
    /// preparation must refuse it.
    /// </summary>
    private sealed class InProcess : IUnitTestRunStrategy
    {
      public Task Run(IUnitTestRun run) => Task.CompletedTask;
    }

    /// <summary>
    /// A run of exactly one element. Project and framework are read from that element, and the data
    /// store drops what is put and gives default back.
    /// </summary>
    private sealed class Run : IUnitTestRun
    {
      public Run(IUnitTestLaunch launch, IUnitTestElement element, IUnitTestRunStrategy strategy)
      {
        Launch = launch;
        Elements = new[] { element };
        RunStrategy = strategy;
      }

      public string Id => "";
      public IUnitTestLaunch Launch { get; }
      public IProject Project => Elements[0].Id.Project;
      public TargetFrameworkId TargetFrameworkId => Elements[0].Id.TargetFrameworkId;
      public IReadOnlyList<IUnitTestElement> Elements { get; }
      public IUnitTestRunStrategy RunStrategy { get; }
      public IRuntimeEnvironment RuntimeEnvironment => null;
      public void PutData<T>(Key<T> key, T value) { }
      public T GetData<T>(Key<T> key) => default;
    }

    /// <summary>
    /// Only the solution carries a value. The lifetime never ends, the runs are empty, completion
    /// is already done and the rest are null.
    /// </summary>
    private sealed class Launch : IUnitTestLaunch
    {
      public Launch(ISolution solution) { Solution = solution; }
      public string Id => "";
      public ISolution Solution { get; }
      public JetBrains.ReSharper.UnitTestFramework.Session.IUnitTestSession Session => null;
      public Lifetime Lifetime => Lifetime.Eternal;
      public IReadOnlyList<IUnitTestRun> Runs => new IUnitTestRun[0];
      public Task Completion => Task.CompletedTask;
      public IHostProvider HostProvider => null;
      public ITaskRunnerHostController HostController => null;
      public JetBrains.DataFlow.IProperty<UnitTestLaunchStatus> Status => null;
      public JetBrains.DataFlow.IProperty<UnitTestLaunchStageStatus> StageStatus => null;
      public ILogger Output => null;
      public JetBrains.Application.Components.ComponentContainer ComponentContainer => null;
      public void PutData<T>(Key<T> key, T value) { }
      public T GetData<T>(Key<T> key) => default;
      public void Abort() { }
    }

    [Fact]
    public void TestsRunInProcessOrOnCoreOneAreNotProfiled()
    {
      var (host, solution) = OpenTests("First.Tests");
      using (host)
      {
        var provider = UnitTestHost.Instance.GetProvider(PerformanceHostProvider.PerformanceProviderId);
        var launch = new Launch(solution);
        var controller = provider.CreateHostController(launch);
        var element = solution.GetComponent<UnitTestElementsSource>().GetElements().Single();
        Assert.Equal("First.Tests.CalcTests.SumsSquareRoots", element.Id.Id);

        // The refusal is not thrown here. It comes from the returned task, so Wait wraps it in an
        // AggregateException.
        var inProcess = controller.PrepareForRun(new Run(launch, element, new InProcess()));
        Assert.IsType<NotSupportedException>(Assert.Throws<AggregateException>(() => inProcess.Wait()).InnerException);
        // Off Windows, netcoreapp1.1 is refused even out of process, matching its availability in
        // the test above.
        if (!PlatformUtil.IsRunningUnderWindows)
        {
          // The found element's id with only the framework replaced.
          var coreOne = new Element(new UnitTestElementId(element.Id.Provider, element.Id.Project, TargetFrameworkId.Create("netcoreapp1.1"), element.Id.Id));
          var old = controller.PrepareForRun(new Run(launch, coreOne, OutOfProcessUnitTestRunStrategy.Instance));
          Assert.IsType<NotSupportedException>(Assert.Throws<AggregateException>(() => old.Wait()).InnerException);
        }
      }
    }

    [Fact]
    public void FrameworkTestsRunOnMonoOffWindowsAreProfiled()
    {
      // On Windows this test returns at once and passes without checking anything.
      if (PlatformUtil.IsRunningUnderWindows) return;
      var (host, solution) = OpenTests("First.Tests");
      using (host)
      {
        var launch = new Launch(solution);
        var controller = UnitTestHost.Instance.GetProvider(PerformanceHostProvider.PerformanceProviderId).CreateHostController(launch);
        var element = solution.GetComponent<UnitTestElementsSource>().GetElements().Single();
        var framework = new Element(new UnitTestElementId(element.Id.Provider, element.Id.Project, TargetFrameworkId.Create("net48"), element.Id.Id));
        // Wait returns false if preparation is still running after a minute, and it throws if the
        // task fails. Passing means preparation ended without error in time.
        Assert.True(controller.PrepareForRun(new Run(launch, framework, OutOfProcessUnitTestRunStrategy.Instance)).Wait(TimeSpan.FromMinutes(1)));
      }
    }

    [Fact]
    public void ProfilingTheSolutionsTestsGivesASessionWithASnapshotOfEachRunOneAfterTheOther()
    {
      var (host, solution) = OpenTests("First.Tests", "Second.Tests");
      using (host)
      {
        var snapshots = host.Get<IRecentSnapshotsCollection>();
        // Initialized before the action starts profiling, so that the snapshots of both runs are
        // added to this collection.
        snapshots.ForceInitialize();
        var launches = new List<IUnitTestLaunch>();
        // The action adds the launch it starts to this list, which is how the test gets hold of
        // it.
        var context = new DataContext(((JetBrains.ProjectModel.Solution) solution).Container).Add(UnitTestDataConstants.Launches, launches);

        Assert.True(host.Host.ExecuteAction("ProfileAllTestsFromSolution", context));
        var launch = Assert.Single(launches);
        Assert.True(launch.Completion.Wait(TimeSpan.FromMinutes(5)), "Timed out waiting for the launch");
        // One run per project.
        Assert.Equal(2, launch.Runs.Count);

        // Single: both runs must share one dt_* session folder under Temp.
        var sessionFolder = host.Get<ISnapshotsSettingsProvider>().CurrentSnapshotsStore.Value.Combine("Temp").GetChildDirectories("dt_*").Single();
        var profiled = new List<IRecentSnapshot>();
        AwaitBothSnapshots(snapshots, profiled);
        Assert.All(profiled, snapshot => Assert.EndsWith(".Tests.dll", snapshot.ProcessName));
        Assert.Equal(new[] { "First.Tests.dll", "Second.Tests.dll" }, profiled.Select(s => Path.GetFileName(s.ProcessName)).OrderBy(n => n));
        // Ordered by start time. The second must start no earlier than the first ended, so the
        // runs did not overlap.
        var (first, second) = (profiled.OrderBy(s => s.StartTimeUtc).First(), profiled.OrderBy(s => s.StartTimeUtc).Last());
        Assert.True(second.StartTimeUtc >= first.EndTimeUtc, "The second run was profiled while the first was");
        Assert.True(sessionFolder.Combine("sessionIndex.dtsession").ExistsFile);
      }
    }

    /// <summary>
    /// Fills the list once the collection holds at least two snapshots, then returns. The
    /// subscription ends with the lifetime on return.
    /// </summary>
    private static void AwaitBothSnapshots(IRecentSnapshotsCollection snapshots, List<IRecentSnapshot> profiled)
    {
      using var lifetime = new LifetimeDefinition();
      var done = new System.Threading.ManualResetEventSlim();
      void Check()
      {
        var all = snapshots.Snapshots.ToList();
        if (all.Count < 2) return;
        // Check can run from a change event and from the direct call below at the same time. The
        // lock and the empty-list test make sure the list is filled once.
        lock (profiled) if (profiled.Count == 0) profiled.AddRange(all);
        done.Set();
      }
      snapshots.Snapshots.AddRemove.Advise(lifetime.Lifetime, _ => Check());
      // Covers snapshots that were added before the subscription was made.
      Check();
      DotTraceHost.Await(done, "the snapshots of both runs");
    }
  }
}
