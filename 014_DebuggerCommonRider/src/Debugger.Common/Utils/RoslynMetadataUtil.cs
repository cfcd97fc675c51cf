using System;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace Debugger.Common.Utils;

/// <summary>Roslyn's assembly metadata by its public API (its own constructor and GetAssembly are internal).</summary>
public static class RoslynMetadataUtil
{
  /// <summary>The assembly of the manifest module and of each module it names, made at once.</summary>
  public static AssemblyMetadata CreateAssemblyMetadata(ModuleMetadata manifestModule, Func<string, ModuleMetadata> moduleFactory)
  {
    return AssemblyMetadata.Create(new[] { manifestModule }.Concat(manifestModule.GetModuleNames().Select(moduleFactory)));
  }

  public sealed class AssemblyInfo
  {
    public AssemblyInfo(AssemblyIdentity identity) => Identity = identity;
    public AssemblyIdentity Identity { get; }
  }

  /// <returns>null for a module that is no assembly</returns>
  public static AssemblyInfo GetAssembly(this AssemblyMetadata metadata)
  {
    var reader = metadata.GetModules()[0].GetMetadataReader();
    if (!reader.IsAssembly) return null;
    var assembly = reader.GetAssemblyDefinition();
    return new AssemblyInfo(new AssemblyIdentity(reader.GetString(assembly.Name), assembly.Version, reader.GetString(assembly.Culture),
      reader.GetBlobContent(assembly.PublicKey), hasPublicKey: !assembly.PublicKey.IsNil));
  }
}
