// Stand-in for dotTrace's metadata helpers (JetBrains.Common.Util.Metadata): the PDB beside an assembly, and its
// low-level metadata (methods, types and the hashes of method bodies), read with System.Reflection.Metadata.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils.PE;
using JetBrains.Util;

namespace JetBrains.Common.Util.Metadata.PdbReader
{
  public static class PdbHelper
  {
    /// <summary>The PDB beside the assembly, or the empty path.</summary>
    public static FileSystemPath TryGetPdbFilePath(FileSystemPath assemblyPath)
    {
      var pdbPath = assemblyPath.ChangeExtension(".pdb");
      return pdbPath.ExistsFile ? pdbPath : FileSystemPath.Empty;
    }
  }
}

namespace JetBrains.Common.Util.Metadata.LowLevelMetadata
{
  public sealed class LowLevelMetadataWithoutCache
  {
    public LowLevelMetadataWithoutCache(IMetadataAccess metadataAccess)
    {
      Reader = MetadataReaderProvider.FromMetadataImage(ImmutableArray.Create(metadataAccess.MetadataBlocks[0])).GetMetadataReader();
    }

    internal MetadataReader Reader { get; }

    public Guid Mvid => Reader.GetGuid(Reader.GetModuleDefinition().Mvid);

    public IEnumerable<MetadataToken> MethodDefs => Reader.MethodDefinitions.Select(handle => new MetadataToken((uint)MetadataTokens.GetToken(handle)));

    public MethodProperties GetMethodProperties(MetadataToken methodToken)
    {
      var method = Reader.GetMethodDefinition(MethodHandle(methodToken));
      return new MethodProperties(Reader.GetString(method.Name), new MetadataToken((uint)MetadataTokens.GetToken(method.GetDeclaringType())));
    }

    public TypeDefProperties GetTypeDefProperties(MetadataToken typeToken)
    {
      var type = Reader.GetTypeDefinition((TypeDefinitionHandle)MetadataTokens.EntityHandle((int)typeToken.Value));
      var name = Reader.GetString(type.Name);
      return new TypeDefProperties(type.IsNested
        ? GetTypeDefProperties(new MetadataToken((uint)MetadataTokens.GetToken(type.GetDeclaringType()))).FullName + "+" + name
        : type.Namespace.IsNil ? name : Reader.GetString(type.Namespace) + "." + name);
    }

    internal static MethodDefinitionHandle MethodHandle(MetadataToken methodToken) =>
      (MethodDefinitionHandle)MetadataTokens.EntityHandle((int)methodToken.Value);
  }
}

namespace JetBrains.Common.Util.Metadata.LowLevelMetadata.Hashes
{
  public sealed class MethodBodyHashesCalculator
  {
    private readonly LowLevelMetadataWithoutCache myMetadata;
    private readonly PEReader myImage;

    public MethodBodyHashesCalculator(LowLevelMetadataWithoutCache metadata, PEFile peFile)
    {
      myMetadata = metadata;
      myImage = new PEReader(ImmutableArray.Create(peFile.Image));
    }

    /// <summary>The FNV-1a hash of the method's IL; throws when the method has no body.</summary>
    public long CalculateMethodBodyHash(MetadataToken methodToken)
    {
      var rva = myMetadata.Reader.GetMethodDefinition(LowLevelMetadataWithoutCache.MethodHandle(methodToken)).RelativeVirtualAddress;
      if (rva == 0)
        throw new InvalidOperationException($"Method {methodToken} has no body");
      var hash = unchecked((long)14695981039346656037UL);
      foreach (var b in myImage.GetMethodBody(rva).GetILBytes())
        hash = unchecked((hash ^ b) * 1099511628211L);
      return hash;
    }
  }
}
