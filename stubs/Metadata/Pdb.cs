// Stand-in for JetBrains.Metadata's PDB reading: portable PDBs (beside the assembly, embedded in it, or in memory) are
// read with System.Reflection.Metadata; Windows PDBs are recognised but not read.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Reflection.Metadata.Ecma335;
using System.Text;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils.PE.Directories;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.PE.Directories
{
  public enum DebugInfoType
  {
    Unknown,
    /// <summary>Windows PDB (MSF)</summary>
    DebugInfo_Pdb,
    PortablePdb,
  }
}

namespace JetBrains.Metadata.Debug
{
  public enum DebugDataOrigin
  {
    None,
    /// <summary>Symbols the debugger made itself rather than read from the module's PDB.</summary>
    Internal,
  }

  /// <summary>The debug data of a module: the tables of its portable PDB.</summary>
  public sealed class DebugData
  {
    private readonly MetadataReaderProvider myProvider;

    internal DebugData(byte[] portablePdb)
    {
      myProvider = MetadataReaderProvider.FromPortablePdbImage(ImmutableArray.Create(portablePdb));
      Reader = myProvider.GetMetadataReader();
    }

    public MetadataReader Reader { get; }

    /// <summary>The methods with their sequence points, by token.</summary>
    public IReadOnlyList<MethodDebugInfo> Methods => Reader.MethodDebugInformation.Select(handle => new MethodDebugInfo(
      new MetadataToken((uint)MetadataTokens.GetToken(handle.ToDefinitionHandle())),
      Reader.GetMethodDebugInformation(handle).GetSequencePoints().Select(point => new SequencePoint(point.Offset,
        MetadataTokens.GetRowNumber(point.Document), point.StartLine, point.StartColumn, point.EndLine, point.EndColumn)).ToList())).ToList();

    /// <summary>The source documents, indexed by their row numbers.</summary>
    public IReadOnlyList<DocumentDebugInfo> Documents => Reader.Documents.Select(handle =>
    {
      var document = Reader.GetDocument(handle);
      return new DocumentDebugInfo(MetadataTokens.GetRowNumber(handle), Reader.GetString(document.Name), Reader.GetGuid(document.HashAlgorithm),
        Reader.GetBlobBytes(document.Hash));
    }).ToList();
  }

  /// <summary>Where an IL offset of a method lies in a source document; line 0xFEEFEE marks hidden code.</summary>
  public readonly struct SequencePoint
  {
    public SequencePoint(int ilOffset, int documentIndex, int startLine, int startColumn, int endLine, int endColumn)
    {
      IlOffset = ilOffset;
      DocumentIndex = documentIndex;
      StartLine = startLine;
      StartColumn = startColumn;
      EndLine = endLine;
      EndColumn = endColumn;
    }

    public int IlOffset { get; }
    public int DocumentIndex { get; }
    public int StartLine { get; }
    public int StartColumn { get; }
    public int EndLine { get; }
    public int EndColumn { get; }
    public bool IsHidden => StartLine == 0xFEEFEE;
  }

  public sealed class MethodDebugInfo
  {
    public MethodDebugInfo(MetadataToken token, IReadOnlyList<SequencePoint> sequencePoints)
    {
      Token = token;
      SequencePoints = sequencePoints;
    }

    public MetadataToken Token { get; }
    public IReadOnlyList<SequencePoint> SequencePoints { get; }
  }

  public sealed class DocumentDebugInfo
  {
    public DocumentDebugInfo(int index, string url, Guid checksumAlgorithmId, byte[] checksum)
    {
      Index = index;
      URL = url;
      ChecksumAlgorithmId = checksumAlgorithmId;
      Checksum = checksum;
    }

    public int Index { get; }
    public string URL { get; }
    public Guid ChecksumAlgorithmId { get; }
    public byte[] Checksum { get; }
  }
}

namespace JetBrains.Metadata.Debug.Pdb
{
  public sealed class PdbFile
  {
    internal PdbFile(DebugData debugData) { DebugData = debugData; }
    public DebugData DebugData { get; }
  }

  /// <summary>A CodeView record of an assembly's debug directory: the PDB it was built with.</summary>
  public sealed class CodeViewDebugInfo
  {
    internal CodeViewDebugInfo(string pdbFile, Guid guid, uint stamp) { PdbFile = pdbFile; Guid = guid; Stamp = stamp; }
    public string PdbFile { get; }
    public Guid Guid { get; }
    public uint Stamp { get; }
  }

  /// <summary>How much of a PDB to read; here all of it is read on demand.</summary>
  public enum PdbParseLevel { Methods }

  public static class PdbReader
  {
    /// <returns>null unless the file is a portable PDB</returns>
    public static PdbFile ReadPdb(FileSystemPath pdbPath, PdbParseLevel level) => ReadPdb(pdbPath);

    /// <returns>null unless the file is a portable PDB</returns>
    public static PdbFile ReadPdb(FileSystemPath pdbPath)
    {
      var bytes = pdbPath.ReadAllBytes();
      return PdbUtils.GetPdbType(bytes) == DebugInfoType.PortablePdb ? new PdbFile(new DebugData(bytes)) : null;
    }

    /// <summary>The PDB embedded in the assembly.</summary>
    public static DebugData ReadPdb(FileSystemPath assemblyPath, DebugInfoType type)
    {
      var bytes = type == DebugInfoType.PortablePdb ? PdbUtils.TryGetDecompressedEmbeddedPortablePdb(assemblyPath) : null;
      return bytes == null ? null : new DebugData(bytes);
    }

    public static DebugData ReadPdb(Stream stream, string name)
    {
      var bytes = new MemoryStream();
      stream.CopyTo(bytes);
      return PdbUtils.GetPdbType(bytes.ToArray()) == DebugInfoType.PortablePdb ? new DebugData(bytes.ToArray()) : null;
    }

    /// <summary>The document names of a portable PDB, or of the one embedded in an assembly.</summary>
    public static IReadOnlyList<string> ReadDocumentNamesFromPdb(FileSystemPath path)
    {
      var debugData = ReadPdb(path)?.DebugData ?? ReadPdb(path, DebugInfoType.PortablePdb);
      var reader = debugData?.Reader;
      return reader?.Documents.Select(handle => reader.GetString(reader.GetDocument(handle).Name)).ToList();
    }
  }

  public static class PdbUtils
  {
    private static readonly byte[] ourPortableSignature = Encoding.ASCII.GetBytes("BSJB");
    private static readonly byte[] ourWindowsSignature = Encoding.ASCII.GetBytes("Microsoft C/C++ MSF 7.00");

    public static DebugInfoType GetPdbType(FileSystemPath pdbPath)
    {
      using (var stream = pdbPath.OpenFileForReading())
        return TryGetPdbType(stream, out var type) ? type : DebugInfoType.Unknown;
    }

    public static bool TryGetPdbType(Stream stream, out DebugInfoType type)
    {
      var head = new byte[ourWindowsSignature.Length];
      var length = stream.Read(head, 0, head.Length);
      type = GetPdbType(head.Take(length).ToArray());
      return type != DebugInfoType.Unknown;
    }

    internal static DebugInfoType GetPdbType(byte[] bytes)
    {
      bool StartsWith(byte[] signature) => bytes.Length >= signature.Length && bytes.Take(signature.Length).SequenceEqual(signature);
      return StartsWith(ourPortableSignature) ? DebugInfoType.PortablePdb : StartsWith(ourWindowsSignature) ? DebugInfoType.DebugInfo_Pdb : DebugInfoType.Unknown;
    }

    /// <summary>The portable PDB embedded in the assembly ("MPDB", its size, then deflated), or null.</summary>
    public static byte[] TryGetDecompressedEmbeddedPortablePdb(FileSystemPath assemblyPath)
    {
      using (var stream = assemblyPath.OpenFileForReading())
      using (var peReader = new PEReader(stream))
      {
        var entry = peReader.ReadDebugDirectory().FirstOrDefault(e => e.Type == DebugDirectoryEntryType.EmbeddedPortablePdb);
        if (entry.DataSize < 8) return null;
        var data = peReader.GetSectionData(entry.DataRelativeVirtualAddress).GetContent(0, entry.DataSize).ToArray();
        if (Encoding.ASCII.GetString(data, 0, 4) != "MPDB") return null;
        var pdb = new byte[BitConverter.ToInt32(data, 4)];
        using (var deflate = new DeflateStream(new MemoryStream(data, 8, data.Length - 8), CompressionMode.Decompress))
          for (int read = 0, n; read < pdb.Length && (n = deflate.Read(pdb, read, pdb.Length - read)) > 0; read += n) { }
        return pdb;
      }
    }
  }

  public static class PdbPathEx
  {
    /// <summary>The CodeView records of the assembly; throws when it is no PE file.</summary>
    public static IEnumerable<CodeViewDebugInfo> GetDebugInfosThrow(this FileSystemPath assemblyPath)
    {
      using (var stream = assemblyPath.OpenFileForReading())
      using (var peReader = new PEReader(stream))
        return peReader.ReadDebugDirectory().Where(entry => entry.Type == DebugDirectoryEntryType.CodeView).Select(entry =>
        {
          var codeView = peReader.ReadCodeViewDebugDirectoryData(entry);
          return new CodeViewDebugInfo(codeView.Path, codeView.Guid, entry.Stamp);
        }).ToList();
    }

    /// <summary>Whether the PDB is the one the assembly was built with: a portable PDB's id matches a CodeView record.</summary>
    public static bool VerifySignature(this FileSystemPath assemblyPath, FileSystemPath pdbPath)
    {
      var reader = PdbReader.ReadPdb(pdbPath)?.DebugData.Reader;
      if (reader == null) return false;
      var id = reader.DebugMetadataHeader.Id.ToArray();
      var guid = new Guid(id.Take(16).ToArray());
      var stamp = BitConverter.ToUInt32(id, 16);
      return assemblyPath.GetDebugInfosThrow().Any(info => info.Guid == guid && info.Stamp == stamp);
    }
  }
}
