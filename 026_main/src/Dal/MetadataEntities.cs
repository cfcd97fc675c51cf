/*
 * Storage records that refer to names and documents by string ids. Most of them are record structs
 * with field-wise equality. Document defines its own equality and marshaller because its checksum
 * is a byte array.
 */
using System;
using System.Linq;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Util;
using JetBrains.Serialization;
using JetBrains.Util.PersistentMap;

namespace DPA.Plugin.Dal
{
  // What MetadataStorage persists: names and documents are kept as the ids of their strings.

  public readonly record struct Module
  {
    public readonly StringId NameId;

    public Module(StringId nameId)
    {
      NameId = nameId;
    }
  }

  public readonly record struct Method
  {
    public readonly MethodNamePartsId NamePartsId;
    public readonly ModuleId ModuleId;

    public Method(MethodNamePartsId namePartsId, ModuleId moduleId)
    {
      NamePartsId = namePartsId;
      ModuleId = moduleId;
    }
  }

  public readonly record struct MethodNameParts
  {
    public readonly StringId NamespaceAndType;
    public readonly StringId Name;
    public readonly StringId Signature;

    public MethodNameParts(StringId namespaceAndType, StringId name, StringId signature)
    {
      NamespaceAndType = namespaceAndType;
      Name = name;
      Signature = signature;
    }
  }

  public readonly record struct SequencePoint
  {
    public readonly DocumentPosition DocumentPosition;
    public readonly DocumentId DocumentId;

    public SequencePoint(DocumentPosition documentPosition, DocumentId documentId)
    {
      DocumentPosition = documentPosition;
      DocumentId = documentId;
    }
  }

  public readonly struct Document : IEquatable<Document>
  {
    public readonly StringId Url;
    public readonly Guid ChecksumAlgorithmId;
    public readonly byte[] Checksum;

    public Document(StringId url, Guid checksumAlgorithmId, byte[] checksum)
    {
      Url = url;
      ChecksumAlgorithmId = checksumAlgorithmId;
      Checksum = checksum;
    }

    /// <summary>
    /// Default array equality would compare references, so checksums are compared by content
    /// instead. Two null checksums are equal to each other, and a null checksum never equals a
    /// non-null one.
    /// </summary>
    public bool Equals(Document other) =>
      Url == other.Url && ChecksumAlgorithmId == other.ChecksumAlgorithmId &&
      (Checksum == other.Checksum || Checksum != null && other.Checksum != null && Checksum.SequenceEqual(other.Checksum));

    public override bool Equals(object obj) => obj is Document other && Equals(other);

    /// <summary>
    /// Combines the hashes of the URL id, the algorithm id and the checksum with AddHash.
    /// </summary>
    public override int GetHashCode() => Url.GetHashCode().AddHash(ChecksumAlgorithmId.GetHashCode()).AddHash(Checksum.GetArrayHash());

    public static readonly IUnsafeMarshaller<Document> UnsafeMarshaller = new DocumentUnsafeMarshaller();

    private class DocumentUnsafeMarshaller : IUnsafeMarshaller<Document>
    {
      public void Marshal(UnsafeWriter writer, Document value)
      {
        // Writes the fields in the order URL, algorithm id, checksum, which Unmarshal must read
        // back in the same order.
        StringId.UnsafeMarshaller.Marshal(writer, value.Url);
        writer.Write(value.ChecksumAlgorithmId);
        writer.Write(value.Checksum);
      }

      /// <summary>
      /// C# evaluates constructor arguments left to right, so the reads happen in the order the
      /// fields were written.
      /// </summary>
      public Document Unmarshal(UnsafeReader reader) =>
        new Document(StringId.UnsafeMarshaller.Unmarshal(reader), reader.ReadGuid(), reader.ReadByteArray());
    }
  }
}
