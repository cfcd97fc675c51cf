/*
 * Works out which distinct runtime environments (target platform and platform version) the
 * coverage runner should preload for the open solution. It also signals when that answer may have
 * changed. The constructor waits for the initial unit test exploration. Only then does it fire the
 * signal once and subscribe to the session platform settings, test element creation and removal,
 * and project-level model changes. GetRuntimeEnvironments returns nothing until exploration
 * completes. Otherwise it filters projects whose tests can run preloaded through the "Cover"
 * provider and collects one environment per .NET Framework target, with duplicates removed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Application.changes;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Project;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.ReSharper.UnitTestFramework.Initialization;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Strategy;
using JetBrains.Util;
using JetBrains.Util.Collections;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model
{
  [SolutionComponent]
  internal class SolutionRuntimeEnvironmentsDetector : ISolutionRuntimeEnvironmentsDetector
  {
    private readonly ISolution mySolution;
    private readonly IUnitTestingSettings myUnitTestingSettings;
    private readonly IUnitTestElementRepository myUnitTestElementRepository;
    private readonly IInitialExplorationTask myInitialExplorationTask;
    private readonly ILogger myLogger;
    private readonly IHostProvider myCoverageHostProvider;

    public SolutionRuntimeEnvironmentsDetector(Lifetime lifetime, ISolution solution, ChangeManager changeManager,
      IUnitTestingSettings unitTestingSettings, IUnitTestElementManager unitTestElementManager,
      IUnitTestElementRepository unitTestElementRepository, IInitialExplorationTask initialExplorationTask,
      UnitTestHost unitTestHost, IThreading threading, ILogger logger)
    {
      mySolution = solution;
      myUnitTestingSettings = unitTestingSettings;
      myUnitTestElementRepository = unitTestElementRepository;
      myInitialExplorationTask = initialExplorationTask;
      myLogger = logger;
      myCoverageHostProvider = unitTestHost.GetProvider("Cover");

      RuntimeEnvironmentsChanged =
        new SimpleSignal(lifetime, "SolutionRuntimeEnvironmentsDetector.RuntimeEnvironmentsChanged");

      // The subscriptions are set up only after initial exploration, on the guarded main-thread
      // scheduler, so no change notifications are raised before test elements exist.
      myInitialExplorationTask.Task.ContinueWith(
        t =>
        {
          // The lifetime may have ended while exploration ran; in that case no subscriptions are
          // made, because they would outlive the component.
          if (lifetime.IsNotAlive)
          {
            return;
          }

          // This first firing tells listeners that environments can now be computed, since
          // GetRuntimeEnvironments returned an empty set before this point.
          RuntimeEnvironmentsChanged.Fire();

          unitTestingSettings.Session.PlatformVersion.Change.Advise_NoAcknowledgement(lifetime,
            () => RuntimeEnvironmentsChanged.Fire());

          unitTestingSettings.Session.PlatformType.Change.Advise_NoAcknowledgement(lifetime,
            () => RuntimeEnvironmentsChanged.Fire());

          ISignalEx.FlowInto(unitTestElementManager.UnitTestElementsCreated, lifetime, RuntimeEnvironmentsChanged);
          ISignalEx.FlowInto(unitTestElementManager.UnitTestElementsRemoved, lifetime, RuntimeEnvironmentsChanged);

          changeManager.Changed2.Advise(lifetime,
            args =>
            {
              var change = args.ChangeMap.GetChange<ProjectModelChange>(solution);
              // Opening and closing the solution are skipped, so the flood of project additions
              // and removals they produce raises no signal.
              if (change == null || change.IsOpeningSolution || change.IsClosingSolution)
                return;
              var fireSignal = false;
              // The visitor only records a flag, and the signal fires at most once per change
              // batch, however many projects changed. For example, adding three projects in one
              // change still gives a single firing.
              change.VisitDeltasRecursively(c =>
              {
                // Only deltas on projects count; changes to files, folders or other model elements
                // never trigger recomputation.
                if (!(c.ProjectModelElement is IProject))
                  return;
                if (c.IsAdded || c.IsRemoved || c.IsPropertiesChanged || c.IsTargetFrameworkChanged)
                {
                  fireSignal = true;
                }
              });
              if (!fireSignal)
                return;
              RuntimeEnvironmentsChanged.Fire();
            }
          );
        },
        threading.Tasks.GuardedMainThreadScheduler
      );

      RuntimeEnvironmentsChanged.LogFirings(lifetime, logger);
    }

    public IEnumerable<TaskRunnerRuntimeEnvironment> GetRuntimeEnvironments(CancellationToken cancellationToken)
    {
      // The hash set removes duplicates, so several projects that resolve to the same platform and
      // version yield one environment.
      var result = new JetHashSet<TaskRunnerRuntimeEnvironment>();
      // An empty set is returned before exploration completes because test elements are not yet
      // known to the repository.
      if (!myInitialExplorationTask.Task.IsCompleted)
      {
        return result;
      }

      // The platform type is read once, so a single call uses one setting value for every project.
      var platformType = myUnitTestingSettings.Session.PlatformType.Value;

      IEnumerable<IProject> allProjects;
      // The project list is taken under a read lock and then processed outside it. Each later step
      // takes its own short lock and rechecks IsValid, since a project can be removed in between.
      using (ReadLockCookie.Create())
      {
        allProjects = mySolution.GetAllProjects();
      }

      var projectsToBeProcessed = new List<IProject>();

      //Check if Cover test runner can preload every tested projects (target framework ).
      foreach (var project in allProjects)
      {
        cancellationToken.ThrowIfCancellationRequested();

        // The first test element is enough to ask for the run strategy. Projects without test
        // elements are skipped, so only test projects contribute environments.
        var unitTestElement = myUnitTestElementRepository.GetBy(project).FirstOrDefault();
        if (unitTestElement != null)
        {
          using (ReadLockCookie.Create())
          {
            if (!project.IsValid())
            {
              continue;
            }

            var runStrategy = unitTestElement.GetRunStrategy(myCoverageHostProvider);
            // A project is kept only if its run strategy for the "Cover" provider runs out of
            // process and supports preloading; any other strategy excludes the project.
            if (!(runStrategy is IOutOfProcessUnitTestRunStrategy outOfProcessUnitTestRunStrategy &&
                  outOfProcessUnitTestRunStrategy.SupportsPreloading()))
            {
              continue;
            }
          }

          projectsToBeProcessed.Add(project);
        }
      }

      if (projectsToBeProcessed.Count == 0)
      {
        return result;
      }


      var targetPlatformCalculator = new SimpleTargetPlatformCalculator();
      foreach (var project in projectsToBeProcessed)
      {
        cancellationToken.ThrowIfCancellationRequested();

        var frameworkIds = new List<TargetFrameworkId>();
        using (ReadLockCookie.Create())
        {
          if (!project.IsValid())
          {
            continue;
          }

          // Only .NET Framework target framework ids are kept, so a project that targets only
          // other frameworks adds no environments.
          frameworkIds.AddRange(project.TargetFrameworkIds.Where(id => id.IsNetFramework));
        }

        foreach (var targetFrameworkId in frameworkIds)
        {
          cancellationToken.ThrowIfCancellationRequested();

          // The version and platform are computed per framework id, so a project with two .NET
          // Framework targets can add two environments.
          var platformVersion = PlatformVersionCalculator.GetPlatformVersion(myUnitTestingSettings, project,
            targetFrameworkId);

          var targetPlatform = TargetPlatformCalculator.GetTargetPlatform(platformType, project, targetFrameworkId,
            targetPlatformCalculator);

          result.Add(new TaskRunnerRuntimeEnvironment(targetPlatform, platformVersion));
        }
      }

      // The environment list is built for the log only when verbose logging is on, so the string
      // work is skipped otherwise.
      if (myLogger.IsVerboseEnabled())
      {
        myLogger.Verbose("Runners will be used: {0}",
          result.Select(
              (re =>
                $"TargetFrameworkId={re.TargetFrameworkId} TargetPlatform={re.TargetPlatform}"))
            .AggregateString("; "));
      }

      return result;
    }

    public ISimpleSignal RuntimeEnvironmentsChanged { get; }

    /// <summary>
    /// Derives the target platform from the project's build output file for the given framework.
    /// </summary>
    private class SimpleTargetPlatformCalculator : ITargetPlatformCalculator
    {
      public TargetPlatform GetTargetPlatform(IProject project, TargetFrameworkId targetFrameworkId)
      {
        FileSystemPath outputFilePath;
        using (ReadLockCookie.Create())
        {
          // An invalid project gets FileSystemPath.Empty, and the empty path is still passed to
          // GetTargetPlatform.
          outputFilePath = project.IsValid() ? project.GetOutputFilePath(targetFrameworkId) : FileSystemPath.Empty;
        }

        return outputFilePath.GetTargetPlatform();
      }
    }
  }
}
