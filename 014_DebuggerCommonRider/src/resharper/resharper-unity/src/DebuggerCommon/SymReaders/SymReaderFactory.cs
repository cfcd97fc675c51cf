using System;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Debug.Pdb;
using JetBrains.Metadata.Utils.PE.Directories;
using Microsoft.DiaSymReader;
using Microsoft.DiaSymReader.PortablePdb;

namespace Debugger.Common.SymReaders
{
  /// <summary>Creates native DiaSymReader readers (Microsoft.DiaSymReader.Native, Windows only) over symbols in memory.</summary>
  public class SymReaderFactory
  {
    // CLSID_CorSymReader_SxS
    private static readonly Guid ourSymReaderClassId = new Guid("0A3976C5-4529-4ef8-B0B0-42EED37082CD");

    private readonly Lazy<IDiaSymReaderNativeInterop> myInterop;

    public SymReaderFactory(Lifetime lifetime)
    {
      // The native interop is created by the first reader requested, not when the factory is
      // built.
      myInterop = new Lazy<IDiaSymReaderNativeInterop>(() => new DiaSymReaderNativeInterop(lifetime));
    }

    public ISymUnmanagedReader5 CreateSymUnmanagedReader(Lifetime lifetime, byte[] symbols, IMetadataImportHolder metadataImportHolder,
      out DebugInfoType type)
    {
      // The stream is tied to the lifetime, so it stays usable only as long as the reader it
      // feeds.
      var stream = new MemoryStream(symbols).WithLifetime(lifetime);
      if (!PdbUtils.TryGetPdbType(stream, out type))
        throw new DiaSymReaderException("Unknown symbols format");
      // TryGetPdbType has read from the stream. It is rewound here so Initialize sees the symbols
      // from the start.
      stream.Position = 0;

      var classId = ourSymReaderClassId;
      var reader = myInterop.Value.CreateSymReader(ref classId) as ISymUnmanagedReader5
                   ?? throw new DiaSymReaderException("The native reader is no ISymUnmanagedReader5");
      // Metadata that can serve as a provider is wrapped in DiaSymReader's adapter. Anything else
      // goes to the native reader unchanged.
      var metadataImport = metadataImportHolder.MetadataImport is ISymReaderMetadataProvider provider
        ? SymUnmanagedReaderFactory.CreateSymReaderMetadataImport(provider)
        : metadataImportHolder.MetadataImport;
      reader.Initialize(stream, metadataImport, null, null);
      // The native reader is destroyed when the lifetime ends, so callers must not use it after
      // that.
      lifetime.OnTermination(() => ((ISymUnmanagedDispose)reader).Destroy());
      return reader;
    }
  }

  /// <summary>The metadata of a module read by System.Reflection.Metadata, given to the native reader through DiaSymReader's adapter.</summary>
  public sealed class MetadataImportOverMetadataReader : IMetadataImport, ISymReaderMetadataProvider
  {
    private readonly MetadataReader myReader;
    private readonly Lifetime myLifetime;

    public MetadataImportOverMetadataReader(MetadataReader reader, Lifetime lifetime)
    {
      myReader = reader;
      myLifetime = lifetime;
    }

    public unsafe bool TryGetStandaloneSignature(int standaloneSignatureToken, out byte* signature, out int length)
    {
      signature = null;
      length = 0;
      // Once the lifetime has ended, every lookup answers false with empty outputs.
      if (myLifetime.IsNotAlive) return false;
      // The cast throws if the token is not a standalone-signature token.
      var handle = (StandaloneSignatureHandle)MetadataTokens.Handle(standaloneSignatureToken);
      var blob = myReader.GetBlobReader(myReader.GetStandaloneSignature(handle).Signature);
      // The pointer points into the memory held by the metadata reader, and is valid only while
      // that memory is alive.
      signature = blob.StartPointer;
      length = blob.Length;
      return true;
    }

    public bool TryGetTypeDefinitionInfo(int typeDefinitionToken, out string namespaceName, out string typeName, out TypeAttributes attributes)
    {
      namespaceName = null;
      typeName = null;
      attributes = default;
      if (myLifetime.IsNotAlive) return false;
      var type = myReader.GetTypeDefinition((TypeDefinitionHandle)MetadataTokens.Handle(typeDefinitionToken));
      namespaceName = myReader.GetString(type.Namespace);
      typeName = myReader.GetString(type.Name);
      attributes = type.Attributes;
      // The lifetime is checked again after reading. If it ended meanwhile, the filled outputs
      // come back with false.
      return myLifetime.IsAlive;
    }

    public bool TryGetTypeReferenceInfo(int typeReferenceToken, out string namespaceName, out string typeName)
    {
      namespaceName = null;
      typeName = null;
      if (myLifetime.IsNotAlive) return false;
      var type = myReader.GetTypeReference((TypeReferenceHandle)MetadataTokens.Handle(typeReferenceToken));
      namespaceName = myReader.GetString(type.Namespace);
      typeName = myReader.GetString(type.Name);
      return myLifetime.IsAlive;
    }
  }
}
