/*
 * Creates a temporary storage file and formats it for streaming, exposing its handle and path to
 * StreamingDataProvider. The constructor initializes memory-mapped storage on the handle at offset
 * 0 and creates its first section. The provider later opens that same handle and reads this
 * section as its global section.
 */
using System.IO;
using DPA.Plugin.Interfaces;
using JetBrains.Common.MemoryMappedStorage;
using JetBrains.Common.Util.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Microsoft.Win32.SafeHandles;

namespace DPA.Plugin.Implementation.Events
{
  public class StreamingStorage : IStreamingStorage
  {
    public SafeFileHandle StorageFileHandle { get; }
    
    public FileSystemPath StorageFilePath { get; }


    public StreamingStorage(Lifetime lifetime)
    {
      var storageFileInfo =
        Plugin.Implementation.Events.StreamingHandleFactory.CreateStreamingHandle(FileSystemPath.Parse(Path.GetTempPath()), null);
      StorageFileHandle = storageFileInfo.Handle;
      StorageFilePath = storageFileInfo.Path;

      // When the lifetime ends, the handle is closed before the file is unlinked.
      lifetime.OnTermination(() =>
      {
        StorageFileHandle.Dispose();
          Plugin.Implementation.Events.StreamingHandleFactory.UnlinkStreamingFile(StorageFilePath);
      });
      
      // The storage object only lives long enough to write the initial layout; the file handle
      // stays open after it is disposed.
      using (var storageLifetimeDefinition = new LifetimeDefinition())
      {
        var storage = MemoryMappedStorageFactory.Create(storageLifetimeDefinition.Lifetime, StorageFileHandle, 0);
        storage.CreateSection(storageLifetimeDefinition.Lifetime,0,0);
      }
    }
  }
}
