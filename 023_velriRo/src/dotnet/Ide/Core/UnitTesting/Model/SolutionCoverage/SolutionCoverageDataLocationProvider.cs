/*
 * Computes, once and on first request, the per-user folder that holds coverage data for the
 * current solution, and tells the file system tracker to ignore changes inside it for the
 * component's lifetime. The folder name joins the solution name with a hash of the solution file
 * path, plus a two-digit suffix taken from the solution cache folder when that folder has one.
 */
using JetBrains.Application;
using JetBrains.Application.BuildScript;
using JetBrains.Application.FileSystemTracker;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.Util;
using JetBrains.Util.Extension;
using System;
using System.Text.RegularExpressions;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageDataLocationProvider : ISolutionCoverageDataLocationProvider
  {
    public SolutionCoverageDataLocationProvider(
      Lifetime lifetime,
      ISolution solution,
      ISolutionCaches solutionCaches,
      IApplicationHost applicationHost,
      IFileSystemTracker fileSystemTracker)
    {
      myDirectory = new Lazy<FileSystemPath>(
        () =>
        {
          var id = $"_{solution.Name}.{solution.SolutionFilePath.FullPath.GetPlatformIndependentHashCode()}";
          var match = myIndexedSolutionCacheFolderRegex.Matches(solutionCaches.GetCacheFolder().FullPath);
          // A cache folder ending in ".03" appends ".03" to the id; a ".00" ending, or no such
          // ending, leaves the id unchanged.
          if (match.Count > 0 && !string.Equals(match[0].Value, ".00"))
          {
            id += match[0].Value;
          }
          var directory = applicationHost.GetHostFolder(HostFolderLifetime.PerUser, ApplicationHostDetails.PerHost) / "CoverageData" / id;
          fileSystemTracker.IgnoreChangesInFolder(lifetime, directory);
          return directory;
        });
    }

    private readonly Lazy<FileSystemPath> myDirectory;
    private readonly Regex myIndexedSolutionCacheFolderRegex = new Regex(@"\.\d{2}$");

    public FileSystemPath GetDirectory()
    {
      return myDirectory.Value;
    }
  }
}
