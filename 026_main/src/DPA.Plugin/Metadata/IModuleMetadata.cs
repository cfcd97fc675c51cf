using System;
using System.Collections.Generic;
using DPA.Plugin.Dal;
using DPA.Plugin.Implementation.ActualIssuesService;
using JetBrains.Metadata.Access;
using JetBrains.Util;

namespace DPA.Plugin.Metadata
{
  /// <summary>The methods of a module's image and the hashes of their bodies.</summary>
  public interface IModuleMetadata : IDisposable
  {
    FileSystemPath ModulePath { get; }
    Guid MVID { get; }
    bool IsImageBodyLoaded { get; }

    MethodBodyHash? CalculateHash(MetadataToken methodToken);
    List<KeyValuePair<MetadataToken, MethodBodyHash>> GetMethodsHashes(TypeFqnAndMethodName typeFqnAndMethodName);
  }
}
