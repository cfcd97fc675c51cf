/*
 * Builds PDB-backed symbol readers from an assembly path, a PDB path or raw PDB bytes. Each
 * returns SymbolsData pairing the reader with the symbol bytes and their type. Each entry point
 * first returns null unless PDB-only or any symbols are requested. It then reads debug data and
 * detects the PDB flavour before constructing ManagedPdbSymbolReader with the lifetime passed to
 * that call. Exceptions never reach the caller: they are logged and turned into null.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Debug;
using JetBrains.Metadata.Debug.Pdb;
using JetBrains.Metadata.Utils.PE.Directories;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Debugger.Common.PathResolution;
using Debugger.Common.SymReaders;
using Debugger.Common.Utils;

namespace Debugger.Common.ManagedSymbols.PdbSymbols;

public class ManagedPdbSymbolReaderFactory : IManagedSymbolReaderFactory
{
  private readonly ILogger myLogger = Logger.GetLogger<ManagedPdbSymbolReaderFactory>();
  private readonly Lifetime myLifetime;

  public ManagedPdbSymbolReaderFactory(Lifetime lifetime)
  {
    myLifetime = lifetime;
  }

  public SymbolsData? CreateManagedSymbolReaderForAssembly(Lifetime lifetime, FileSystemPath assemblyPath, DebugSymbolsKind symbolsKind, IMetadataImportHolder metadataImportHolder,
    IPathResolutionManager pathResolutionManager)
  {
    // Rejects MdbOnly and RuntimeSymbols requests; this factory serves only PDB data.
    if (symbolsKind is not (DebugSymbolsKind.PdbOnly or DebugSymbolsKind.Any))
    {
      return null;
    }

    try
    {
      // Requires a non-empty, absolute path that is valid on this OS and names an existing file
      // before anything is read.
      if (assemblyPath.IsEmpty || !assemblyPath.IsAbsolute || !assemblyPath.IsValidOnCurrentOS || !assemblyPath.ExistsFile)
      {
        return null;
      }

      // A null result becomes the empty path, which fails ExistsFile below and sends control to
      // the embedded portable PDB branch.
      var pdbPath = myLogger.Catch(() => PdbUtil.ResolvePdb(assemblyPath)) ?? FileSystemPath.Empty;

      DebugData? debugData;
      DebugInfoType debugInfoType;
      byte[]? symbolsContent;

      // When a PDB file was found, the debug data, detected type and full bytes all come from that
      // file.
      if (pdbPath.ExistsFile)
      {
        debugData = PdbReader.ReadPdb(pdbPath)?.DebugData;
        debugInfoType = PdbUtils.GetPdbType(pdbPath);
        symbolsContent = pdbPath.ReadAllBytes();
      }
      else
      {
        // Otherwise the assembly itself is read as a portable PDB. symbolsContent may stay null
        // when no embedded PDB can be decompressed, while a reader can still be returned.
        debugData = PdbReader.ReadPdb(assemblyPath, DebugInfoType.PortablePdb);
        debugInfoType = DebugInfoType.PortablePdb;
        symbolsContent = PdbUtils.TryGetDecompressedEmbeddedPortablePdb(assemblyPath);
      }

      // No reader is built when the read yields no debug data, and the method then returns null.
      var symbolReader = debugData != null ? new ManagedPdbSymbolReader(debugData, DebugDataOrigin.None, debugInfoType, pathResolutionManager, myLogger, lifetime, metadataImportHolder) : null;

      myLogger.Verbose(symbolReader != null ? $"The reader is successfully created for {assemblyPath}" : $"Could not create reader for {assemblyPath}");

      return symbolReader != null ? new SymbolsData(symbolReader, symbolsContent, debugInfoType.ToSymbolsType()) : null;
    }
    catch (Exception ex)
    {
      // Only the exception message is logged, at warning level; the stream overload logs the whole
      // exception as an error.
      myLogger.Warn(ex.Message);
      return null;
    }
  }

  public SymbolsData? CreateManagedSymbolReader(Lifetime lifetime, FileSystemPath pdbFile, DebugSymbolsKind symbolsKind, IMetadataImportHolder metadataImportHolder,
    IPathResolutionManager pathConverter)
  {
    if (symbolsKind is not (DebugSymbolsKind.PdbOnly or DebugSymbolsKind.Any))
    {
      return null;
    }

    try
    {
      // Unlike the assembly overload, a missing file is logged at verbose level before returning
      // null.
      if (!pdbFile.IsValidAndExistFile())
      {
        myLogger.Verbose($"Could not create reader for {pdbFile}. File doesn't exist");
        return null;
      }

      var debugData = PdbReader.ReadPdb(pdbFile)?.DebugData;
      var debugInfoType = PdbUtils.GetPdbType(pdbFile);

      var symbolReader = debugData != null ? new ManagedPdbSymbolReader(debugData, DebugDataOrigin.None, debugInfoType, pathConverter, myLogger, lifetime, metadataImportHolder) : null;

      myLogger.Verbose(symbolReader != null ? $"The reader is successfully created for {pdbFile}" : $"Could not create reader for {pdbFile}");

      // The PDB file is read again in full to supply the returned bytes, after the reader is
      // built.
      return symbolReader != null ? new SymbolsData(symbolReader, pdbFile.ReadAllBytes(), debugInfoType.ToSymbolsType()) : null;
    }
    catch (Exception ex)
    {
      myLogger.Warn(ex.Message);
      return null;
    }
  }

  public SymbolsData? CreateManagedSymbolReader(Lifetime lifetime, byte[] symbolsArray, DebugSymbolsKind symbolsKind,
    IMetadataImportHolder metadataImportHolder, IPathResolutionManager pathConverter)
  {
    if (symbolsKind is not (DebugSymbolsKind.PdbOnly or DebugSymbolsKind.Any))
    {
      return null;
    }

    try
    {
      // The stream wraps the caller's array and is disposed when the try block exits, after the
      // reader is built.
      using var pdbStream = new MemoryStream(symbolsArray);
      // Each call supplies a new random GUID string as the second argument.
      var debugData = PdbReader.ReadPdb(pdbStream, Guid.NewGuid().ToString());
      if (debugData == null)
      {
        myLogger.Verbose("Could not create reader for Stream");
        return null;
      }

      // ReadPdb may have moved the position; rewinding lets TryGetPdbType read from the first
      // byte.
      pdbStream.Seek(0, SeekOrigin.Begin);

      // Unlike the path overloads, a PDB type that cannot be detected yields null instead of a
      // reader.
      if (!PdbUtils.TryGetPdbType(pdbStream, out var debugInfoType))
      {
        myLogger.Error("Failed to get pdb type");
        return null;
      }
      
      var symbolReader = new ManagedPdbSymbolReader(debugData, DebugDataOrigin.None, debugInfoType, pathConverter, myLogger, lifetime, metadataImportHolder);

      myLogger.Verbose("The reader is successfully created for Stream");

      return new SymbolsData(symbolReader, symbolsArray, debugInfoType.ToSymbolsType());
    }
    catch (Exception ex)
    {
      myLogger.Error(ex, "Failed to ReadPdb from stream");
      return null;
    }
  }
}
