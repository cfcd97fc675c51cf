using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace Debugger.Common.OutputAssemblies {
  public readonly struct DebuggerOutputAssemblyInfo {
    [NotNull]
    public AssemblyNameInfo AssemblyNameInfo { get; }
    [NotNull]
    public FileSystemPath ProjectDirectory { get; }
    [NotNull]
    public FileSystemPath ProjectLocation { get; }
    [NotNull]
    public FileSystemPath AssemblyLocation { get; }
    public PathMap PathMap { get; }

    public DebuggerOutputAssemblyInfo([NotNull] AssemblyNameInfo assemblyNameInfo,
                         [NotNull] string projectLocation,
                         [NotNull] string assemblyLocation,
                         in PathMap pathMap) :
      this(assemblyNameInfo,
           FileSystemPath.Parse(projectLocation),
           FileSystemPath.Parse(assemblyLocation),
           pathMap) {
    }

    public DebuggerOutputAssemblyInfo([NotNull] AssemblyNameInfo assemblyNameInfo,
                         [NotNull] FileSystemPath projectLocation,
                         [NotNull] FileSystemPath assemblyLocation,
                         in PathMap pathMap) {
      AssemblyNameInfo = assemblyNameInfo;
      ProjectLocation = projectLocation;
      ProjectDirectory = projectLocation.Parent;
      AssemblyLocation = assemblyLocation;
      PathMap = pathMap;
    }

    public override string ToString() {
      return $"{nameof(AssemblyNameInfo)}: {AssemblyNameInfo}, {nameof(ProjectLocation)}: {ProjectLocation}, {nameof(AssemblyLocation)}: {AssemblyLocation}, {nameof(PathMap)}: {PathMap}";
    }
  }
}
