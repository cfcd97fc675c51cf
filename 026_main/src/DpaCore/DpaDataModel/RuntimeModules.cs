/*
 * Describes one loaded module by native id, file path and MVID, and builds its Module wrapper and
 * PDB lookup when it is constructed. A static helper reads the MVID from the file's metadata and
 * returns false with an empty Guid when the file is relative, missing or unreadable.
 */
using System;
using System.Collections.Generic;
using DPA.Plugin.Implementation.Inspector;
using DPA.Plugin.Model;
using JetBrains.Annotations;
using JetBrains.Metadata.Access.ILReader;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Metadata
{
  public class RuntimeModule
  {
    [NotNull] public readonly List<RuntimeMethod> Methods = new List<RuntimeMethod>();

    public RuntimeModule(ulong nativeId, [NotNull] FileSystemPath path, FileSystemPath managedPdbBuildPath, Guid mvid)
    {
      Path = path;
      Mvid = mvid;
      Module = new Module(Path.Name);
      NativeId = nativeId;
      ModulePdb = new ModulePdb(Path, managedPdbBuildPath);
    }


    public FileSystemPath Path { get; }
    public IModulePdb ModulePdb { get; }
    public Guid Mvid { get; }

    [NotNull] public Module Module { get; set; }

    /// <summary>
    /// An empty Guid, which TryGetMvid hands back on every failure, marks a module whose IL cannot
    /// be read.
    /// </summary>
    public bool IsIlAvailable => Mvid != Guid.Empty;

    public ulong NativeId { get; }

    public static bool TryGetMvid([NotNull] FileSystemPath path, out Guid mvid)
    {
      if (path.IsAbsolute && path.ExistsFile)
      {
        try
        {
          var metadataAccess =
            ILReaderMetadataProvider.Instance.GetFromFile(path, (Func<bool>) null);
          mvid = metadataAccess.Mvid;
          ILReaderMetadataProvider.Instance.DisposeMetadataAccess(metadataAccess);
          return true;
        }
        catch (Exception e)
        {
          // Read errors are logged as warnings and fall through to the empty-Guid result instead
          // of propagating.
          ourLogger.Warn(e, comment: $"can't read mvid for {path}");
        }
      }

      mvid = Guid.Empty;
      return false;
    }

    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(StackframeResolver));
  }
}
