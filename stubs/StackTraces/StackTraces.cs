// Stand-in for the IDE's stack trace feature: the path of a source file named in a stack trace (or a PDB), resolved to
// a file of the solution's projects by its name, the one whose path shares the most trailing folders with it.
using System;
using System.Linq;
using JetBrains.ProjectModel;

namespace JetBrains.IDE.StackTrace
{
  [SolutionComponent]
  public class StackTracePathResolverCache
  {
    public StackTracePathResolverCache(ISolution solution) { Solution = solution; }

    public ISolution Solution { get; }
  }
}

namespace JetBrains.ReSharper.Feature.Services.StackTraces.StackTrace
{
  public static class StackTracePathResolver
  {
    public static IProjectFile TryResolveProjectFile(JetBrains.IDE.StackTrace.StackTracePathResolverCache cache, string path, string fileName)
    {
      var parts = Enumerable.Reverse(path.Split('/', '\\')).ToArray();
      return cache.Solution.GetAllProjects().SelectMany(project => project.GetAllProjectFiles())
        .Where(file => string.Equals(file.Location.Name, fileName, StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(file => parts.Zip(Enumerable.Reverse(file.Location.FullPath.Split('/', '\\')), string.Equals).TakeWhile(same => same).Count())
        .FirstOrDefault();
    }
  }
}
