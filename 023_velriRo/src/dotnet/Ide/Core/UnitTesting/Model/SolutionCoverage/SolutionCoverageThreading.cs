/*
 * Supplies the task scheduler that solution coverage uses for cumulative snapshot work. It creates
 * one SingleThreadExecutor, bound to the solution lifetime, on first access.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageThreading : ISolutionCoverageThreading
  {
    [NotNull] private readonly Lazy<TaskScheduler> myCumulativeSnapshotTasksScheduler;

    public SolutionCoverageThreading(Lifetime lifetime, IThreading threading)
    {
      // Lazy's default thread-safe mode builds only one executor even under concurrent first
      // reads, and every caller then shares it.
      myCumulativeSnapshotTasksScheduler = new Lazy<TaskScheduler>(() => new SingleThreadExecutor(lifetime, threading.Tasks, "CumulativeCoverageSnapshotTasksScheduler"));
    }

    public TaskScheduler CumulativeSnapshotTasksScheduler => myCumulativeSnapshotTasksScheduler.Value;
  }
}
