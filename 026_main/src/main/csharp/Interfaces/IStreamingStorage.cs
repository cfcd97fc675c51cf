/*
 * Exposes the file handle of the streaming storage.
 */
using JetBrains.Annotations;
using Microsoft.Win32.SafeHandles;

namespace DPA.Plugin.Interfaces {
  public interface IStreamingStorage {
    SafeFileHandle StorageFileHandle { get; }
  }
}
