// Stand-in for ReSharper's unit test framework (JetBrains.ReSharper.UnitTestFramework[.Launch|.Strategy]): the tests of
// the solution (methods marked [Fact], [Theory], [Test] or [TestMethod] in its projects' code, found through the PSI), the
// host providers ([UnitTestHostProvider]: run, debug, cover, profile) that UnitTestHost makes when first asked, and the
// launch of tests with a host provider: the projects are built, the tests are split into runs (one per project and
// framework, out of process unless a strategy provider of the solution runs them its way) and the provider's host
// controller prepares and starts each run, all at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Strategy;
using JetBrains.UI.Icons;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;
using JetBrains.Util.Logging;

namespace JetBrains.ReSharper.UnitTestFramework
{
  public enum HostProviderAvailability { Available, NotAvailable, Limited, PossiblyAvailable, AVAILABLE = Available, NOT_AVAILABLE = NotAvailable, LIMITED = Limited }

  public interface IHostProvider
  {
    string ID { get; }
    HostProviderAvailability GetAvailability();
    HostProviderAvailability GetAvailability(IUnitTestElement element);
    bool SuppressBuild();
    ITaskRunnerHostController CreateHostController(IUnitTestLaunch launch);
  }

  public interface IHostProviderDescriptor
  {
    string ID { get; }
    IHostProvider Provider { get; }
    int Priority { get; }
    IconId Icon { get; }
    string Format { get; }
    string ShortText { get; }
  }

  /// <summary>Marks a host provider, which UnitTestHost makes in the shell when first asked for it.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class UnitTestHostProviderAttribute : Attribute { }

  /// <summary>Marks a host provider that also describes itself in the menus.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class UnitTestHostProviderDescriptorAttribute : Attribute { }

  /// <summary>A test framework's provider of tests.</summary>
  public interface IUnitTestProvider
  {
    string ID { get; }
    bool IsSupported(IHostProvider hostProvider, IProject project, TargetFrameworkId targetFrameworkId);
  }

  public sealed class UnitTestElementId
  {
    public UnitTestElementId(IUnitTestProvider provider, IProject project, TargetFrameworkId targetFrameworkId, string id)
    {
      Provider = provider;
      Project = project;
      TargetFrameworkId = targetFrameworkId;
      Id = id;
    }

    public IUnitTestProvider Provider { get; }
    public IProject Project { get; }
    public TargetFrameworkId TargetFrameworkId { get; }
    /// <summary>The test method's full name ("Ns.Class.Method").</summary>
    public string Id { get; }
    public string ProjectId => Project.Name;
    public string ProviderId => Provider.ID;

    public override string ToString() => Id;

    public override bool Equals(object obj) => obj is UnitTestElementId other && other.Id == Id && other.ProjectId == ProjectId &&
      Equals(other.TargetFrameworkId, TargetFrameworkId) && other.ProviderId == ProviderId;
    public override int GetHashCode() => Id.GetHashCode() ^ ProjectId.GetHashCode();
  }

  public interface IUnitTestElement
  {
    UnitTestElementId Id { get; }
    /// <summary>The test method's (or class's) name.</summary>
    string ShortName { get; }
    /// <summary>The element it is in (a test's class), null for none.</summary>
    IUnitTestElement Parent { get; }
    IEnumerable<IUnitTestElement> Children { get; }
  }

  public static class UnitTestElementEx
  {
    /// <summary>A test class is a container of tests; other elements here are tests.</summary>
    public static bool IsOfKind(this IUnitTestElement element, UnitTestElementKind kind) =>
      kind == (element is UnitTestElementsSource.Element { IsContainer: true } ? UnitTestElementKind.TestContainer : UnitTestElementKind.Test);
  }

  /// <summary>Where an element is written: its declarations' names.</summary>
  public sealed class UnitTestElementDisposition
  {
    public UnitTestElementDisposition(IEnumerable<UnitTestElementLocation> locations) { Locations = locations.ToList(); }

    public IList<UnitTestElementLocation> Locations { get; }
  }

  public sealed class UnitTestElementLocation
  {
    public UnitTestElementLocation(IProjectFile projectFile, TextRange navigationRange)
    {
      ProjectFile = projectFile;
      NavigationRange = navigationRange;
    }

    public IProjectFile ProjectFile { get; }
    public TextRange NavigationRange { get; }
  }

  public static class UnitTestElementDispositionEx
  {
    /// <summary>The declarations of the test's method (of the class, for a class of tests), found through the PSI.</summary>
    public static UnitTestElementDisposition GetDisposition(this IUnitTestElement element)
    {
      var project = element.Id.Project;
      var psi = ((Solution.Project) project).Solution.GetPsiServices();
      var type = element.Parent ?? element;
      var declarations = psi.GetTypeElements(project).Where(t => t.GetClrName().FullName.Replace('+', '.') == type.Id.Id)
        .SelectMany(t => element.Parent == null ? new IDeclaredElement[] { t } : (IEnumerable<IDeclaredElement>) t.GetMembers().Where(m => m.ShortName == element.Id.Id.Split('.').Last()))
        .SelectMany(declared => declared.GetDeclarations());
      return new UnitTestElementDisposition(declarations.Select(declaration =>
      {
        var file = project.GetAllProjectFiles().FirstOrDefault(f => f.Location == declaration.GetSourceFilePath());
        var name = declaration.DeclaredElement.ShortName;
        return file == null ? null : new UnitTestElementLocation(file, new TextRange(declaration.GetNameOffset(), declaration.GetNameOffset() + name.Length));
      }).Where(location => location != null));
    }
  }

  /// <summary>Starts the runs of a launch: prepares each, then runs its tests.</summary>
  public interface ITaskRunnerHostController
  {
    string HostId { get; }
    Task PrepareForRun(IUnitTestRun run);
    Task RunAsync(IUnitTestRun run);
    /// <summary>The host's side that the test runner loads, null for none.</summary>
    TaskRunnerFramework.ClientControllerInfo GetClientControllerInfo(IUnitTestRun run);
  }


  /// <summary>The xUnit.net tests (and the other frameworks' test methods) of the solution's projects.</summary>
  [SolutionComponent]
  public class UnitTestElementsSource : IUnitTestProvider
  {
    private static readonly string[] ourTestAttributes = { "Fact", "Theory", "Test", "TestMethod" };
    private readonly ISolution mySolution;

    public UnitTestElementsSource(ISolution solution) { mySolution = solution; }

    public string ID => "xUnit";

    /// <summary>Tests run on .NET Framework and .NET Core, not on .NET Standard.</summary>
    public bool IsSupported(IHostProvider hostProvider, IProject project, TargetFrameworkId targetFrameworkId) =>
      targetFrameworkId.IsNetFramework || targetFrameworkId.IsNetCoreApp;

    /// <summary>The tests of the project, for each framework it builds for.</summary>
    public IReadOnlyList<IUnitTestElement> GetElements(IProject project) =>
      mySolution.GetPsiServices().GetTypeElements(project).SelectMany(type => project.TargetFrameworkIds.SelectMany(framework =>
      {
        var testClass = new Element(new UnitTestElementId(this, project, framework, type.GetClrName().FullName.Replace('+', '.')), null);
        return type.GetMembers().OfType<IMethod>().Where(method => PsiServices.AttributeShortNames(method).Any(ourTestAttributes.Contains))
          .Select(method => (IUnitTestElement) new Element(new UnitTestElementId(this, project, framework, testClass.Id.Id + "." + method.ShortName), testClass));
      })).ToList();

    public IReadOnlyList<IUnitTestElement> GetElements() => mySolution.GetAllProjects().SelectMany(GetElements).ToList();

    /// <summary>A test method, or the class of test methods that holds them.</summary>
    internal sealed class Element : IUnitTestElement
    {
      private readonly List<IUnitTestElement> myChildren = new List<IUnitTestElement>();

      public Element(UnitTestElementId id, Element parent)
      {
        Id = id;
        Parent = parent;
        parent?.myChildren.Add(this);
      }

      public UnitTestElementId Id { get; }
      public string ShortName => Id.Id.Substring(Id.Id.LastIndexOf('.') + 1);
      public IUnitTestElement Parent { get; }
      public IEnumerable<IUnitTestElement> Children => myChildren;
      public bool IsContainer => Parent == null;
      public override string ToString() => Id + " (" + Id.TargetFrameworkId.UniqueString + ")";
      public override bool Equals(object obj) => obj is Element other && other.Id.Equals(Id);
      public override int GetHashCode() => Id.GetHashCode();
    }
  }

  /// <summary>The tests of the solution that a criterion selects.</summary>
  public sealed class UnitTestElements
  {
    public UnitTestElements(Criteria.IUnitTestElementCriterion criterion) { Criterion = criterion; }

    public Criteria.IUnitTestElementCriterion Criterion { get; }
  }

  /// <summary>Runs tests (those a criterion selects) with a host provider in a session: Run(criterion).Using(provider).In.Session(session).</summary>
  public interface IUnitTestingFacade
  {
    UnitTestingRequest Run(Criteria.IUnitTestElementCriterion criterion);
  }

  public sealed class UnitTestingRequest
  {
    private readonly UnitTestLauncher myLauncher;
    private readonly Criteria.IUnitTestElementCriterion myCriterion;
    private IHostProvider myHostProvider;

    internal UnitTestingRequest(UnitTestLauncher launcher, Criteria.IUnitTestElementCriterion criterion)
    {
      myLauncher = launcher;
      myCriterion = criterion;
    }

    public UnitTestingRequest Using(IHostProvider hostProvider)
    {
      myHostProvider = hostProvider;
      return this;
    }

    public UnitTestingRequest In => this;

    public IUnitTestLaunch Session(Session.IUnitTestSession session) =>
      myLauncher.BuildAndRunSession(session, new UnitTestElements(myCriterion), myHostProvider, BuildPolicy.BuildChanged);
  }

  /// <summary>The builds that launches of tests started, which are theirs.</summary>
  public interface IUnitTestSolutionBuilder
  {
    bool IsOwnBuild(SolutionBuilderRequest request);
  }

  [SolutionComponent]
  public class UnitTestSolutionBuilder : IUnitTestSolutionBuilder
  {
    private readonly HashSet<Guid> myRequests = new HashSet<Guid>();

    internal void Register(SolutionBuilderRequest request)
    {
      lock (myRequests) myRequests.Add(request.RequestId);
    }

    public bool IsOwnBuild(SolutionBuilderRequest request)
    {
      lock (myRequests) return myRequests.Contains(request.RequestId);
    }
  }

  /// <summary>The host providers, made in the shell when first asked for (one whose components are not there is left out).</summary>
  [ShellComponent]
  public class UnitTestHost
  {
    private readonly ComponentContainer myShell;
    private readonly ShellPartCatalogSet myCatalog;
    private List<IHostProvider> myProviders;

    public UnitTestHost(IComponentContainer shell, ShellPartCatalogSet catalog)
    {
      myShell = (ComponentContainer) shell;
      myCatalog = catalog;
      Instance = this;
    }

    public static UnitTestHost Instance { get; private set; }

    private IEnumerable<IHostProvider> Providers
    {
      get
      {
        lock (this)
          // a provider whose subclass is a provider too is served by the subclass
          return myProviders ?? (myProviders = myCatalog.TypesWith(typeof(UnitTestHostProviderAttribute))
            .Where((type, _) => !myCatalog.TypesWith(typeof(UnitTestHostProviderAttribute)).Any(other => other != type && type.IsAssignableFrom(other))).Select(type =>
          {
            try
            {
              return (IHostProvider) myShell.CreateTransient(type);
            }
            catch (InvalidOperationException e)
            {
              Logger.GetLogger<UnitTestHost>().Warn("No host provider " + type.Name + ": " + e.Message);
              return null;
            }
          }).Where(provider => provider != null).ToList());
      }
    }

    public IHostProvider GetProvider(string id) => Providers.FirstOrDefault(provider => provider.ID == id);

    public IHostProviderDescriptor GetProviderDescriptor(string id) => GetProviderDescriptors().FirstOrDefault(descriptor => descriptor.ID == id);

    public IEnumerable<IHostProviderDescriptor> GetProviderDescriptors() => Providers.OfType<IHostProviderDescriptor>();
  }

  public interface IUnitTestLaunchManager
  {
    /// <summary>Launches the session's tests that the elements' criterion selects, in the session.</summary>
    Launch.IUnitTestLaunch BuildAndRunSession(Session.IUnitTestSession session, UnitTestElements elements, IHostProvider hostProvider, Launch.BuildPolicy buildPolicy);
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Strategy
{
  public interface IUnitTestRunStrategy
  {
    /// <summary>Runs the run's tests.</summary>
    Task Run(IUnitTestRun run);
  }

  /// <summary>Runs the tests of some projects its own way (Unity's editor those of a Unity project).</summary>
  public interface IUnitTestRunStrategyProvider
  {
    /// <returns>null for an element it does not run</returns>
    IUnitTestRunStrategy GetRunStrategy(IUnitTestElement element);
  }

  /// <summary>The tests run in a process of their own.</summary>
  public interface IOutOfProcessUnitTestRunStrategy : IUnitTestRunStrategy { }

  /// <summary>MSTest's tests of a Windows Store app.</summary>
  public interface IMsTestMetroStrategy : IUnitTestRunStrategy { }

  public sealed class OutOfProcessUnitTestRunStrategy : IOutOfProcessUnitTestRunStrategy
  {
    public static readonly OutOfProcessUnitTestRunStrategy Instance = new OutOfProcessUnitTestRunStrategy();

    /// <summary>The host controller starts the test runner's process.</summary>
    public Task Run(IUnitTestRun run) => run.Launch.HostController.RunAsync(run);
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Launch
{
  /// <summary>The tests of one project and framework in a launch, and what the host keeps for them.</summary>
  public interface IUnitTestRun
  {
    string Id { get; }
    IUnitTestLaunch Launch { get; }
    IProject Project { get; }
    TargetFrameworkId TargetFrameworkId { get; }
    IReadOnlyList<IUnitTestElement> Elements { get; }
    IUnitTestRunStrategy RunStrategy { get; }
    IRuntimeEnvironment RuntimeEnvironment { get; }
    void PutData<T>(Key<T> key, T value);
    T GetData<T>(Key<T> key);
  }

  public interface IUnitTestLaunch
  {
    string Id { get; }
    ISolution Solution { get; }
    /// <summary>The session whose tests run, which keeps their results.</summary>
    Session.IUnitTestSession Session { get; }
    Lifetime Lifetime { get; }
    IHostProvider HostProvider { get; }
    ITaskRunnerHostController HostController { get; }
    IReadOnlyList<IUnitTestRun> Runs { get; }
    /// <summary>Done when every run is, faulted with the first run's failure.</summary>
    Task Completion { get; }
    IProperty<UnitTestLaunchStatus> Status { get; }
    /// <summary>Where the launch is: building, then the test controller running the runs.</summary>
    IProperty<UnitTestLaunchStageStatus> StageStatus { get; }
    /// <summary>What the launch tells the user (the session's output).</summary>
    ILogger Output { get; }
    /// <summary>The launch's components: those its host provider registers.</summary>
    ComponentContainer ComponentContainer { get; }
    void PutData<T>(Key<T> key, T value);
    T GetData<T>(Key<T> key);
    /// <summary>Stops the launch: its runs end, and it completes aborted.</summary>
    void Abort();
  }

  [Flags]
  public enum UnitTestLaunchStatus { None = 0, Building = 1, Running = 2, Completed = 4, Aborted = 8 }

  public enum UnitTestLaunchStageStatus { None, Running, Complete, Error, TestController }

  public enum BuildPolicy { Never, BuildChanged, Always }

  /// <summary>A step of a launch.</summary>
  public abstract class UnitTestLaunchStage
  {
    public abstract Task Run(System.Threading.CancellationToken onCancel, System.Threading.CancellationToken onAbort);

    /// <summary>A step that runs on the launch's own threads.</summary>
    public abstract class WithDefaultScheduler : UnitTestLaunchStage { }
  }

  /// <summary>Launches tests with a host provider.</summary>
  [SolutionComponent]
  public class UnitTestLauncher : IUnitTestLaunchManager, IUnitTestingFacade
  {
    private readonly Lifetime myLifetime;
    private readonly ISolution mySolution;
    private readonly ISolutionBuilder myBuilder;
    private readonly UnitTestSolutionBuilder myOwnBuilds;
    private readonly UnitTestElementsSource myElements;
    private readonly JetBrains.Application.Threading.IShellLocks myLocks;

    public UnitTestLauncher(Lifetime lifetime, ISolution solution, ISolutionBuilder builder, UnitTestSolutionBuilder ownBuilds,
      UnitTestElementsSource elements, JetBrains.Application.Threading.IShellLocks locks)
    {
      myLifetime = lifetime;
      mySolution = solution;
      myBuilder = builder;
      myOwnBuilds = ownBuilds;
      myElements = elements;
      myLocks = locks;
    }

    /// <param name="session">the session to run the tests in; null for a new one</param>
    public IUnitTestLaunch Launch(IEnumerable<IUnitTestElement> elements, IHostProvider hostProvider, Session.IUnitTestSession session = null) =>
      Launch(elements, hostProvider, session, BuildPolicy.BuildChanged);

    public IUnitTestLaunch BuildAndRunSession(Session.IUnitTestSession session, UnitTestElements elements, IHostProvider hostProvider, BuildPolicy buildPolicy) =>
      Launch(myElements.GetElements().Where(elements.Criterion.Matches), hostProvider, session, buildPolicy);

    public UnitTestingRequest Run(Criteria.IUnitTestElementCriterion criterion) => new UnitTestingRequest(this, criterion);

    private IUnitTestLaunch Launch(IEnumerable<IUnitTestElement> elements, IHostProvider hostProvider, Session.IUnitTestSession session, BuildPolicy buildPolicy)
    {
      var runnable = elements.Where(element => hostProvider.GetAvailability(element) == HostProviderAvailability.Available).ToList();
      session = session ?? mySolution.GetComponent<UnitTestSessionRepository>().CreateSession("Unit Test Session");
      foreach (var element in runnable.Where(element => !session.Elements.Contains(element))) session.Elements.Add(element);
      var launch = new UnitTestLaunch(myLifetime, mySolution, session, hostProvider);
      launch.Start(runnable, buildPolicy != BuildPolicy.Never && !hostProvider.SuppressBuild() ? myBuilder : null, myOwnBuilds, myLocks);
      return launch;
    }

    private sealed class UnitTestLaunch : IUnitTestLaunch
    {
      private readonly LifetimeDefinition myLifetime;
      private readonly Dictionary<object, object> myData = new Dictionary<object, object>();
      private readonly TaskCompletionSource<bool> myAborted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

      public UnitTestLaunch(Lifetime lifetime, ISolution solution, Session.IUnitTestSession session, IHostProvider hostProvider)
      {
        myLifetime = Lifetime.Define(lifetime, "UnitTestLaunch");
        Solution = solution;
        Session = session;
        HostProvider = hostProvider;
        // the launch's components: the platform's, and those of the attributes the host provider's namespace declares
        // (CoverTestsLaunchComponent beside the "Cover" provider)
        var providerNamespaces = new HashSet<string>();
        for (var type = hostProvider.GetType(); type != null; type = type.BaseType) providerNamespaces.Add(type.Namespace);
        var launchComponents = solution.GetComponent<ShellPartCatalogSet>().Types.Where(type => type.GetCustomAttributes(false).OfType<JetBrains.Application.Parts.PartAttribute>()
          .Any(attribute => attribute.GetType().Name.EndsWith("LaunchComponentAttribute") && providerNamespaces.Contains(attribute.GetType().Namespace)));
        ComponentContainer = new ComponentContainer(myLifetime.Lifetime, "UnitTestLaunch", ((Solution) solution).Container,
          new[] { typeof(Stages.BuildPipelineStage.DistributeElementsIntoRunsStage.UnitTestRunBuilder) }.Concat(launchComponents), null);
        ComponentContainer.Register(this);
        Output = Logger.GetLogger("UnitTestLaunch");
      }

      public string Id { get; } = Guid.NewGuid().ToString("N");
      public ISolution Solution { get; }
      public Session.IUnitTestSession Session { get; }
      public Lifetime Lifetime => myLifetime.Lifetime;
      public IHostProvider HostProvider { get; }
      public ITaskRunnerHostController HostController { get; private set; }
      public IReadOnlyList<IUnitTestRun> Runs { get; private set; }
      public Task Completion { get; private set; }
      public IProperty<UnitTestLaunchStatus> Status { get; } = new Property<UnitTestLaunchStatus>(Lifetime.Eternal, "UnitTestLaunch.Status");
      public IProperty<UnitTestLaunchStageStatus> StageStatus { get; } = new Property<UnitTestLaunchStageStatus>(Lifetime.Eternal, "UnitTestLaunch.StageStatus");
      public ILogger Output { get; }
      public ComponentContainer ComponentContainer { get; }

      public void PutData<T>(Key<T> key, T value)
      {
        lock (myData) myData[key] = value;
      }

      public T GetData<T>(Key<T> key)
      {
        lock (myData) return myData.TryGetValue(key, out var value) ? (T) value : default;
      }

      public void Abort()
      {
        Status.Value |= UnitTestLaunchStatus.Aborted;
        myAborted.TrySetResult(true);
      }

      /// <param name="builder">builds the runs' projects first; null for no build</param>
      public void Start(IReadOnlyList<IUnitTestElement> elements, ISolutionBuilder builder, UnitTestSolutionBuilder ownBuilds, JetBrains.Application.Threading.IShellLocks locks)
      {
        HostController = HostProvider.CreateHostController(this);
        // the run builder puts the tests into runs
        var runBuilder = ComponentContainer.GetComponent<Stages.BuildPipelineStage.DistributeElementsIntoRunsStage.UnitTestRunBuilder>();
        foreach (var element in elements)
          ((Stages.BuildPipelineStage.DistributeElementsIntoRunsStage.UnitTestRun) runBuilder.GetOrCreateRun(element, HostController,
            element.GetRunStrategy(HostProvider), new ProjectRuntimeEnvironment(element.Id.Project, element.Id.TargetFrameworkId))).Add(element);
        var runs = runBuilder.Runs.ToList();
        Runs = runs;
        Completion = Task.Run(async () =>
        {
          try
          {
            if (builder != null)
            {
              Status.Value = UnitTestLaunchStatus.Building;
              var request = builder.CreateBuildRequest(BuildSessionTarget.Build, runs.Select(run => run.Project).Distinct().ToArray(),
                SolutionBuilderRequestSilentMode.Silent, new SolutionBuilderRequestAdvancedSettings());
              ownBuilds.Register(request);
              builder.ExecuteBuildRequest(request);
              await request.Finished;
              if (request.HasErrors.Value) throw new InvalidOperationException("The build failed");
            }
            Status.Value = UnitTestLaunchStatus.Running;
            StageStatus.Value = UnitTestLaunchStageStatus.TestController;
            var ran = Task.WhenAll(runs.Select(async run =>
            {
              await HostController.PrepareForRun(run);
              await HostController.RunAsync(run);
            }));
            await Task.WhenAny(ran, myAborted.Task);
            if (!myAborted.Task.IsCompleted) await ran;
          }
          finally
          {
            Status.Value |= UnitTestLaunchStatus.Completed;
            locks.Dispatcher.BeginInvoke("UnitTestLaunch.Completed", () =>
            {
              if (Session.Launch.Value == this) Session.Launch.Value = null;
            });
            myLifetime.Terminate();
          }
        });
        // the session shows the launch once it has its completion
        Session.Launch.Value = this;
      }
    }
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Launch.Stages
{
  /// <summary>The build step of a launch, and what it leaves the launch.</summary>
  public static class BuildStage
  {
    /// <summary>The projects the launch's build built.</summary>
    public static readonly Key<ISet<IProject>> BuiltProjects = new Key<ISet<IProject>>("BuildStage.BuiltProjects");
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Launch.Stages.BuildPipelineStage.DistributeElementsIntoRunsStage
{
  /// <summary>Puts the tests of a launch into runs: one for each project and framework. A launch component: a host
  /// provider's subclass of it serves in its place.</summary>
  public class UnitTestRunBuilder
  {
    private readonly IUnitTestLaunch myLaunch;
    private readonly Dictionary<(IProject, TargetFrameworkId), IUnitTestRun> myRuns = new Dictionary<(IProject, TargetFrameworkId), IUnitTestRun>();

    public UnitTestRunBuilder(IUnitTestLaunch launch, IUnitTestingSettings settings) { myLaunch = launch; }

    public virtual IEnumerable<IUnitTestRun> Runs => myRuns.Values;

    public virtual IUnitTestRun GetOrCreateRun(IUnitTestElement element, ITaskRunnerHostController runController, IUnitTestRunStrategy runStrategy,
      IRuntimeEnvironment environment)
    {
      var key = (element.Id.Project, element.Id.TargetFrameworkId);
      if (!myRuns.TryGetValue(key, out var run))
        myRuns[key] = run = new UnitTestRun(new UnitTestRunProperties(element.Id.Provider, runStrategy, element.Id.TargetFrameworkId, environment)
          .EnsureLifetime(myLaunch), myLaunch, runController);
      return run;
    }
  }

  /// <summary>What the tests of a run share: their provider, how they run, their framework and runtime.</summary>
  public sealed class UnitTestRunProperties
  {
    public UnitTestRunProperties(IUnitTestProvider provider, IUnitTestRunStrategy runStrategy, TargetFrameworkId targetFrameworkId, IRuntimeEnvironment environment)
    {
      Provider = provider;
      RunStrategy = runStrategy;
      TargetFrameworkId = targetFrameworkId;
      RuntimeEnvironment = environment;
    }

    public IUnitTestProvider Provider { get; }
    public IUnitTestRunStrategy RunStrategy { get; }
    public TargetFrameworkId TargetFrameworkId { get; }
    public IRuntimeEnvironment RuntimeEnvironment { get; }

    /// <summary>The properties of a run that lives as long as the launch (every run here).</summary>
    public UnitTestRunProperties EnsureLifetime(IUnitTestLaunch launch) => this;
  }

  /// <summary>The tests of a run, and what the host keeps for it.</summary>
  public sealed class UnitTestRun : IUnitTestRun
  {
    private readonly Dictionary<object, object> myData = new Dictionary<object, object>();
    private readonly List<IUnitTestElement> myElements = new List<IUnitTestElement>();
    private readonly UnitTestRunProperties myProperties;

    public UnitTestRun(UnitTestRunProperties properties, IUnitTestLaunch launch, ITaskRunnerHostController hostController)
    {
      myProperties = properties;
      Launch = launch;
    }

    public string Id { get; } = Guid.NewGuid().ToString("N");
    public IUnitTestLaunch Launch { get; }
    public IProject Project => ((IRuntimeEnvironmentWithProject) myProperties.RuntimeEnvironment).Project;
    public TargetFrameworkId TargetFrameworkId => myProperties.TargetFrameworkId;
    public IReadOnlyList<IUnitTestElement> Elements => myElements;
    public IUnitTestRunStrategy RunStrategy => myProperties.RunStrategy;
    public IRuntimeEnvironment RuntimeEnvironment => myProperties.RuntimeEnvironment;

    internal void Add(IUnitTestElement element) => myElements.Add(element);

    public void PutData<T>(Key<T> key, T value)
    {
      lock (myData) myData[key] = value;
    }

    public T GetData<T>(Key<T> key)
    {
      lock (myData) return myData.TryGetValue(key, out var value) ? (T) value : default;
    }
  }
}
