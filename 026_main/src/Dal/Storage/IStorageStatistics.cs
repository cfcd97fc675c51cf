/*
 * One hook through which a storage component writes its statistics to the log.
 */
namespace DPA.Plugin.Dal.Storage {
  public interface IStorageStatistics
  {
    void LogStatistics();
  }
}
