/*
 * Outdate takes module metadata. CalculateIlHashes computes IL hashes for a runtime module from
 * metadata that is loaded lazily.
 */
using System;
using DPA.Plugin.Metadata;

namespace DPA.Plugin.Implementation.ActualIssuesService
{
  public interface IOutdater
  {
    void Outdate(IModuleMetadata module);
    void CalculateIlHashes(Lazy<IModuleMetadata> metadata, RuntimeModule module);
  }
}
