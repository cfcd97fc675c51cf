/*
 * Copies fresh build outputs into the output folders of test projects that were not rebuilt
 * themselves. The test projects then hold the just-built referenced assemblies.
 * UpdateTestProjectOutputs starts the copy once, as a main-guarded task tied to the lifetime, and
 * caches that task under a lock. UpdateTestProjectOutputsInternal walks each eligible test
 * project, each of its target frameworks and each built project it references, and copies the
 * matching output directory across.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build.OnBuild
{
  internal class OutputUpdater : IOutputUpdater
  {
    [NotNull] private readonly object mySyncObject = new object();
    private readonly Lifetime myLifetime;
    [NotNull] private readonly IUnitTestSession[] myUnitTestSessions;
    [NotNull] private readonly SolutionDocumentChangesService myDocumentChangesService;
    [NotNull] private readonly IShellLocks myShellLocks;
    [NotNull] private readonly ILogger myLogger;

    /// <summary>
    /// Set by the first UpdateTestProjectOutputs call and never cleared, so one instance performs
    /// the copy at most once.
    /// </summary>
    [CanBeNull] private Task myUpdateTestProjectOutputsTask;

    public OutputUpdater(
      Lifetime lifetime, [NotNull] IUnitTestSession[] unitTestSessions,
      [NotNull] SolutionDocumentChangesService documentChangesService, [NotNull] IShellLocks shellLocks,
      [NotNull] ILogger logger)
    {
      myLifetime = lifetime;
      myUnitTestSessions = unitTestSessions;
      myDocumentChangesService = documentChangesService;
      myShellLocks = shellLocks;
      myLogger = logger;
    }

    public Task UpdateTestProjectOutputs(ISet<IProject> builtProjects)
    {
      lock (mySyncObject)
      {
        // Later calls get the cached task, even when they pass a different builtProjects set. The
        // lock keeps two concurrent first calls from starting two tasks.
        return myUpdateTestProjectOutputsTask ?? (myUpdateTestProjectOutputsTask =
                 myShellLocks.Tasks.StartNew(myLifetime, Scheduling.MainGuard, () =>
                 {
                   UpdateTestProjectOutputsInternal(builtProjects);
                 }));
      }
    }

    private void UpdateTestProjectOutputsInternal(ISet<IProject> builtProjects)
    {
      // Test projects that are in builtProjects already have fresh output and are skipped.
      // Projects that the document changes service reports as changing are also skipped.
      IEnumerable<IProject> testProjects = myUnitTestSessions.GetTestProjects(myShellLocks)
        .Where(c => !builtProjects.Contains(c) && !myDocumentChangesService.HasChanging(c));

      foreach (IProject testProject in testProjects)
      {
        foreach (var targetFrameworkId in testProject.TargetFrameworkIds)
        {
          ICollection<IProject> referencedProjects;
          // Reference lookup reads the project model, so it runs under the read lock; the copying
          // below runs outside it.
          using (myShellLocks.UsingReadLock())
            referencedProjects = testProject.GetReferencedProjects(targetFrameworkId);

          foreach (IProject referencedProject in referencedProjects)
          {
            if (!builtProjects.Contains(referencedProject))
              continue;

            // Maps this test framework onto one of the referenced project's frameworks. A null
            // result means none is compatible; it is logged and that reference is skipped.
            var referenceTfId =
              targetFrameworkId.SelectTargetFrameworkIdToReference(referencedProject.TargetFrameworkIds);

            if (referenceTfId == null)
            {
              myLogger.Error(
                $"Cannot find suitable TargetFramework for test project: {testProject.Name} " +
                $"from built project: {referencedProject.Name}");
              continue;
            }

            FileSystemPath from = referencedProject.GetOutputDirectory(referenceTfId);
            FileSystemPath to = testProject.GetOutputDirectory(targetFrameworkId);

            // Equal paths mean the two projects share an output folder, and a directory is not
            // copied onto itself.
            if (from != to)
              from.CopyDirectory(to, true);
          }
        }
      }
    }
  }
}
