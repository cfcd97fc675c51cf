/*
 * One cleaning pass that can be cancelled through the token and returns a bool result.
 */
using System.Threading;

namespace DPA.Plugin.Dal.Storage {
  public interface IStorageCleaner {
    bool Clean(CancellationToken cancellationToken);
  }
}
