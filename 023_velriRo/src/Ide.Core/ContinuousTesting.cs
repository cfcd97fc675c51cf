using JetBrains.ProjectModel.Features.SolutionBuilders;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  /// <summary>What starts continuous testing: a build, or saving a file.</summary>
  public enum ContinuousTestingTriggerMode { OnBuild, Save, WithBuild = OnBuild }

  /// <summary>What continuous testing builds before it runs tests.</summary>
  public enum ContinuousTestingBuildMode
  {
    TestProjects, TestProjectsAndProjectsWithCoverage, WholeSolution,
    OnlyContinuousTestingSessionProjects = TestProjects, IncludeCoverageRelatedProjects = TestProjectsAndProjectsWithCoverage
  }

  /// <summary>The builds continuous testing started itself, which are no trigger for it.</summary>
  public interface IContinuousTestingOwnBuildsRegistry
  {
    void RegisterBuild(SolutionBuilderRequest solutionBuilderRequest);
    bool IsOwnBuild(SolutionBuilderRequest solutionBuilderRequest);
  }

  /// <summary>Holds the triggers off while suspended (as many resumes as suspends).</summary>
  public interface IContinuousTestingTriggerSuspender
  {
    void Suspend();
    void Resume();
    bool IsSuspended();
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.HostProvider
{
  public interface ICoverageHostControllerDebugModeOptions
  {
    /// <summary>Whether the data of a coverage run is kept after it, to look into.</summary>
    bool KeepIntermediateData { get; }
  }
}
