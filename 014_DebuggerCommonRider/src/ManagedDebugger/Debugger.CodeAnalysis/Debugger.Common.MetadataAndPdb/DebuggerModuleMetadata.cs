/*
 * Keeps one module's metadata model together with the bytes the debugger reads it from, and
 * applies edit-and-continue deltas to both. The constructor loads the on-disk PE file, which is
 * needed to rebuild bytes. ApplyDelta parses a delta, checks that it follows the current
 * generation, updates the model, rewrites Bytes and then fires MetadataChanged.
 * ImageBodyReaderCookie picks a source of method bodies from that state, and the readers it
 * creates live until the cookie is disposed.
 */
using System;
using System.IO;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access.ILReader;
using JetBrains.Metadata.EditAndContinue;
using JetBrains.Metadata.EditAndContinue.Writer;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Utils.PE;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace Debugger.Common.MetadataAndPdb {
  public class DebuggerModuleMetadata {
    private static readonly ILogger ourLogger = Logger.GetLogger<DebuggerModuleMetadata>();

    public IMetadataAssembly MetadataAssembly { get; private set; }
    public byte[] Bytes { get; private set; }
    public bool IsFullAssembly { get; private set; }

    [CanBeNull]
    public PEFile OriginalPeFile { get; }

    [CanBeNull]
    public FileSystemPath AssemblyLocation { get; }

    public ISignal<DebuggerModuleMetadata> MetadataChanged { get; } = new Signal<DebuggerModuleMetadata>();

    public DebuggerModuleMetadata(IMetadataAssembly metadataAssembly, byte[] bytes, bool isFullAssembly, [CanBeNull] FileSystemPath assemblyLocation) {
      MetadataAssembly = metadataAssembly;
      Bytes = bytes;
      IsFullAssembly = isFullAssembly;
      AssemblyLocation = assemblyLocation;

      OriginalPeFile = TryGetOriginalPeFile(assemblyLocation);

      // If the module already holds edits (generation above 0), Bytes are rebuilt at once so they
      // match the edited model rather than the bytes passed in.
      if (OriginalPeFile != null && MetadataAssembly.MetadataAccess is IEncMetadataAccess encAccess) {
        if (encAccess.Generation > 0) {
          UpdateBytes();
        }
      }
    }

    [CanBeNull]
    private static PEFile TryGetOriginalPeFile([CanBeNull] FileSystemPath assemblyLocation) {
      if (assemblyLocation == null || !assemblyLocation.IsValidAndExistFile()) {
        return null;
      }

      try {
        using (var stream = assemblyLocation.OpenFileForReading()) {
          return new PEFile(new StreamBinaryReader(stream));
        }
      }
      catch (Exception ex) {
        // A failure here leaves OriginalPeFile null, so no bytes are rebuilt and any later
        // ApplyDelta throws.
        ourLogger.Error(ex, $"Failed to get pe file for assembly: {assemblyLocation}");
        return null;
      }
    }

    /// <summary>
    /// Requires a readable PE file at AssemblyLocation. Metadata that does not support
    /// edit-and-continue is silently skipped.
    /// </summary>
    public void ApplyDelta([NotNull] Stream delta) {
      if (OriginalPeFile == null) {
        throw new InvalidOperationException("OriginalPeFile is null");
      }

      if (MetadataAssembly == null) {
        throw new InvalidOperationException("MetadataAssembly is null");
      }

      if (!(MetadataAssembly.MetadataAccess is IEncMetadataAccess encAccess)) {
        return;
      }

      var access = new ILReaderMetadataAccess(delta, null, DateTime.Now, JetFunc.True);
      // A delta is applied only when its base id equals the current EncId. Deltas therefore have
      // to arrive in generation order, and any other delta is dropped without error.
      if (encAccess.EncId != access.EncBaseId) {
        return;
      }

      // The model is updated first because UpdateBytes serializes the current model. The signal
      // fires last, so listeners see both the new model and the new bytes.
      UpdateMetadata(access);
      UpdateBytes();
      MetadataChanged.Fire(this);
    }

    private void UpdateMetadata(ILReaderMetadataAccess access) {
      MetadataAssembly = MetadataAssembly.ApplyDelta(access, JetFunc<AssemblyNameInfo>.True);
    }

    private void UpdateBytes() {
      using (var memoryStream = new MemoryStream()) {
        using (var writer = new BinaryWriter(memoryStream)) {
          // The original PE file's metadata header is reused for the rewritten tables. The result
          // is metadata only, not a full image, which is why IsFullAssembly becomes false.
          MetadataWriter.WriteMetadata(OriginalPeFile.MetadataHeader, MetadataAssembly.MetadataAccess, writer);
          Bytes = memoryStream.ToArray();
          IsFullAssembly = false;
        }
      }
    }

    public ImageBodyReaderCookie CreateImageBodyReader() {
      return new ImageBodyReaderCookie(this);
    }
  }

  /// <summary>
  /// Disposable scope for a body reader. Streams and readers opened for it are tied to a lifetime
  /// that Dispose ends.
  /// </summary>
  public class ImageBodyReaderCookie : IDisposable {
    private readonly DebuggerModuleMetadata myMetadata;
    private readonly LifetimeDefinition myDef;
    private readonly Lazy<IImageBodyReader> myLazyReader;

    [CanBeNull]
    public IImageBodyReader Reader => myLazyReader.Value;

    public ImageBodyReaderCookie(DebuggerModuleMetadata metadata) {
      myMetadata = metadata;
      myDef = new LifetimeDefinition();
      // Lazy means the reader is chosen and opened only on the first Reader access, using the
      // metadata state at that moment.
      myLazyReader = new Lazy<IImageBodyReader>(TryCreateImageBodyReader);
    }

    private IImageBodyReader TryCreateImageBodyReader() {
      // After Dispose, a first access yields null instead of opening new streams.
      if (myDef.Lifetime.IsNotAlive) {
        return null;
      }

      // A full image already in memory is read directly from Bytes.
      if (myMetadata.IsFullAssembly) {
        var stream = new MemoryStream(myMetadata.Bytes).WithLifetime(myDef.Lifetime);
        return new ImageBodyReader(myMetadata.MetadataAssembly, stream).WithLifetime(myDef.Lifetime);
      }

      // For edited modules, Bytes hold only metadata, and neither the loaded model nor the on-disk
      // file matches the current generation.
      if (myMetadata.MetadataAssembly.MetadataAccess is IEncMetadataAccess { Generation: not 0 }) {
        // can't find body in this case
        return null;
      }

      if (myMetadata.MetadataAssembly.Location != null) {
        var textReader = myMetadata.MetadataAssembly.CreateImageBodyReader().WithLifetime(myDef.Lifetime);
        return textReader;
      }

      // Last fallback: open the assembly file on disk. If there is no usable file, Reader is null.
      if (myMetadata.AssemblyLocation != null && myMetadata.AssemblyLocation.IsValidAndExistFile()) {
        var stream = myMetadata.AssemblyLocation.OpenFileForReading().WithLifetime(myDef.Lifetime);
        return new ImageBodyReader(myMetadata.MetadataAssembly, stream).WithLifetime(myDef.Lifetime);
      }

      return null;
    }

    public void Dispose() {
      myDef.Terminate();
    }
  }
}
