/*
 * Opens a persistent sorted map by string id, using one marshaller for keys and one for values.
 * The value marshaller may be null, and verifyTypes defaults to true.
 */
using JetBrains.Annotations;
using JetBrains.Application.PersistentMap;
using JetBrains.Util.PersistentMap;

namespace DPA.Plugin.Dal.Storage {
  public interface IStorageScope {
    [NotNull]
    IPersistentSortedMap<TKey, TValue> GetMap<TKey, TValue>([NotNull] string mapId, [NotNull] IUnsafeMarshaller<TKey> keyMarshaller, [CanBeNull] IUnsafeMarshaller<TValue> valueMarshaller, bool verifyTypes = true);
  }
}
