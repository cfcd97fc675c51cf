using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.ProjectModel;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  /// <summary>
  /// Event arguments passed to <see cref="ISolutionCoverageEvents.AssembliesSynchronized"/> to let event receivers know
  /// something has happened.
  /// </summary>
  /// <param name="snapshotUpdated"><see langword="true"/> if the snapshot data has been updated, rather than appended.</param>
  /// <param name="projects">if <see langword="null"/>, invalidate everything, otherwise invalidate only given projects.</param>
  public class AssembliesSynchronizedEventArgs(
    bool snapshotUpdated,
    [CanBeNull] IReadOnlySet<IProject> projects)
  {
    public bool SnapshotUpdated { get; } = snapshotUpdated;

    /// <summary>
    /// Gets list of projects whose coverage was changed or <see langword="null"/> if one can't provide the exact projects.
    /// </summary>
    [CanBeNull]
    public IReadOnlySet<IProject> Projects { get; } = projects;
  }
}
