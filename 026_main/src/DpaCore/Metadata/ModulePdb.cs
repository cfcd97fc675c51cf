/*
 * Loads a module's PDB into two dictionaries: sequence points keyed by method token and source
 * documents keyed by index. Both maps are empty when no PDB can be found or read. The constructor
 * resolves the PDB path in steps: the recorded build path, then the same file name next to the
 * module, then a lookup made from the module file itself.
 */
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.Model;
using JetBrains.Annotations;
using JetBrains.Common.Util.Metadata.PdbReader;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Debug;
using JetBrains.Metadata.Debug.Pdb;
using JetBrains.Util;
using SequencePoint = JetBrains.Metadata.Debug.SequencePoint;

namespace DPA.Plugin.Metadata
{
  public class ModulePdb : IModulePdb
  {
    [CanBeNull] private readonly Dictionary<MetadataToken, SequencePoint[]> myMethodsMap;
    [CanBeNull] private readonly Dictionary<int, Document> myDocumentsMap;

    public ModulePdb(FileSystemPath moduleIlPath, FileSystemPath managedPdbBuildPath)
    {
      if (!managedPdbBuildPath.IsAbsolute || !managedPdbBuildPath.ExistsFile)
      {
        // A build path that is relative or missing here is retried by file name in the module's
        // directory, e.g. obj\A.pdb for C:\app\A.dll becomes C:\app\A.pdb.
        if (!managedPdbBuildPath.IsEmpty) // try manipulate the path
          managedPdbBuildPath = moduleIlPath.Directory / managedPdbBuildPath.Name;
        if (!managedPdbBuildPath.IsAbsolute || !managedPdbBuildPath.ExistsFile)
          managedPdbBuildPath = moduleIlPath.IsAbsolute
            ? PdbHelper.TryGetPdbFilePath(moduleIlPath)
            : FileSystemPath.Empty;
      }

      if (!managedPdbBuildPath.IsEmpty)
      {
        var debugData = PdbReader.ReadPdb(managedPdbBuildPath, PdbParseLevel.Methods)?.DebugData;
        if (debugData != null)
        {
          myMethodsMap = debugData.Methods.ToDictionary(f => f.Token, f => f.SequencePoints.ToArray());
          myDocumentsMap = debugData.Documents.ToDictionary(f => f.Index, f => new Document(f.URL, f.ChecksumAlgorithmId, f.Checksum));
          return;
        }
      }

      // With empty maps, GetSequencePoints still works and returns an empty array for every token.
      myMethodsMap = new Dictionary<MetadataToken, SequencePoint[]>();
      myDocumentsMap = new Dictionary<int, Document>();
    }

    [NotNull]
    public Document GetDebugDocument(int index)
    {
      // The indexer throws KeyNotFoundException for an index not in the PDB, and so for any index
      // when no PDB was loaded.
      return myDocumentsMap[index];
    }

    [NotNull]
    public SequencePoint[] GetSequencePoints(MetadataToken methodToken)
    {
      if (myMethodsMap.TryGetValue(methodToken, out var sequencePoints))
        return sequencePoints;

      return new SequencePoint[0];
    }
  }
}
