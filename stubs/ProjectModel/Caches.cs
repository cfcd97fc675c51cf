// Stand-in for the platform's solution caches (JetBrains.ProjectModel.Caches): the folder of a solution's caches, kept,
// as the IDE does when asked to, in the solution's folder.
using JetBrains.Util;

namespace JetBrains.ProjectModel.Caches
{
  public interface ISolutionCaches
  {
    FileSystemPath GetCacheFolder();
  }

  [SolutionComponent]
  public class SolutionCaches : ISolutionCaches
  {
    private readonly ISolution mySolution;

    public SolutionCaches(ISolution solution) { mySolution = solution; }

    public FileSystemPath GetCacheFolder() => mySolution.SolutionDirectory / "_ReSharper.Caches";
  }
}
