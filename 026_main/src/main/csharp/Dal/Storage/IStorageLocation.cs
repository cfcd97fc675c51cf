/*
 * Gives the file system directory that holds the storage.
 */
using JetBrains.Util;

namespace DPA.Plugin.Dal.Storage {
  public interface IStorageLocation
  {
    FileSystemPath Directory { get; }
  }
}
