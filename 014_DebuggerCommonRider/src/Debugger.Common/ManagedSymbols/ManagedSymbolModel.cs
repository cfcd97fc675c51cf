/*
 * Declares the symbol model that a debugger reads a module through. A reader hands out documents
 * by url or user path and methods by metadata token. A method gives its sequence points, its
 * documents and a tree of local scopes, and each scope links up to a chain of import scopes. A
 * factory makes a reader from an assembly path, a PDB path or raw bytes; it returns the reader in
 * SymbolsData together with those bytes and the symbols type, or it returns null. ManagedImport
 * and its comparer give imports value equality, so they can be deduplicated or used as keys.
 */
using System;
using System.Collections.Generic;
using Debugger.Common.EnC;
using Debugger.Common.PathResolution;
using Debugger.Common.SymReaders;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Debug;
using JetBrains.Util;
using Microsoft.DiaSymReader;

namespace Debugger.Common.ManagedSymbols;

/// <summary>
/// Which symbol format a reader was made from; ToSymbolsType maps any debug info type that is
/// neither PDB kind to Auto.
/// </summary>
public enum SymbolsType
{
  /// <summary>Whatever symbols the module has.</summary>
  Auto,
  PortablePdb,
  WindowsPdb,
}

/// <summary>The symbols of one module: documents, methods with their sequence points and scopes.</summary>
public interface IManagedSymbolReader
{
  SymbolsType SymbolsType { get; }
  IPathResolutionManager PathResolutionManager { get; }

  /// <summary>
  /// Null when the reader has no symbols for the method token.
  /// </summary>
  [CanBeNull] IManagedSymbolMethod GetMethod(uint token);
  [CanBeNull] IManagedSymbolDocument GetDocument(ISymbolUrl url);
  [CanBeNull] IManagedSymbolDocument GetDocument(IUserDebugPath userPath);
  IReadOnlyList<IManagedSymbolDocument> GetDocuments();
  /// <summary>
  /// Gives the native DiaSymReader interface behind the reader, or null where there is none, as for
  /// a portable PDB read by ManagedPdbSymbolReader.
  /// </summary>
  [CanBeNull] T TryGetUnmanagedReader<T>() where T : class, ISymUnmanagedReader;
  /// <summary>
  /// False when the reader cannot apply an Edit and Continue delta; the base reader never can.
  /// </summary>
  bool TryUpdateReader(EnCDelta enCDelta);
}

public interface IManagedSymbolDocument
{
  IManagedSymbolUrl Url { get; }
  IReadOnlyList<IManagedSymbolMethod> Methods { get; }
  DebugDataOrigin Origin { get; }
}

public interface IManagedSymbolMethod
{
  uint Token { get; }
  /// <summary>Ordered by IL offset.</summary>
  IReadOnlyList<IManagedSequencePoint> SequencePoints { get; }
  IReadOnlyList<IManagedSymbolDocument> Documents { get; }
  IManagedLocalScope RootScope { get; }
}

public interface IManagedSequencePoint
{
  /// <summary>
  /// IL offset in the method body where the point starts.
  /// </summary>
  int Offset { get; }
  int StartLine { get; }
  int StartColumn { get; }
  int EndLine { get; }
  int EndColumn { get; }
  bool IsHidden { get; }
  IManagedSymbolDocument Document { get; }
}

public interface IManagedLocalScope
{
  IManagedSymbolMethod Method { get; }
  int StartOffset { get; }
  int EndOffset { get; }
  /// <summary>
  /// Null for the root scope of a method.
  /// </summary>
  [CanBeNull] IManagedLocalScope Parent { get; }
  IReadOnlyList<IManagedLocalScope> Children { get; }
  IReadOnlyList<IManagedLocalVariable> LocalVariables { get; }
  [CanBeNull] IManagedImportScope ImportScope { get; }
}

public interface IManagedLocalVariable
{
  string Name { get; }
  /// <summary>
  /// Slot of the local in the method's local signature, not its position within the scope.
  /// </summary>
  int IlIndex { get; }
}

public interface IManagedImportScope
{
  IEnumerable<IManagedImport> Imports { get; }
  /// <summary>
  /// Null at the outermost import scope, so walking Parent up from a scope ends there.
  /// </summary>
  [CanBeNull] IManagedImportScope Parent { get; }
}

/// <summary>A namespace or type that code of a scope imports.</summary>
public interface IManagedImport
{
  [CanBeNull] string Version { get; }
  [CanBeNull] string Namespace { get; }
  [CanBeNull] string Type { get; }
  MetadataToken TypeToken { get; }
}

public sealed class ManagedImport : IManagedImport
{
  public ManagedImport([CanBeNull] string version, [CanBeNull] string @namespace, [CanBeNull] string type, MetadataToken typeToken)
  {
    Version = version;
    Namespace = @namespace;
    Type = type;
    TypeToken = typeToken;
  }

  public string Version { get; }
  public string Namespace { get; }
  public string Type { get; }
  public MetadataToken TypeToken { get; }

  /// <summary>
  /// Shows the namespace, else the type name, else the type token, so a type import that has only a
  /// token prints that token.
  /// </summary>
  public override string ToString() => Namespace ?? Type ?? TypeToken.ToString();
}

public sealed class ManagedImportComparer : IEqualityComparer<IManagedImport>
{
  public static readonly ManagedImportComparer Instance = new ManagedImportComparer();

  public bool Equals(IManagedImport x, IManagedImport y)
  {
    if (ReferenceEquals(x, y)) return true;
    if (x is null || y is null) return false;
    // Two imports are equal when all four parts match; the strings compare ordinally and
    // case-sensitively through ==.
    return x.Version == y.Version && x.Namespace == y.Namespace && x.Type == y.Type && x.TypeToken.Equals(y.TypeToken);
  }

  /// <summary>
  /// Version is not hashed, but imports that Equals calls equal also share namespace, type and
  /// token, so they hash alike.
  /// </summary>
  public int GetHashCode(IManagedImport obj) => (obj.Namespace ?? obj.Type ?? "").GetHashCode() ^ obj.TypeToken.GetHashCode();
}

/// <summary>A document name as the symbols hold it.</summary>
public interface ISymbolUrl
{
  string OriginUrl { get; }
  ShortName ShortName { get; }
  [CanBeNull] ISymbolModuleInfo ModuleInfo { get; }
  bool Match(ISymbolUrl url);
}

public interface IManagedSymbolUrl : ISymbolUrl
{
  IPathResolutionManager PathResolutionManager { get; }
}

public interface ISymbolModuleInfo
{
  Guid Mvid { get; }
}

public class SymbolsData
{
  public SymbolsData([NotNull] IManagedSymbolReader reader, [CanBeNull] byte[] symbols, SymbolsType symbolsType)
  {
    Reader = reader;
    Symbols = symbols;
    SymbolsType = symbolsType;
  }

  public IManagedSymbolReader Reader { get; }
  /// <summary>The bytes the symbols were read from.</summary>
  [CanBeNull] public byte[] Symbols { get; }
  public SymbolsType SymbolsType { get; }
}

public interface IManagedSymbolReaderFactory
{
  /// <summary>
  /// Each factory method returns null when no reader could be made; the three differ in where the
  /// symbols come from.
  /// </summary>
  [CanBeNull] SymbolsData CreateManagedSymbolReaderForAssembly(Lifetime lifetime, FileSystemPath assemblyPath, DebugSymbolsKind symbolsKind,
    IMetadataImportHolder metadataImportHolder, IPathResolutionManager pathResolutionManager);

  [CanBeNull] SymbolsData CreateManagedSymbolReader(Lifetime lifetime, FileSystemPath pdbFile, DebugSymbolsKind symbolsKind,
    IMetadataImportHolder metadataImportHolder, IPathResolutionManager pathConverter);

  [CanBeNull] SymbolsData CreateManagedSymbolReader(Lifetime lifetime, byte[] symbolsArray, DebugSymbolsKind symbolsKind,
    IMetadataImportHolder metadataImportHolder, IPathResolutionManager pathConverter);
}

/// <summary>The symbols of a module that the debugger's host gives.</summary>
public interface IModuleDebugDataProviderInternal
{
  [CanBeNull] IManagedSymbolMethod GetMethod(uint token, bool canGetInfoFromHost);
  [CanBeNull] IManagedSymbolDocument GetDocument(IUserDebugPath userPath, bool canGetInfoFromHost);
  IReadOnlyList<IManagedSymbolDocument> GetDocuments();
}
