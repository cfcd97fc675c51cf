/*
 * Chooses and builds a symbol reader for an assembly or a PDB. It prefers the native DiaSymReader
 * wrapped in SymManagedReader and falls back to ManagedPdbSymbolReaderFactory when that cannot be
 * used. Every entry point passes PDB bytes into CreateManagedSymbolReaderInternal, which checks a
 * fallback-only flag, live metadata and the platform before trying the native reader. Once native
 * interop fails to initialize, the flag stays set for this factory instance, and every later
 * request skips the native path. Exceptions in the entry points are routed through the logger's
 * Catch, and a null result means no reader.
 */
using System;
using System.IO;
using Debugger.Common.ManagedSymbols.PdbSymbols;
using Debugger.Common.MetadataAndPdb;
using Debugger.Common.PathResolution;
using Debugger.Common.SymReaders;
using Debugger.Common.Utils;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Debug.Pdb;
using JetBrains.Metadata.Utils.PE.Directories;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace Debugger.Common.ManagedSymbols.UnmangedSymbols;

public class SymManagedReaderFactory : IManagedSymbolReaderFactory
{
  private readonly ILogger myLogger = Logger.GetLogger<SymManagedReaderFactory>();

  private readonly Lifetime myLifetime;
  private readonly ManagedPdbSymbolReaderFactory myFallBackReaderFactory;
  private readonly SymReaderFactory mySymReaderFactory;
  /// <summary>
  /// Set once native interop initialization fails and never cleared; while it is set, every reader
  /// is a fallback reader.
  /// </summary>
  private bool myUseOnlyFallbackReader;

  public SymManagedReaderFactory(Lifetime lifetime)
  {
    myLifetime = lifetime;
    myFallBackReaderFactory = new ManagedPdbSymbolReaderFactory(lifetime);
    mySymReaderFactory = new SymReaderFactory(lifetime);
    myUseOnlyFallbackReader = false;
  }

  public SymbolsData CreateManagedSymbolReaderForAssembly(Lifetime lifetime, FileSystemPath assemblyPath, DebugSymbolsKind symbolsKind,
    IMetadataImportHolder metadataImportHolder, IPathResolutionManager pathResolutionManager)
  {
    // Only Any and PdbOnly requests are served; any other kind gets null.
    if (!(symbolsKind is DebugSymbolsKind.Any or DebugSymbolsKind.PdbOnly))
      return null;
    if (!assemblyPath.IsValidAndExistFile())
      return null;

    {
      var result = myLogger.Catch(() =>
      {
        // An embedded portable PDB inside the assembly is tried first; a PDB file is used only if
        // that yields no reader.
        var bytes = PdbUtils.TryGetDecompressedEmbeddedPortablePdb(assemblyPath);
        if (bytes == null)
        {
          myLogger.Verbose($"Could not get embedded pdb for {assemblyPath}");
          return null;
        }

        return CreateManagedSymbolReaderInternal(lifetime, bytes, symbolsKind, metadataImportHolder, pathResolutionManager);
      });
      if (result != null)
      {
        myLogger.Verbose($"The reader is successfully created for {assemblyPath}. PDB: Embedded");
        return result;
      }
    }
    {
      // A failure or a null from ResolvePdb becomes FileSystemPath.Empty, so the check below
      // always gets a path object.
      var pdbForAssemblyPath = myLogger.Catch(() => assemblyPath.ResolvePdb()) ?? FileSystemPath.Empty;
      if (pdbForAssemblyPath.IsValidAndExistFile())
      {
        myLogger.Trace()?.Log($"Pdb file for assembly: {assemblyPath} exists. {pdbForAssemblyPath}");
        return CreateManagedSymbolReader(lifetime, pdbForAssemblyPath, symbolsKind, metadataImportHolder, pathResolutionManager);
      }
    }
    myLogger.Verbose($"Could not create reader for {assemblyPath}");
    return null;
  }

  public SymbolsData CreateManagedSymbolReader(Lifetime lifetime, FileSystemPath symbolFilePath,
    DebugSymbolsKind symbolsKind, IMetadataImportHolder metadataImportHolder, IPathResolutionManager pathConverter)
  {
    var result = myLogger.Catch(() =>
    {
      if (!(symbolsKind is DebugSymbolsKind.Any or DebugSymbolsKind.PdbOnly))
        return null;
      if (!symbolFilePath.IsValidAndExistFile())
        return null;

      var array = symbolFilePath.ReadAllBytes();
      return CreateManagedSymbolReaderInternal(lifetime, array, symbolsKind, metadataImportHolder, pathConverter);
    });
    myLogger.Verbose(result != null
      ? $"The reader is successfully created for {symbolFilePath}"
      : $"Could not create reader for {symbolFilePath}");
    return result;
  }

  public SymbolsData CreateManagedSymbolReader(Lifetime lifetime, byte[] symbolsArray, DebugSymbolsKind symbolsKind,
    IMetadataImportHolder metadataImportHolder, IPathResolutionManager pathConverter)
  {
    var result = myLogger.Catch(()
      => CreateManagedSymbolReaderInternal(lifetime, symbolsArray, symbolsKind, metadataImportHolder, pathConverter));
    myLogger.Verbose(result != null
      ? "The reader is successfully created for stream"
      : "Could not create reader for stream");
    return result;
  }

  private SymbolsData CreateManagedSymbolReaderInternal(Lifetime lifetime, byte[] symbolsArray,
    DebugSymbolsKind symbolsKind, IMetadataImportHolder metadataImportHolder, IPathResolutionManager pathConverter)
  {
    if (myUseOnlyFallbackReader)
    {
      myLogger.Trace("Force use fallback reader");
      return CreateFallBackReader(lifetime, symbolsArray, symbolsKind, metadataImportHolder, pathConverter);
    }
    // A dead metadata lifetime or a missing metadata import sends the request to the fallback
    // reader, because the native reader is created from that metadata.
    if (!metadataImportHolder.Lifetime.IsAlive || metadataImportHolder.MetadataImport == null)
    {
      myLogger.Warn("Could not create unmanaged sym reader, because metadata is null. Use fall back reader.");
      return CreateFallBackReader(lifetime, symbolsArray, symbolsKind, metadataImportHolder, pathConverter);
    }
    // The bytes are only checked here for their PDB kind. On a platform other than Windows, a
    // Windows PDB goes to the fallback reader, while a portable PDB continues to the native path.
    using (var stream1 = new MemoryStream(symbolsArray))
    {
      if (!PlatformUtil.IsRunningUnderWindows && PdbUtils.TryGetPdbType(stream1, out var type) && type == DebugInfoType.DebugInfo_Pdb)
      {
        myLogger.Verbose("Could not create unmanaged sym reader for windows pdb, because current platform is not windows. Use fall back reader.");
        return CreateFallBackReader(lifetime, symbolsArray, symbolsKind, metadataImportHolder, pathConverter);
      }
    }

    // A child lifetime owns the native wrapper and its lazy fallback, so a failed attempt can be
    // torn down without ending the caller's lifetime.
    var readerLifetimeDef = new LifetimeDefinition(lifetime);
    try
    {
      var realReader = mySymReaderFactory.CreateSymUnmanagedReader(lifetime, symbolsArray, metadataImportHolder, out var realType);

      // The fallback for the native wrapper is built only on demand, under the child lifetime,
      // from the same bytes.
      var symbolReader =
        SymManagedReader.Create(realReader, pathConverter, realType, () =>
            CreateFallBackReader(readerLifetimeDef.Lifetime, symbolsArray, symbolsKind, metadataImportHolder, pathConverter)?.Reader,
          readerLifetimeDef.Lifetime,
          myLogger,
          metadataImportHolder);

      // The reported symbols type comes from the type the native factory detected, not from the
      // requested kind.
      return new SymbolsData(symbolReader, symbolsArray, SymbolTypeUtil.ToSymbolsType(realType));
    }
    catch (Exception e)
    {
      // Terminating the child lifetime releases whatever the partial attempt registered on it.
      readerLifetimeDef.Terminate();

      // DiaSymReaderException, which SymManagedReader.Create raises for an empty document list or
      // a failed probe, is logged as a warning; other exceptions are logged as errors.
      if (e is DiaSymReaderException)
      {
        myLogger.Warn("Failed to create reader for stream. Use fallback reader.. Exception Message: " + e.Message);
      }
      else
        myLogger.Error(e, "Failed to create reader for stream. Use fallback reader.");

      if (e is DiaSymReaderNativeInteropInitializationException)
      {
        myLogger.Info("Failed to initialize DiaSymReaderNativeInterop. Set flag myUseOnlyFallbackReader=true");
        myUseOnlyFallbackReader = true;
      }

      // Every failure ends in a fallback reader under the caller's lifetime.
      return CreateFallBackReader(lifetime, symbolsArray, symbolsKind, metadataImportHolder, pathConverter);
    }
  }

  private SymbolsData CreateFallBackReader(Lifetime lifetime, byte[] symbolsArray,
    DebugSymbolsKind symbolsKind, IMetadataImportHolder metadataImportHolder, IPathResolutionManager pathConverter)
  {
    myLogger.Trace("Called CreateFallBackReader");
    var createManagedSymbolReader = myFallBackReaderFactory
      .CreateManagedSymbolReader(lifetime, symbolsArray, symbolsKind, metadataImportHolder, pathConverter);
    return createManagedSymbolReader;
  }
}
