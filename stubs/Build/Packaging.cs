// Stand-in for the JetBrains build system's licensing and NuGet packaging records: third-party license entries, files
// packed into a subplatform, and the entries of a referenced .nupkg read with System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Util;
using JetBrains.Util.Storage;

namespace JetBrains.Util
{
  public sealed class JetSemanticVersion
  {
    private JetSemanticVersion(Version version) { Version = version; }
    public Version Version { get; }
    public static JetSemanticVersion Parse(string version) => new JetSemanticVersion(Version.Parse(version));
    public override string ToString() => Version.ToString();
  }
}

namespace JetBrains.Util.Storage
{
  /// <summary>A file's content under a relative path.</summary>
  public sealed class ImmutableFileItem
  {
    public ImmutableFileItem(RelativePath relativePath, byte[] content) { RelativePath = relativePath; Content = content; }
    public RelativePath RelativePath { get; }
    public byte[] Content { get; }
    public ImmutableFileItem WithRelativePath(RelativePath relativePath) => new ImmutableFileItem(relativePath, Content);
    public static ImmutableFileItem CreateFromDisk(FileSystemPath path) => new ImmutableFileItem((RelativePath) path.Name, File.ReadAllBytes(path.FullPath));
  }
}

namespace JetBrains.Util.Storage.Packages
{
  public enum NugetTargetFramework { DontFilter }

  public sealed class NugetEntryPaths
  {
    internal NugetEntryPaths(RelativePath partPath) { PartPath = partPath; }
    public RelativePath PartPath { get; }
  }

  public sealed class NugetEntry
  {
    private readonly byte[] myContent;
    internal NugetEntry(RelativePath partPath, byte[] content) { Paths = new NugetEntryPaths(partPath); myContent = content; }
    public NugetEntryPaths Paths { get; }
    public ImmutableFileItem CreatePartPathFileItem() => new ImmutableFileItem(Paths.PartPath, myContent);
  }

  public static class NugetPackageIntrospection
  {
    [Flags]
    public enum FilterFlags { None = 0 }

    /// <summary>Hands the package's file entries to the selector.</summary>
    public static T EnumNugetEntriesDirectory<T>(FileSystemPath package, FilterFlags flags, NugetTargetFramework framework, object filter,
      Func<IList<NugetEntry>, T> selector)
    {
      using (var zip = new ZipArchive(File.OpenRead(package.FullPath), ZipArchiveMode.Read))
        return selector(zip.Entries.Where(entry => entry.Name.Length > 0).Select(entry =>
        {
          using (var stream = entry.Open())
          using (var content = new MemoryStream())
          {
            stream.CopyTo(content);
            return new NugetEntry(RelativePath.Parse(entry.FullName), content.ToArray());
          }
        }).ToList());
    }
  }
}

namespace JetBrains.Application.BuildScript
{
  public sealed class NugetPackageIdentity
  {
    public NugetPackageIdentity(string id) { Id = id; }
    public string Id { get; }
  }

  public sealed class NugetManifest
  {
    private readonly NugetPackageIdentity myIdentity;
    public NugetManifest(string id) { myIdentity = new NugetPackageIdentity(id); }
    public NugetPackageIdentity GetPackageIdentity() => myIdentity;
  }

  public sealed class NugetPackage
  {
    public NugetPackage(NugetManifest manifest, FileSystemPath file) { Manifest = manifest; File = file; }
    public NugetManifest Manifest { get; }
    public FileSystemPath File { get; }
  }

  /// <summary>A package the build restored for a package reference.</summary>
  public sealed class RetrievedPackageReferenceArtifact
  {
    public RetrievedPackageReferenceArtifact(NugetPackage package) { Package = package; }
    public NugetPackage Package { get; }
  }
}

namespace JetBrains.Application.BuildScript.Compile
{
  public enum PackageFileRole { None }

  public sealed class LibraryLicenseEntry
  {
    public LibraryLicenseEntry(string ownerPackage, string libraryName, string projectUrl, JetSemanticVersion version, string licenseUrl,
      string licenseName, string copyright, List<string> authors)
    {
      LibraryName = libraryName;
    }

    public string LibraryName { get; }
  }

  /// <summary>The license of a third-party library that a subplatform ships, with the files it covers.</summary>
  public sealed class SubplatformThirdPartyLicenseInfo
  {
    public SubplatformThirdPartyLicenseInfo(SubplatformName subplatformName, LibraryLicenseEntry entry, params RelativePath[] files)
    {
      SubplatformName = subplatformName;
      Entry = entry;
      Files = files;
    }

    public SubplatformName SubplatformName { get; }
    public LibraryLicenseEntry Entry { get; }
    public RelativePath[] Files { get; }
  }

  /// <summary>A file the build packs into a subplatform's package.</summary>
  public sealed class SubplatformFileForPackaging
  {
    public SubplatformFileForPackaging(SubplatformName subplatformName, ImmutableFileItem file, PackageFileRole role) { }
  }
}
