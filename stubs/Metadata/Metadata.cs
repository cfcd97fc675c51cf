// Stand-in for JetBrains.Metadata's assembly metadata reader and writer, as far as the debugger's Edit & Continue goes:
// an assembly's metadata is kept per generation (the image's, then each applied delta's, read with
// System.Reflection.Metadata); the writer writes them in turn and merges no tables. The provider reads an assembly's
// metadata from disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using AssemblyNameInfo = JetBrains.Metadata.Utils.AssemblyNameInfo;
using System.Reflection.PortableExecutable;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.EditAndContinue;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Access
{
  public readonly struct MetadataToken : IEquatable<MetadataToken>
  {
    public static readonly MetadataToken Nil = default;

    public MetadataToken(uint value) { Value = value; }

    public static implicit operator MetadataToken(uint value) => new MetadataToken(value);

    public uint Value { get; }
    public bool Equals(MetadataToken other) => Value == other.Value;
    public override bool Equals(object obj) => obj is MetadataToken other && Equals(other);
    public override int GetHashCode() => (int)Value;
    public override string ToString() => Value.ToString("X8");
  }

  public interface IMetadataAccess
  {
    /// <summary>The metadata of each generation, the image's first.</summary>
    IReadOnlyList<byte[]> MetadataBlocks { get; }
  }

  public sealed class MethodProperties
  {
    public MethodProperties(string name, MetadataToken declaringType)
    {
      Name = name;
      DeclaringType = declaringType;
    }

    public string Name { get; }
    public MetadataToken DeclaringType { get; }
  }

  public sealed class TypeDefProperties
  {
    public TypeDefProperties(string fullName) { FullName = fullName; }

    /// <summary>Namespace.Outer+Inner</summary>
    public string FullName { get; }
  }
}

namespace JetBrains.Metadata.EditAndContinue
{
  public interface IEncMetadataAccess : IMetadataAccess
  {
    int Generation { get; }
    Guid EncId { get; }
  }

  internal sealed class AppliedDeltaMetadataAccess : IEncMetadataAccess
  {
    public AppliedDeltaMetadataAccess(IMetadataAccess previous, IEncMetadataAccess delta)
    {
      MetadataBlocks = previous.MetadataBlocks.Concat(delta.MetadataBlocks).ToList();
      Generation = delta.Generation;
      EncId = delta.EncId;
    }

    public IReadOnlyList<byte[]> MetadataBlocks { get; }
    public int Generation { get; }
    public Guid EncId { get; }
  }
}

namespace JetBrains.Metadata.EditAndContinue.Writer
{
  public static class MetadataWriter
  {
    /// <summary>Writes the image's metadata as the header gives it, then the metadata of each later generation.</summary>
    public static void WriteMetadata(byte[] header, IMetadataAccess access, BinaryWriter writer)
    {
      writer.Write(header);
      foreach (var block in access.MetadataBlocks.Skip(1)) writer.Write(block);
    }
  }
}

namespace JetBrains.Metadata.Access.ILReader
{
  /// <summary>The metadata of a PE image or of an Edit &amp; Continue delta, with its module row's generation ids.</summary>
  public sealed class ILReaderMetadataAccess : IEncMetadataAccess
  {
    public ILReaderMetadataAccess(Stream stream, FileSystemPath location, DateTime timestamp, Func<bool> isAlive)
    {
      var bytes = new MemoryStream();
      stream.CopyTo(bytes);
      var metadata = bytes.ToArray();
      if (metadata.Length > 1 && metadata[0] == 'M' && metadata[1] == 'Z')
        using (var peReader = new PEReader(new MemoryStream(metadata)))
          metadata = peReader.GetMetadata().GetContent().ToArray();
      using (var provider = MetadataReaderProvider.FromMetadataImage(System.Collections.Immutable.ImmutableArray.Create(metadata)))
      {
        var reader = provider.GetMetadataReader();
        var module = reader.GetModuleDefinition();
        Generation = module.Generation;
        EncId = reader.GetGuid(module.GenerationId);
        EncBaseId = reader.GetGuid(module.BaseGenerationId);
        Mvid = reader.GetGuid(module.Mvid);
      }
      MetadataBlocks = new[] { metadata };
    }

    public IReadOnlyList<byte[]> MetadataBlocks { get; }
    public int Generation { get; }
    public Guid EncId { get; }
    public Guid EncBaseId { get; }
    public Guid Mvid { get; }
  }

  /// <summary>Reads the metadata of assemblies on disk.</summary>
  public sealed class ILReaderMetadataProvider
  {
    public static readonly ILReaderMetadataProvider Instance = new ILReaderMetadataProvider();

    public ILReaderMetadataAccess GetFromFile(FileSystemPath path, Func<bool> isAlive)
    {
      using (var stream = path.OpenFileForReading())
        return new ILReaderMetadataAccess(stream, path, path.FileModificationTimeUtc, isAlive);
    }

    /// <summary>Nothing to do: the metadata is read into memory and holds no file open.</summary>
    public void DisposeMetadataAccess(IMetadataAccess metadataAccess)
    {
    }
  }
}

namespace JetBrains.Metadata.Reader.API
{
  public interface IImageBodyReader : IDisposable
  {
  }

  public interface IMetadataAssembly
  {
    IMetadataAccess MetadataAccess { get; }
    FileSystemPath Location { get; }
    IMetadataAssembly ApplyDelta(IEncMetadataAccess delta, Func<AssemblyNameInfo, bool> referencesToResolve);
    IImageBodyReader CreateImageBodyReader();
  }
}

namespace JetBrains.Metadata.Reader.Impl
{
  public sealed class MetadataAssembly : IMetadataAssembly
  {
    public MetadataAssembly(IMetadataAccess metadataAccess, FileSystemPath location)
    {
      MetadataAccess = metadataAccess;
      Location = location;
    }

    public IMetadataAccess MetadataAccess { get; }
    public FileSystemPath Location { get; }

    public IMetadataAssembly ApplyDelta(IEncMetadataAccess delta, Func<AssemblyNameInfo, bool> referencesToResolve) =>
      new MetadataAssembly(new AppliedDeltaMetadataAccess(MetadataAccess, delta), Location);

    public IImageBodyReader CreateImageBodyReader() => new ImageBodyReader(this, Location.OpenFileForReading());
  }

  /// <summary>Reads method bodies from the assembly's image.</summary>
  public sealed class ImageBodyReader : IImageBodyReader
  {
    private readonly PEReader myPeReader;

    public ImageBodyReader(IMetadataAssembly assembly, Stream image)
    {
      myPeReader = new PEReader(image);
    }

    public void Dispose() => myPeReader.Dispose();
  }
}

namespace JetBrains.Metadata.Utils
{
  /// <summary>An assembly's name, version, culture and public key token, as in its full name.</summary>
  public sealed class AssemblyNameInfo
  {
    private AssemblyNameInfo(System.Reflection.AssemblyName name) { AssemblyName = name; }

    public static AssemblyNameInfo Parse(string fullName) => new AssemblyNameInfo(new System.Reflection.AssemblyName(fullName));
    public static AssemblyNameInfo Create(string name) => Parse(name);

    internal System.Reflection.AssemblyName AssemblyName { get; }
    public string FullName => AssemblyName.FullName;
    public override string ToString() => FullName;
  }
}

namespace JetBrains.Metadata.Utils
{
  /// <summary>Wildcard masks (* and ?) of a module, a class and a function.</summary>
  public sealed class MetadataFilter
  {
    public MetadataFilter(string moduleMask, string classMask, string functionMask)
    {
      ModuleMask = moduleMask;
      ClassMask = classMask;
      FunctionMask = functionMask;
    }

    public string ModuleMask { get; }
    public string ClassMask { get; }
    public string FunctionMask { get; }

    /// <summary>Whether the filter is of whole modules (any class, any function).</summary>
    public bool IsModuleFilter => ClassMask == "*" && FunctionMask == "*";

    public bool MatchesModule(string module) =>
      System.Text.RegularExpressions.Regex.IsMatch(module, "^" + System.Text.RegularExpressions.Regex.Escape(ModuleMask).Replace("\\*", ".*").Replace("\\?", ".") + "$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
  }

  public sealed class MetadataFilters
  {
    public MetadataFilters(System.Collections.Generic.IEnumerable<MetadataFilter> include, System.Collections.Generic.IEnumerable<MetadataFilter> exclude)
    {
      Include = System.Linq.Enumerable.ToArray(include);
      Exclude = System.Linq.Enumerable.ToArray(exclude);
    }

    public MetadataFilter[] Include { get; }
    public MetadataFilter[] Exclude { get; }
  }

  public static class PatternMetadataFiltersMatcher
  {
    /// <summary>Whether the filters take the assembly: an include filter matches its name and no filter excludes the whole module.</summary>
    public static bool Match(AssemblyNameInfo assembly, MetadataFilters filters, out MetadataFilter includedBy)
    {
      var name = assembly.AssemblyName.Name;
      includedBy = System.Linq.Enumerable.FirstOrDefault(filters.Include, filter => filter.MatchesModule(name));
      return includedBy != null && !System.Linq.Enumerable.Any(filters.Exclude, filter => filter.IsModuleFilter && filter.MatchesModule(name));
    }
  }
}

namespace JetBrains.Metadata.Utils.PE
{
  public sealed class StreamBinaryReader
  {
    public StreamBinaryReader(Stream stream) { Stream = stream; }
    public Stream Stream { get; }
  }

  /// <summary>A PE image, read at once.</summary>
  public sealed class PEFile
  {
    public PEFile(StreamBinaryReader reader)
    {
      using (var peReader = new PEReader(reader.Stream, PEStreamOptions.LeaveOpen | PEStreamOptions.PrefetchEntireImage))
      {
        MetadataHeader = peReader.GetMetadata().GetContent().ToArray();
        Image = peReader.GetEntireImage().GetContent().ToArray();
      }
    }

    /// <summary>The whole image.</summary>
    public byte[] Image { get; }

    /// <summary>The image's metadata, from its root header on.</summary>
    public byte[] MetadataHeader { get; }
  }
}
