/*
 * Reads portable PDB symbols from a System.Reflection.Metadata reader and serves them through the
 * base reader's caches. The constructor makes one PdbDocument per document handle and indexes the
 * documents by origin url. It also hands the document names to the base, so user paths can be
 * looked up by short name. Which methods fall in which document is worked out lazily, on the first
 * read of any document's Methods. A method is built from a MethodDef token; it reads its sequence
 * points at once and its scope tree on first access, and the nested types reach back into the
 * outer reader's PDB reader, document table and origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Text;
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Debug;
using JetBrains.Metadata.Utils.PE.Directories;
using JetBrains.Util;
using SequencePoint = System.Reflection.Metadata.SequencePoint;

namespace Debugger.Common.ManagedSymbols.PdbSymbols;

/// <summary>Reads the symbols of a portable PDB with System.Reflection.Metadata.</summary>
public class ManagedPdbSymbolReader : ManagedSymbolReaderBase
{
  /// <summary>
  /// High byte of a MethodDef token (table 0x06 in ECMA-335); OR-ing it with a row number makes the
  /// token, so 0x06000000 | 3 gives 0x06000003.
  /// </summary>
  private const uint MethodDefTable = 0x06000000;

  private readonly MetadataReader myPdb;
  private readonly DebugDataOrigin myOrigin;
  private readonly Dictionary<DocumentHandle, PdbDocument> myDocuments;
  /// <summary>
  /// Lookup by exact origin url; when two documents share a url, the one with the earliest document
  /// row is kept.
  /// </summary>
  private readonly Dictionary<string, PdbDocument> myDocumentsByUrl;
  private readonly Lazy<ILookup<DocumentHandle, uint>> myMethodsOfDocuments;

  public DebugInfoType Type { get; }

  public ManagedPdbSymbolReader(DebugData debugData, DebugDataOrigin origin, DebugInfoType type, IPathResolutionManager pathResolutionManager,
    ILogger logger, Lifetime lifetime, ISymbolModuleInfo moduleInfo)
    : base(logger, ReadDocumentNames(debugData.Reader), pathResolutionManager, moduleInfo, lifetime, type.ToSymbolsType())
  {
    myPdb = debugData.Reader;
    myOrigin = origin;
    Type = type;
    myDocuments = myPdb.Documents.ToDictionary(handle => handle, handle =>
      new PdbDocument(this, handle, pathResolutionManager.CreateManagedSymbolUrlFrom(GetName(myPdb, handle), moduleInfo)));
    // GroupBy keeps the documents in source order, so x.First() is the earliest row with that url,
    // and ToDictionary never meets a duplicate key.
    myDocumentsByUrl = myDocuments.Values.GroupBy(x => x.Url.OriginUrl).ToDictionary(x => x.Key, x => x.First());
    myMethodsOfDocuments = new Lazy<ILookup<DocumentHandle, uint>>(ReadMethodsOfDocuments);
  }

  private static string GetName(MetadataReader pdb, DocumentHandle handle) => pdb.GetString(pdb.GetDocument(handle).Name);

  private static IEnumerable<string> ReadDocumentNames(MetadataReader pdb) => pdb.Documents.Select(handle => GetName(pdb, handle)).ToList();

  /// <summary>Every method with sequence points, under each document they are in.</summary>
  private ILookup<DocumentHandle, uint> ReadMethodsOfDocuments()
  {
    // In a portable PDB, MethodDebugInformation rows line up one to one with MethodDef rows, so
    // each row number becomes the method's token. A method is listed once under each distinct
    // document among its points, and a method with no points is listed under no document.
    return myPdb.MethodDebugInformation
      .SelectMany(handle => myPdb.GetMethodDebugInformation(handle).GetSequencePoints().Select(sp => sp.Document).Distinct()
        .Select(document => (document, token: MethodDefTable | (uint)MetadataTokens.GetRowNumber(handle))))
      .ToLookup(x => x.document, x => x.token);
  }

  protected override IManagedSymbolDocument GetDocumentImpl(ISymbolUrl url)
  {
    return myDocumentsByUrl.TryGetValue(url.OriginUrl, out var document) ? document : null;
  }

  protected override IManagedSymbolMethod GetMethodImpl(uint token)
  {
    // The low three bytes are the row and the high byte is the table: 0x06000003 gives row 3.
    var row = (int)(token & 0xFFFFFF);
    // Null for a token of another table (0x02000001 has high byte 0x02), for row 0, and for a row
    // past the end of the table, so MethodDebugInformationHandle never sees an invalid row.
    if ((token & 0xFF000000) != MethodDefTable || row == 0 || row > myPdb.MethodDebugInformation.Count)
      return null;

    var handle = MetadataTokens.MethodDebugInformationHandle(row);
    var info = myPdb.GetMethodDebugInformation(handle);
    // A method with no sequence point blob has no symbols here and yields null, which the base
    // cache keeps for that token.
    return info.SequencePointsBlob.IsNil ? null : new PdbMethod(this, token, handle.ToDefinitionHandle(), info);
  }

  protected override IReadOnlyList<IManagedSymbolDocument> GetDocumentsImpl() => myDocuments.Values.ToList();

  /// <summary>
  /// A portable PDB has no native reader behind it.
  /// </summary>
  protected override T TryGetUnmanagedReaderImpl<T>() => null;

  private sealed class PdbDocument : IManagedSymbolDocument
  {
    private readonly ManagedPdbSymbolReader myReader;
    private readonly DocumentHandle myHandle;

    public PdbDocument(ManagedPdbSymbolReader reader, DocumentHandle handle, IManagedSymbolUrl url)
    {
      myReader = reader;
      myHandle = handle;
      Url = url;
    }

    public IManagedSymbolUrl Url { get; }
    public DebugDataOrigin Origin => myReader.myOrigin;
    /// <summary>
    /// The lookup gives an empty sequence for a document with no methods. Each token goes through
    /// GetMethod, so method objects come from the base cache and are shared.
    /// </summary>
    public IReadOnlyList<IManagedSymbolMethod> Methods => myReader.myMethodsOfDocuments.Value[myHandle].Select(myReader.GetMethod).ToList();

    public override string ToString() => Url.OriginUrl;
  }

  private sealed class PdbMethod : IManagedSymbolMethod
  {
    private readonly ManagedPdbSymbolReader myReader;
    private readonly MethodDefinitionHandle myHandle;
    private readonly Lazy<IManagedLocalScope> myRootScope;

    public PdbMethod(ManagedPdbSymbolReader reader, uint token, MethodDefinitionHandle handle, MethodDebugInformation info)
    {
      myReader = reader;
      myHandle = handle;
      Token = token;
      // Each point gets the PdbDocument made in the constructor for its document handle, so
      // documents can be compared by reference.
      SequencePoints = info.GetSequencePoints().Select(sp => new PdbSequencePoint(sp, reader.myDocuments[sp.Document])).ToList();
      Documents = SequencePoints.Select(sp => sp.Document).Distinct().ToList();
      myRootScope = new Lazy<IManagedLocalScope>(ReadScopes);
    }

    public uint Token { get; }
    public IReadOnlyList<IManagedSequencePoint> SequencePoints { get; }
    public IReadOnlyList<IManagedSymbolDocument> Documents { get; }
    public IManagedLocalScope RootScope => myRootScope.Value;

    /// <summary>The scopes come ordered by start offset, the outer first: each one's parent is the nearest open scope.</summary>
    private IManagedLocalScope ReadScopes()
    {
      // Stack of scopes that may still enclose the next one; its top is the innermost candidate
      // parent.
      var open = new Stack<PdbLocalScope>();
      PdbLocalScope root = null;
      foreach (var handle in myReader.myPdb.GetLocalScopes(myHandle))
      {
        var scope = myReader.myPdb.GetLocalScope(handle);
        while (open.Count > 0 && open.Peek().EndOffset < scope.EndOffset) open.Pop();
        // Example: scopes 0–20, 2–10 and 12–18 arrive in that order. The second gets the first as
        // parent. The third pops 2–10, because 10 < 18, and also gets the first as parent.
        var parent = open.Count > 0 ? open.Peek() : null;
        var localScope = new PdbLocalScope(myReader, this, scope, parent);
        parent?.ChildList.Add(localScope);
        // The first scope read becomes the root; null is returned when the method has no scopes.
        root ??= localScope;
        open.Push(localScope);
      }
      return root;
    }

    public override string ToString() => this.GetPresentation();
  }

  private sealed class PdbSequencePoint : ManagedSequencePoint
  {
    private readonly SequencePoint mySequencePoint;

    public PdbSequencePoint(SequencePoint sequencePoint, IManagedSymbolDocument document)
    {
      mySequencePoint = sequencePoint;
      Document = document;
    }

    public override int Offset => mySequencePoint.Offset;
    public override int StartLine => mySequencePoint.StartLine;
    public override int StartColumn => mySequencePoint.StartColumn;
    public override int EndLine => mySequencePoint.EndLine;
    public override int EndColumn => mySequencePoint.EndColumn;
    public override bool IsHidden => mySequencePoint.IsHidden;
    public override IManagedSymbolDocument Document { get; }
  }

  private sealed class PdbLocalScope : IManagedLocalScope
  {
    public PdbLocalScope(ManagedPdbSymbolReader reader, IManagedSymbolMethod method, LocalScope scope, IManagedLocalScope parent)
    {
      var pdb = reader.myPdb;
      Method = method;
      Parent = parent;
      StartOffset = scope.StartOffset;
      EndOffset = scope.EndOffset;
      // Locals marked DebuggerHidden are dropped; the rest keep their name and slot index.
      LocalVariables = scope.GetLocalVariables().Select(pdb.GetLocalVariable)
        .Where(x => (x.Attributes & LocalVariableAttributes.DebuggerHidden) == 0)
        .Select(x => (IManagedLocalVariable)new PdbLocalVariable(pdb.GetString(x.Name), x.Index)).ToList();
      ImportScope = scope.ImportScope.IsNil ? null : new PdbImportScope(pdb, scope.ImportScope);
    }

    public IManagedSymbolMethod Method { get; }
    public int StartOffset { get; }
    public int EndOffset { get; }
    public IManagedLocalScope Parent { get; }
    public List<IManagedLocalScope> ChildList { get; } = new();
    public IReadOnlyList<IManagedLocalScope> Children => ChildList;
    public IReadOnlyList<IManagedLocalVariable> LocalVariables { get; }
    public IManagedImportScope ImportScope { get; }
  }

  private sealed class PdbLocalVariable : IManagedLocalVariable
  {
    public PdbLocalVariable(string name, int ilIndex)
    {
      Name = name;
      IlIndex = ilIndex;
    }

    public string Name { get; }
    public int IlIndex { get; }
  }

  /// <summary>The namespaces and types a scope imports; aliases and XML namespaces are left out.</summary>
  private sealed class PdbImportScope : IManagedImportScope
  {
    private readonly MetadataReader myPdb;
    private readonly ImportScope myScope;

    public PdbImportScope(MetadataReader pdb, ImportScopeHandle handle)
    {
      myPdb = pdb;
      myScope = pdb.GetImportScope(handle);
    }

    public IEnumerable<IManagedImport> Imports
    {
      get
      {
        foreach (var import in myScope.GetImports())
        {
          switch (import.Kind)
          {
            case ImportDefinitionKind.ImportNamespace:
            case ImportDefinitionKind.ImportAssemblyNamespace:
              // The namespace is kept as the UTF-8 text of the blob, with no type token;
              // assembly-qualified namespace imports are kept the same way, without their
              // assembly.
              yield return new ManagedImport(null, Encoding.UTF8.GetString(myPdb.GetBlobBytes(import.TargetNamespace)), null, MetadataToken.Nil);
              break;
            case ImportDefinitionKind.ImportType:
              // A type import keeps only the type's token, with no names.
              yield return new ManagedImport(null, null, null, new MetadataToken((uint)MetadataTokens.GetToken(import.TargetType)));
              break;
          }
        }
      }
    }

    /// <summary>
    /// A new object on each access; walking the chain ends with null at a nil parent.
    /// </summary>
    public IManagedImportScope Parent => myScope.Parent.IsNil ? null : new PdbImportScope(myPdb, myScope.Parent);
  }
}
