/*
 * Holds an IMetadataImport and its module MVID for the span of a lifetime. A holder is either
 * given these directly or builds them lazily from raw metadata bytes. In the lazy form, Mvid and
 * MetadataImport forward to an inner holder created on first access and then cache the values.
 * That inner holder pins the byte array and reads it through a MetadataReader until the lifetime
 * ends.
 */
using System;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Microsoft.CodeAnalysis;
using Microsoft.DiaSymReader.PortablePdb;

namespace Debugger.Common.SymReaders
{
  public class MetadataImportHolder : IMetadataImportHolder, ISymbolModuleInfo
  {
    public Lifetime Lifetime { get; }

    public Guid Mvid
    {
      get
      {
        // Guid.Empty marks "not cached yet". A null inner holder, as in Empty, keeps returning
        // Guid.Empty.
        return myMvid != Guid.Empty ? myMvid : myMvid = myInternalHolder.Value?.Mvid ?? Guid.Empty;
      }
    }
    public IMetadataImport MetadataImport
    {
      get
      {
        return myMetadataImport ?? (myMetadataImport = myInternalHolder.Value?.MetadataImport);
      }
    }

    public bool IsValid
    {
      get
      {
        try
        {
          // The lazy factory can throw if the lifetime has ended or the metadata is malformed, and
          // this property reports false instead of throwing.
          return Lifetime.IsAlive && Mvid != Guid.Empty && MetadataImport != null;
        }
        catch
        {
          return false;
        }
      }
    }

    /// <summary>
    /// This is null for holders built with an import directly, and those never read it because
    /// their fields are already set.
    /// </summary>
    private readonly Lazy<MetadataImportHolder> myInternalHolder;

    private Guid myMvid;
    private IMetadataImport myMetadataImport;

    public MetadataImportHolder(Lifetime lifetime, [NotNull] IMetadataImport import, Guid mvid)
    {
      Lifetime = lifetime;
      myMvid = mvid;
      myMetadataImport = import;
    }

    private MetadataImportHolder(Lifetime lifetime, [NotNull] Lazy<MetadataImportHolder> holder)
    {
      Lifetime = lifetime;
      myInternalHolder = holder;
    }

    public static IMetadataImportHolder Create
    (
      Lifetime lifetime,
      [NotNull] byte[] metadata,
      bool hasPeHeader)
    {
      // Checks the lifetime now, and checks it again inside the factory because that factory runs
      // later.
      lifetime.ThrowIfNotAlive();
      var lazy = new Lazy<MetadataImportHolder>(
        () =>
        {
          using (var et = lifetime.UsingExecuteIfAlive())
          {
            if (!et.Succeed)
              lifetime.ThrowIfNotAlive();

            // Pinning keeps the address passed to the reader stable. The handle is freed on
            // lifetime termination, so the reader and the import must not be used after it.
            var metadataGCHandle = GCHandle.Alloc(metadata, GCHandleType.Pinned);
            lifetime.OnTermination(() => { metadataGCHandle.Free(); });

            var metadataBytes = metadataGCHandle.AddrOfPinnedObject();
            var rdr = CreateMetadataReader(lifetime, metadataBytes, metadata.Length, hasPeHeader);
            var importOverMetadataReader = new MetadataImportOverMetadataReader(rdr, lifetime);
            // Throws if the metadata has no module version id, and through Lazy that exception
            // reaches whoever first reads Mvid or MetadataImport.
            return new MetadataImportHolder(lifetime, importOverMetadataReader, rdr.GetModuleVersionIdOrThrow());
          }
        }
      );
      return new MetadataImportHolder(lifetime, lazy);
    }

    public static IMetadataImportHolder Create(Lifetime lifetime, MetadataReader metadataReader)
    {
      //no manual memory allocation is needed here
      var importOverMetadataReader = new MetadataImportOverMetadataReader(metadataReader, lifetime);
      return new MetadataImportHolder(lifetime, importOverMetadataReader, metadataReader.GetModuleVersionIdOrThrow());
    }

    public static IMetadataImportHolder Create(Lifetime lifetime, IMetadataImport metadataImport, Guid mvid)
    {
      lifetime.ThrowIfNotAlive();
      return new MetadataImportHolder(lifetime, metadataImport, mvid);
    }

    /// <summary>
    /// A terminated lifetime and a null inner holder, so IsValid is always false for this instance.
    /// </summary>
    public static MetadataImportHolder Empty { get; } = new MetadataImportHolder(
      Lifetime.Terminated,
      Lazy.Of<MetadataImportHolder>(null)
    );

    /// <summary>
    /// With a PE header the bytes are a full image read through PEReader, which is tied to the
    /// lifetime. Without one they are a bare metadata block.
    /// </summary>
    private static unsafe MetadataReader CreateMetadataReader(Lifetime lifetime, IntPtr metadataBytes, int metadataLength,
      bool hasPeHeader) =>
      hasPeHeader
        ? new PEReader((byte*) (void*) metadataBytes, metadataLength).WithLifetime(lifetime).GetMetadataReader()
        : new MetadataReader((byte*) (void*) metadataBytes, metadataLength);
  }
}
