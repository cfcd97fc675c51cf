/*
 * Finds the PDB for an assembly. It tries the sibling file with a .pdb extension first, then each
 * PDB path recorded in the assembly's debug directory entries. A candidate is accepted only if it
 * exists and its signature matches the assembly. The result is FileSystemPath.Empty when none
 * qualifies.
 */
using JetBrains.Annotations;
using JetBrains.Diagnostics;
using JetBrains.Metadata.Debug.Pdb;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace Debugger.Common.Utils
{
  public static class PdbUtil
  {
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(PdbUtil));

    [NotNull]
    public static FileSystemPath ResolvePdb([NotNull] this FileSystemPath assemblyPath)
    {
      var pdbPath = assemblyPath.ChangeExtension("pdb");

      if (PdbExistsAndValid(assemblyPath, pdbPath))
        return pdbPath;
      
      // Reading the debug directory can throw, and this method does not catch that.
      foreach (var debugInfo in assemblyPath.GetDebugInfosThrow())
      {
        if (debugInfo.PdbFile == null)
          continue;

        pdbPath = FileSystemPath.TryParse(debugInfo.PdbFile);
        if (pdbPath.IsEmpty)
          continue;

        // Skips paths recorded in another OS's format.
        if (!pdbPath.IsValidOnCurrentOS)
          continue;

        // Relative paths are resolved against the assembly's folder, while drive-root-relative
        // paths are left as they are.
        if (!pdbPath.IsAbsolute && !pdbPath.IsRelativeToDriveRoot())
          pdbPath = pdbPath.MakeAbsoluteBasedOn(assemblyPath.Directory);

        if (PdbExistsAndValid(assemblyPath, pdbPath))
          return pdbPath;
      }

      return FileSystemPath.Empty;
    }

    private static bool PdbExistsAndValid(FileSystemPath assemblyPath, FileSystemPath pdbPath)
    {
      if (!pdbPath.IsValidAndExistFile())
      {
        ourLogger.Trace()?.Log($"{pdbPath} doesn't exist");
        return false;
      }

      if (!assemblyPath.VerifySignature(pdbPath))
      {
        ourLogger.Trace()?.Log($"{pdbPath} exists, but has a different signature");
        return false;
      }

      return true;
    }
  }
}
