/*
 * A build step pulls the native DiaSymReader DLLs out of the referenced NuGet package and yields
 * them as flat files for the DebuggerLibs subplatform. It produces nothing when not running on
 * Windows or when that subplatform is absent from the sources. It logs an error and stops when the
 * package or its native libraries are missing. Being an iterator, each check runs only when the
 * build starts enumerating.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.BuildScript.Compile;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Util;
using JetBrains.Util.Storage;
using JetBrains.Util.Storage.Packages;

namespace Debugger.Common.BuildScript;

public class NativeSymbolReadersPacker
{
  [JetBrains.Build.BuildStep]
  public static IEnumerable<SubplatformFileForPackaging> GetNativeSymReaderLibs(ILogger logger, AllAssembliesOnSources allAssembliesOnSources, 
    IEnumerable<JetBrains.Application.BuildScript.RetrievedPackageReferenceArtifact> packageReferences)
  {
    if (!PlatformUtil.IsRunningUnderWindows)
      yield break;

    var subplatformName = new SubplatformName((RelativePath)@"ReSharperAutomationTools\External\DebuggerLibs");
    if (!allAssembliesOnSources.Has(subplatformName))
      yield break;

    // Matches the package by exact ID; if several artifacts match, the first one is used.
    var symReaderArtifact = packageReferences.FirstOrDefault(artifact => artifact.Package.Manifest.GetPackageIdentity().Id == "Microsoft.DiaSymReader.Native");
    if (symReaderArtifact == null)
    {
      logger.Error("Microsoft.DiaSymReader.Native package not found among referenced packages");
      yield break;
    }

    // Keeps only package entries whose part path starts with runtimes\win\native and turns each
    // into a file item.
    var nativeSymReaderLibs = NugetPackageIntrospection.EnumNugetEntriesDirectory(symReaderArtifact.Package.File, NugetPackageIntrospection.FilterFlags.None, NugetTargetFramework.DontFilter, null,
      list => list
        .Where(entry => entry.Paths.PartPath.StartsWith(RelativePath.TryParse(@"runtimes\win\native")))
        .Select(entry => entry.CreatePartPathFileItem()).ToList());
    
    if (nativeSymReaderLibs.IsEmpty())
    {
      logger.Error("No native Microsoft.DiaSymReader.Native libs were found in nuget package");
      yield break;
    }
    
    foreach (ImmutableFileItem libFileItem in nativeSymReaderLibs)
    {
      // Re-roots each file to its bare file name, so the package's folder structure is dropped and
      // files land flat in the subplatform. Two entries with the same name would therefore map to
      // the same path.
      yield return new SubplatformFileForPackaging(
        subplatformName,
        libFileItem.WithRelativePath(RelativePath.Parse(libFileItem.RelativePath.Name)),
        PackageFileRole.None);
    }
  }
}
